using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Aurora suave detras de la ventana: una capa de Grid con luces radiales lentas.
/// </summary>
public sealed class AuroraDeFondo : Grid
{
    /// <summary>Ancho, en píxeles, del fundido a transparente de los bordes.</summary>
    private const double Fundido = 100;

    // Paleta: violeta, rosa y azul, siempre suave; ámbar y rojo para los niveles.
    private static readonly Color Violeta = Rgb(98, 95, 255);
    private static readonly Color Rosa = Rgb(255, 125, 218);
    private static readonly Color Azul = Rgb(152, 192, 239);
    private static readonly Color Rojo = Rgb(244, 63, 94);
    private static readonly Color Ambar = Rgb(252, 211, 77);

    private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);
    private static Color Argb(byte a, byte r, byte g, byte b) => Color.FromArgb(a, r, g, b);
    private readonly GradientStop _principal;
    private readonly GradientStop _segunda;
    private readonly GradientStop _tercera;
    private readonly List<AnimationClock> _relojes = [];
    private readonly Grid _capa = new();
    /// <summary>
    /// Null at start, so the first Pintar call always applies.
    /// </summary>
    private NivelEscudo? _nivel;
    private Window? _ventana;

    public AuroraDeFondo() : this(true)
    {
    }

    public AuroraDeFondo(bool fundirBordes, double escala = 1)
    {
        // Pure decoration: it never takes clicks or focus from the content above it.
        IsHitTestVisible = false;
        Focusable = false;
        // The lights reach past the bounds through their negative margins, and clipping keeps them
        // inside.
        ClipToBounds = true;

        // Los bordes se funden a transparente: la aurora entera en horizontal y la capa de
        // luces en vertical, para que las luces no acaben en un corte seco. Con el tamaño se
        // sabe dónde caen el borde derecho y el inferior.
        if (fundirBordes)
        {
            SizeChanged += (_, e) =>
            {
                // The masks use absolute coordinates, so they are rebuilt on every resize.
                OpacityMask = Mascara(new Point(e.NewSize.Width, 0));
                _capa.OpacityMask = Mascara(new Point(0, e.NewSize.Height));
            };
        }

        // The light layer is added first because Luz puts its ellipses into it.
        Children.Add(_capa);

        var s = escala;
        // Each light has its own period (23, 31 and 37 s), so the three motions rarely line up.
        _principal = Luz(69, Violeta, 900 * s, 720 * s, HorizontalAlignment.Left, VerticalAlignment.Top, new Thickness(-260 * s, -300 * s, 0, 0), 23, 140 * s, 90 * s);
        _segunda = Luz(46, Rosa, 820 * s, 680 * s, HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0, 0, -240 * s, -320 * s), 31, -160 * s, -80 * s);
        _tercera = Luz(34, Azul, 640 * s, 560 * s, HorizontalAlignment.Center, VerticalAlignment.Center, new Thickness(0), 37, 120 * s, -110 * s);

        // Alto contraste del sistema: sin aurora, cero movimiento.
        if (SystemParameters.HighContrast)
        {
            // The lights are still built. Collapsed makes IsVisible false, so Reanudar keeps any
            // clocks paused.
            Visibility = Visibility.Collapsed;
        }

        // Solo se mueve si alguien la esta mirando: oculta o con la ventana minimizada, se
        // pausa.
        IsVisibleChanged += (_, _) => Reanudar();
        Loaded += (_, _) =>
        {
            _ventana = Window.GetWindow(this);
            if (_ventana != null)
            {
                // Unsubscribed in Unloaded, so the window does not keep holding this control
                // through the handler.
                _ventana.StateChanged += AlCambiarVentana;
            }
            Reanudar();
        };
        Unloaded += (_, _) =>
        {
            if (_ventana != null)
            {
                _ventana.StateChanged -= AlCambiarVentana;
            }
            foreach (var reloj in _relojes)
            {
                // Solo PAUSAR al salir: una aurora descargada no debe quedarse corriendo.
                reloj.Controller?.Pause();
            }
        };
    }

    // Degradado de transparente a opaco en los primeros "Fundido" píxeles desde el origen hasta
    // "fin", y de vuelta a transparente en los últimos.
    private static LinearGradientBrush Mascara(Point fin)
    {
        // The fade's share of the gradient. 100 px over a 400 px width gives 0.25. The 0.5 cap
        // stops the middle stops crossing on small sizes, and Max(1, …) avoids dividing by zero.
        var borde = Math.Min(0.5, Fundido / Math.Max(1, fin.X + fin.Y));
        var mascara = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, 0),
            EndPoint = fin,
        };
        mascara.GradientStops.Add(new GradientStop(Argb(0, 0, 0, 0), 0));
        mascara.GradientStops.Add(new GradientStop(Argb(255, 0, 0, 0), borde));
        mascara.GradientStops.Add(new GradientStop(Argb(255, 0, 0, 0), 1 - borde));
        mascara.GradientStops.Add(new GradientStop(Argb(0, 0, 0, 0), 1));
        return mascara;
    }

    /// <summary>
    /// Pone una aurora DETRAS de todo el contenido de un Border (la columna de recomendaciones),
    /// recortada a su bisel: fichas que caen encima de las luces no tapan su grafismo.
    /// </summary>
    public static AuroraDeFondo PonerDetras(Border cuadro, double escala = 0.6)
    {
        var aurora = new AuroraDeFondo(false, escala);
        var contenido = cuadro.Child;
        // The content is detached first, because a WPF element can only have one parent.
        cuadro.Child = null;
        // The original padding moves to the inner Border, so the content keeps its spacing while
        // the aurora fills edge to edge.
        var central = new Border { Padding = cuadro.Padding, Child = contenido };
        cuadro.Padding = new Thickness(0);

        var capas = new Grid();
        capas.Children.Add(aurora);
        capas.Children.Add(central);
        // The inner radius is the outer corner minus the border width, e.g. 12 − 1 = 11, and never
        // below 0.
        var radio = Math.Max(0, cuadro.CornerRadius.TopLeft - cuadro.BorderThickness.Left);
        capas.SizeChanged += (_, e) => capas.Clip = new RectangleGeometry(new Rect(e.NewSize), radio, radio);
        cuadro.Child = capas;
        return aurora;
    }

    /// <summary>
    /// La misma aurora detras del contenido, para una ventana entera.
    /// </summary>
    public static AuroraDeFondo PonerDetras(ContentControl ventana, double escala = 0.6)
    {
        var aurora = new AuroraDeFondo(false, escala);
        var contenido = new Grid();
        var fondo = ventana.Content as UIElement;
        // Detached before being placed in the new Grid, for the same single-parent reason.
        ventana.Content = null;
        contenido.Children.Add(aurora);
        if (fondo != null)
        {
            contenido.Children.Add(fondo);
        }
        ventana.Content = contenido;
        return aurora;
    }

    /// <summary>
    /// No pide sitio: ocupa lo que le den sin agrandar el contenedor por el tamaño de sus luces.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        // The children are still measured; only the size reported to the parent is zero.
        base.MeasureOverride(constraint);
        return new Size(0, 0);
    }

    /// <summary>true si hay relojes y todos están activos y sin pausa.</summary>
    public bool EnMovimiento => _relojes.Count > 0
        && _relojes.TrueForAll(r =>
            r.CurrentState == ClockState.Active && !r.IsPaused);

    public Color ColorPrincipal => _principal.Color;

    /// <summary>Tiñe las luces según el nivel del escudo.</summary>
    public void Pintar(NivelEscudo nivel)
    {
        // For the same level nothing is done, so a colour animation already running is not
        // restarted.
        if (nivel == _nivel)
        {
            return;
        }
        _nivel = nivel;
        var destino = nivel switch
        {
            NivelEscudo.Atencion => Ambar,
            NivelEscudo.Amenaza => Rojo,
            _ => Violeta,
        };
        // Each light keeps its own alpha; only the RGB changes.
        Colorear(_principal, Argb(_principal.Color.A, destino.R, destino.G, destino.B));
        // En amenaza la segunda luz pasa de rosa a un rojo rosado: dos rojos casi iguales no
        // se distinguian.
        Colorear(_segunda, nivel == NivelEscudo.Amenaza
            ? Argb(_segunda.Color.A, 255, 92, 138)
            : Argb(_segunda.Color.A, Rosa.R, Rosa.G, Rosa.B));
    }

    // Los tonos cambian en 1.2 s con cubic-ease; con la animación del sistema desactivada se
    // quedan listos, sin animar.
    private static void Colorear(GradientStop parada, Color destino)
    {
        if (!SystemParameters.ClientAreaAnimation)
        {
            // The animation is cleared first, because an active or held animation would hide the
            // value set directly.
            parada.BeginAnimation(GradientStop.ColorProperty, null);
            parada.Color = destino;
            return;
        }

        parada.BeginAnimation(GradientStop.ColorProperty,
            new ColorAnimation(destino, TimeSpan.FromMilliseconds(1200)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private GradientStop Luz(
        byte alfa,
        Color color,
        double ancho,
        double alto,
        HorizontalAlignment h,
        VerticalAlignment v,
        Thickness margen,
        double segundos,
        double dx,
        double dy)
    {
        var principal = new GradientStop(Argb(alfa, color.R, color.G, color.B), 0);
        var brocha = new RadialGradientBrush
        {
            GradientStops =
            [
                principal,
                new GradientStop(Argb(0, color.R, color.G, color.B), 1),
            ],
        };

        var traslacion = new TranslateTransform();
        var luz = new Ellipse
        {
            Width = ancho,
            Height = alto,
            Fill = brocha,
            HorizontalAlignment = h,
            VerticalAlignment = v,
            Margin = margen,
            RenderTransform = traslacion,
        };
        _capa.Children.Add(luz);

        if (!SystemParameters.ClientAreaAnimation)
        {
            return principal; // quieta: la capa ya se pinta, basta.
        }

        // Deriva con seno y vaivén vertical más rápido: dos períodos distintos impiden que la
        // aurora se repita en bucle visible.
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        var deriva = new DoubleAnimation(0, dx, TimeSpan.FromSeconds(segundos))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = ease,
        };
        // 0.77 of the drift period, e.g. 23 s gives about 17.7 s.
        var vaiven = new DoubleAnimation(0, dy, TimeSpan.FromSeconds(segundos * 0.77))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = ease,
        };
        // The clocks are created by hand so Reanudar and Unloaded can pause and resume them.
        var relojX = deriva.CreateClock();
        var relojY = vaiven.CreateClock();
        traslacion.ApplyAnimationClock(TranslateTransform.XProperty, relojX);
        traslacion.ApplyAnimationClock(TranslateTransform.YProperty, relojY);

        // Parados de nacimiento, hasta que la ventana pide verlos (Reanudar).
        relojX.Controller?.Pause();
        relojY.Controller?.Pause();
        _relojes.Add(relojX);
        _relojes.Add(relojY);
        return principal;
    }

    /// <summary>La ventana cambió de estado (p. ej. salió de la minimización).</summary>
    private void AlCambiarVentana(object? sender, EventArgs e) => Reanudar();

    /// <summary>
    /// Pausa o reanuda los relojes según la aurora esté a la vista. Con la animación del
    /// sistema desactivada (ClientAreaAnimation) no hay relojes.
    /// </summary>
    private void Reanudar()
    {
        // With no window, only IsVisible decides.
        var mirar = IsVisible && _ventana?.WindowState != WindowState.Minimized;
        foreach (var reloj in _relojes)
        {
            if (mirar)
            {
                reloj.Controller?.Resume();
            }
            else
            {
                reloj.Controller?.Pause();
            }
        }
    }
}
