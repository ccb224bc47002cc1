using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace SysaDex.Gui.Nucleo;

/// <summary>Pinta una <see cref="QrMatriz"/> como imagen vectorial.</summary>
public static class QrVista
{
    /// <summary>Franja de silencio exigida alrededor del código.</summary>
    public const int ZonaSilencio = 4;

    /// <param name="qr">Matriz generada por los motores QR de la biblioteca.</param>
    /// <param name="lado">Tamaño en píxeles independientes del dispositivo.</param>
    /// <param name="descripcion">Nombre accesible (lectores de pantalla).</param>
    public static FrameworkElement Crear(QrMatriz qr, double lado, string descripcion)
    {
        // Qr.Modulos must be at least Tamano by Tamano, indexed as [row, column].
        var modulos = qr.Tamano;
        // The drawing is measured in modules, with a four-module margin on each side: 21 modules
        // give a 29-unit square that Stretch.Uniform then scales to lado.
        var total = modulos + ZonaSilencio * 2;

        var trazado = new StreamGeometry();
        using (var escritura = trazado.Open())
        {
            for (var fila = 0; fila < modulos; fila++)
            {
                for (var columna = 0; columna < modulos; columna++)
                {
                    if (!qr.Modulos[fila, columna]) continue;
                    var x = columna + ZonaSilencio;
                    var y = fila + ZonaSilencio;
                    // Each dark module becomes its own closed unit square, shifted past the quiet
                    // zone.
                    escritura.BeginFigure(new Point(x, y), isFilled: true, isClosed: true);
                    escritura.LineTo(new Point(x + 1, y), false, false);
                    escritura.LineTo(new Point(x + 1, y + 1), false, false);
                    escritura.LineTo(new Point(x, y + 1), false, false);
                }
            }
        }
        trazado.Freeze();

        // Los colores vienen del tema vigente: la zona de silencio toma el fondo (claro).
        var claro = new SolidColorBrush((Color)Application.Current.FindResource("Color.Qr.Claro"));
        var oscuro = new SolidColorBrush((Color)Application.Current.FindResource("Color.Qr.Oscuro"));
        claro.Freeze();
        oscuro.Freeze();

        var grupo = new DrawingGroup();
        // This light square spans the full total size. It fills the quiet zone and fixes the image
        // bounds at 0..total, which the dark squares alone would not reach.
        grupo.Children.Add(new GeometryDrawing(claro, null, new RectangleGeometry(new Rect(0, 0, total, total))));
        grupo.Children.Add(new GeometryDrawing(oscuro, null, trazado));
        // Aliased edges keep neighbouring squares from showing seams between them.
        RenderOptions.SetEdgeMode(grupo, EdgeMode.Aliased);
        grupo.Freeze();

        var imagen = new Image
        {
            Source = new DrawingImage(grupo),
            Width = lado,
            Height = lado,
            Stretch = Stretch.Uniform,
            SnapsToDevicePixels = true
        };
        RenderOptions.SetBitmapScalingMode(imagen, BitmapScalingMode.NearestNeighbor);
        AutomationProperties.SetName(imagen, descripcion);
        return imagen;
    }
}
