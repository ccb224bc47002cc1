using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SysaDex.Gui.Ipc;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui;

// El menú lateral: orden de las secciones y contenido de cada elemento.
internal static class MenuLateral
{
    // La sección de demostración solo es de desarrollo.
    internal static bool EsDeDesarrollo(string id) => id == "hola_mundo";

    // Posición en la lista de navegación: respeta el orden de siempre y deja al final las desconocidas.
    internal static int Posicion(string id)
    {
        // Unknown ids all get Orden.Length and tie after "ayuda"; for example, "inicio" gives 0
        // and "hola_mundo" gives 5.
        var i = Array.IndexOf(Orden, id);
        return i < 0 ? Orden.Length : i;
    }

    private static readonly string[] Orden = { "inicio", "cuarentena", "monitor_red", "configuracion", "ayuda" };

    private static readonly Dictionary<string, string> Iconos = new()
    {
        ["inicio"] = "Icono.Home",
        ["cuarentena"] = "Icono.Vault",
        ["monitor_red"] = "Icono.Net",
        ["configuracion"] = "Icono.Cog",
        ["ayuda"] = "Icono.Help",
    };

    // Icono + texto para los elementos del menú.
    internal static FrameworkElement Contenido(string texto, string idSeccion)
    {
        // A section with no icon of its own falls back to the help icon, so FindResource is always
        // given a key listed here.
        var clave = Iconos.GetValueOrDefault(idSeccion, "Icono.Help");
        var icono = new System.Windows.Shapes.Path
        {
            Style = (Style)Application.Current.FindResource("Icono"),
            Data = (Geometry)Application.Current.FindResource(clave),
        };
        // Stroke follows the Foreground of the enclosing ListBoxItem, so the icon changes colour
        // with the text. Outside a ListBoxItem the binding finds no source.
        icono.SetBinding(System.Windows.Shapes.Shape.StrokeProperty,
            new System.Windows.Data.Binding("Foreground")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(
                    System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1),
            });

        var fila = new StackPanel { Orientation = Orientation.Horizontal };
        // The Viewbox scales any geometry to 18×18, whatever its native size.
        fila.Children.Add(new Viewbox { Width = 18, Height = 18, Margin = new Thickness(0, 0, 12, 0), Child = icono });
        fila.Children.Add(new TextBlock { Text = texto, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        return fila;
    }
}
