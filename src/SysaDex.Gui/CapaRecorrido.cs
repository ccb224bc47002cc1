using System;
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using SysaDex.Gui.Nucleo;
using Path = System.Windows.Shapes.Path;

namespace SysaDex.Gui;

/// <summary>
/// El recorrido: un paseo guiado de presentación. La capa atenúa
/// lo que queda alrededor, rodea con un anillo el elemento que
/// explica cada parada y coloca a su lado una tarjeta con el
/// texto y los botones para avanzar, retroceder o saltarlo.
/// Las coordenadas son las de la propia capa. Cada parada y la
/// tarjeta están marcadas para anunciarse; haberlo visto se
/// guarda en <see cref="MarcaRecorrido"/>.
/// </summary>
[SupportedOSPlatform("windows6.1")]
internal sealed class CapaRecorrido : Grid
{
    private const double AnchoTarjeta = 360, Holgura = 8, Radio = 12;

    private const double Flecha = 14;

    private static readonly Duration Desliz = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Pasa a navegar hasta el módulo indicado, por su clave.
    /// </summary>
    private readonly Action<string> _irAModulo;

    /// <summary>
    /// Busca el elemento que hay que resaltar, si se ve: el
    /// cajón principal, la barra de título o el interior del
    /// módulo en pantalla. Viene de la ventana, porque es quien
    /// tiene las cajas y sabe cuál está delante.
    /// </summary>
    private readonly Func<RecorridoBienvenida.Objetivo, string?, FrameworkElement?> _buscar;

    /// <summary>
    /// The veil is _todo minus _hueco, and the ring draws _hueco itself. Animating this one
    /// geometry therefore moves the hole and the ring together.
    /// </summary>
    private readonly RectangleGeometry _hueco = new(Rect.Empty, Radio, Radio), _todo = new();

    private readonly Path _anillo = new() { StrokeThickness = 2, IsHitTestVisible = false };

    private readonly Canvas _lienzo = new();

    private readonly Border _tarjeta, _flecha;

    private readonly TextBlock _contador = new() { FontSize = 11.5 };

    private readonly TextBlock _titulo = new()
    {
        FontSize = 18,
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 6),
    };

    private readonly TextBlock _texto = new()
    {
        FontSize = 13,
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 20,
    };

    private readonly StackPanel _puntos = new()
    {
        Orientation = Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private readonly Button _anterior = new() { Content = "Anterior", MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };

    private readonly Button _siguiente = new() { MinWidth = 100 };

    private readonly StackPanel _cuerpo = new();

    /// <summary>
    /// -1 means no stop shown yet. The constructor's Ir(0) therefore gets past the equality check
    /// with cambio false.
    /// </summary>
    private int _indice = -1;

    /// <summary>
    /// The first placement never animates, because there is no earlier position to slide from.
    /// </summary>
    private bool _colocada;

    /// <summary>
    /// Pide que se cierre: sea porque ha llegado al final o
    /// porque se ha saltado.
    /// </summary>
    internal event Action? Cerrado;

    /// <summary>Parada actual.</summary>
    internal int Indice => _indice;

    /// <summary>Hueco actual. Vacío si no hay nada que resaltar.</summary>
    internal Rect Hueco => _hueco.Rect;

    /// <summary>Tarjeta actual, ya colocada.</summary>
    internal Rect Tarjeta => new(Canvas.GetLeft(_tarjeta), Canvas.GetTop(_tarjeta), _tarjeta.ActualWidth, _tarjeta.ActualHeight);

    /// <summary>Lado por el que cuelga la flecha.</summary>
    internal RecorridoBienvenida.Lado Lado { get; private set; }

    internal CapaRecorrido(Action<string> irAModulo, Func<RecorridoBienvenida.Objetivo, string?, FrameworkElement?> buscar)
    {
        _irAModulo = irAModulo;
        _buscar = buscar;
        // A transparent background, unlike none, makes the whole layer hit-testable. Clicks then
        // stop here instead of reaching the window beneath the veil.
        Background = Brushes.Transparent;
        // Needed so the layer itself can take focus and keys.
        Focusable = true;
        // Se recorre con TAB y con las flechas: la tarjeta y lo
        // resaltado no se quedan sólo a la vista.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Cycle);
        SetResourceReference(TextElement.ForegroundProperty, "Brocha.Texto.Principal");
        SetResourceReference(TextElement.FontFamilyProperty, "Fuente.Principal");
        AutomationProperties.SetName(this, "Recorrido de bienvenida");

        // Atenuado de lo que queda alrededor y anillo sobre el
        // hueco.
        var velo = new Path { IsHitTestVisible = false, Opacity = 0.62, Data = new CombinedGeometry(GeometryCombineMode.Exclude, _todo, _hueco) };
        velo.SetResourceReference(Shape.FillProperty, "Brocha.Fondo.Profundo");
        _anillo.SetResourceReference(Shape.StrokeProperty, "Brocha.Acento");
        _anillo.Data = _hueco;
        Children.Add(velo);
        Children.Add(_anillo);
        Children.Add(_lienzo);

        _contador.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
        _titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Titular");
        _texto.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");
        AutomationProperties.SetLiveSetting(_titulo, AutomationLiveSetting.Polite);
        _cuerpo.Children.Add(_contador);
        _cuerpo.Children.Add(_titulo);
        _cuerpo.Children.Add(_texto);

        var salir = new Button
        {
            Content = "Saltar recorrido",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(-4, 6, 0, 0),
        };
        salir.SetResourceReference(FrameworkElement.StyleProperty, "BotonEnlace");
        AutomationProperties.SetName(salir, "Saltar recorrido");
        salir.Click += (_, _) => Cerrar();

        // El que avanza es el que ya está dibujado como primario.
        _siguiente.SetResourceReference(FrameworkElement.StyleProperty, "BotonPrimario");
        _anterior.Click += (_, _) => Ir(_indice - 1);
        _siguiente.Click += (_, _) => Avanzar();

        // Los dos botones, abajo a la derecha; los puntos y
        // «Saltar», encima, a la izquierda, lejos de «Anterior».
        var navegacion = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        navegacion.Children.Add(_anterior);
        navegacion.Children.Add(_siguiente);
        var fondo = new DockPanel { Margin = new Thickness(0, 20, 0, 0) };
        DockPanel.SetDock(navegacion, Dock.Bottom);
        fondo.Children.Add(navegacion);
        var izquierda = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        izquierda.Children.Add(_puntos);
        izquierda.Children.Add(salir);
        fondo.Children.Add(izquierda);

        // One dot per stop. Ir gives the current one the accent brush.
        for (var i = 0; i < RecorridoBienvenida.Pasos.Count; i++)
        {
            _puntos.Children.Add(new Ellipse { Width = 6, Height = 6, Margin = new Thickness(0, 0, 6, 0) });
        }

        var pila = new StackPanel();
        pila.Children.Add(_cuerpo);
        pila.Children.Add(fondo);
        _tarjeta = new Border
        {
            Width = AnchoTarjeta,
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(24, 20, 24, 20),
            Child = pila,
        };
        _tarjeta.SetResourceReference(Border.BackgroundProperty, "Brocha.Fondo");
        _tarjeta.SetResourceReference(Border.BorderBrushProperty, "Brocha.Borde.Alto");
        AutomationProperties.SetName(_tarjeta, "Recorrido de bienvenida");
        // Un manchón por detrás de la tarjeta.
        AuroraDeFondo.PonerDetras(_tarjeta, 0.6);

        // El rombo de la flecha: un cuadrado girado 45 grados.
        _flecha = new Border { Width = Flecha, Height = Flecha, BorderThickness = new Thickness(1) };
        // The square turns about its centre, so its Canvas position is that of its unrotated box.
        _flecha.RenderTransformOrigin = new Point(0.5, 0.5);
        _flecha.RenderTransform = new RotateTransform(45);
        _flecha.IsHitTestVisible = false;
        _flecha.SetResourceReference(Border.BackgroundProperty, "Brocha.Fondo");
        _flecha.SetResourceReference(Border.BorderBrushProperty, "Brocha.Borde.Alto");
        // The arrow goes in before the card, so the card draws over the inner half of the rotated
        // square and only a point sticks out.
        _lienzo.Children.Add(_flecha);
        _lienzo.Children.Add(_tarjeta);

        // Posición inicial explícita: sin ella el lienzo no tiene
        // coordenadas que dar hasta la primera colocación.
        foreach (var arriba in new UIElement[] { _tarjeta, _flecha })
        {
            Canvas.SetLeft(arriba, 0);
            Canvas.SetTop(arriba, 0);
        }

        // Preview handling runs before the focused button sees the key. Handling Left and Right
        // here means only Up and Down move focus directionally.
        PreviewKeyDown += AlPulsarTecla;
        SizeChanged += (_, _) => Colocar(false);
        Loaded += (_, _) =>
        {
            Colocar(false);
            // Focus starts on the advance button, so Enter and Space act on it at once.
            _siguiente.Focus();
        };

        Ir(0);
    }

    /// <summary>
    /// Enter y la flecha derecha avanzan; la izquierda retrocede;
    /// Escape sale. En la última parada, avanzar cierra.
    /// </summary>
    private void AlPulsarTecla(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Cerrar();
                break;
            case Key.Right:
                Avanzar();
                break;
            case Key.Left:
                Ir(_indice - 1);
                break;
            case Key.Enter:
                // Con el foco en otro botón, Enter lo pulsa a él.
                if (Keyboard.FocusedElement is Button && !ReferenceEquals(Keyboard.FocusedElement, _siguiente))
                {
                    return;
                }

                Avanzar();
                break;
            default:
                return;
        }

        e.Handled = true;
    }

    private void Avanzar()
    {
        // On the last stop, advancing closes instead of moving.
        if (RecorridoBienvenida.EsElUltimo(_indice))
        {
            Cerrar();
            return;
        }

        Ir(_indice + 1);
    }

    /// <summary>
    /// This only raises the event. Removing the layer and writing the mark are left to whoever
    /// listens.
    /// </summary>
    internal void Cerrar() => Cerrado?.Invoke();

    /// <summary>
    /// Pasa a la parada indicada: muestra el módulo que enseña,
    /// si tiene uno, pinta su tarjeta y la coloca.
    /// </summary>
    internal void Ir(int indice)
    {
        // Se queda dentro de las paradas que hay.
        indice = Math.Clamp(indice, 0, RecorridoBienvenida.Pasos.Count - 1);
        // Clamping plus this check make Left on the first stop, or a repeated index, do nothing.
        if (indice == _indice)
        {
            return;
        }

        var cambio = _indice >= 0;
        _indice = indice;
        var paso = RecorridoBienvenida.Pasos[indice];

        _contador.Text = RecorridoBienvenida.Contador(indice);
        _titulo.Text = paso.Titulo;
        _texto.Text = paso.Texto;
        _anterior.Visibility = RecorridoBienvenida.EsElPrimero(indice) ? Visibility.Collapsed : Visibility.Visible;
        _siguiente.Content = RecorridoBienvenida.BotonSiguiente(indice);
        AutomationProperties.SetName(_siguiente, RecorridoBienvenida.BotonSiguiente(indice));

        for (var i = 0; i < _puntos.Children.Count; i++)
        {
            ((Ellipse)_puntos.Children[i]).SetResourceReference(
                Shape.FillProperty,
                i == indice ? "Brocha.Acento" : "Brocha.Borde.Alto");
        }

        // A stop without a module leaves whatever module is on screen.
        if (paso.IdModulo is { } modulo)
        {
            _irAModulo(modulo);
        }

        // Not on the first stop. Also skipped when the system turns client-area animation off.
        if (cambio && SystemParameters.ClientAreaAnimation)
        {
            // Fundido corto del texto: la tarjeta salta a otro
            // sitio mientras hablan, y sin esto el cambio se
            // parece a un fallo de pintura.
            _cuerpo.BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }

        Colocar(cambio);
        // Una segunda pasada, en la siguiente vuelta del
        // despachador: el módulo acaba de pintarse y su tamaño
        // puede no estar final todavía.
        Dispatcher.BeginInvoke(new Action(() => Colocar(cambio)), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Coloca el hueco y la tarjeta según el elemento que tenga
    /// que enseñar la parada actual, si se ve. Sin posición
    /// todavía --antes del primer dibujo-- no se hace nada; las
    /// coordenadas son de la propia capa --su Canvas es todo--,
    /// así que los valores valen tal cual.
    /// </summary>
    internal void Colocar(bool animar)
    {
        // Before the first layout there is no size to place against. SizeChanged and Loaded call
        // this again.
        if (_indice < 0 || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        var paso = RecorridoBienvenida.Pasos[_indice];
        var area = new Size(ActualWidth, ActualHeight);
        _todo.Rect = new Rect(area);
        Rect? hueco = null;

        // El elemento lo busca la ventana, que sabe qué está
        // delante.
        if (paso.Resalta != RecorridoBienvenida.Objetivo.Ninguno
            && _buscar(paso.Resalta, paso.IdModulo) is { } elemento && elemento.IsVisible && elemento.ActualWidth > 0)
        {
            // Donde está el elemento, llevado al sistema de esta
            // capa, ensanchado un poco y recortado a la capa.
            try
            {
                var pintado = elemento.TransformToVisual(this).TransformBounds(new Rect(elemento.RenderSize));
                pintado.Inflate(Holgura, Holgura);
                var dentro = new Rect(area);
                // The area is shrunk by 2 so the 2-wide ring stroke isn't cut off at the layer's
                // edge. For example, an element at (100,50) sized 200x40 becomes (92,42) sized
                // 216x56 after the inflate above.
                dentro.Inflate(-2, -2);
                pintado.Intersect(dentro);
                // Intersect leaves the rect empty when the element lies wholly outside the layer.
                if (!pintado.IsEmpty && pintado.Width > 0 && pintado.Height > 0)
                {
                    hueco = pintado;
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        // Measured at the fixed width with unbounded height, so the height fits the wrapped text
        // just set, even before a layout pass.
        _tarjeta.Measure(new Size(AnchoTarjeta, double.PositiveInfinity));
        var medida = _tarjeta.DesiredSize;
        // Gap and margin are 18 and 16. The helper returns the card's top-left and the side the
        // arrow hangs from.
        var (posicion, lado) = RecorridoBienvenida.Colocar(hueco, medida, area, Holgura + 10, 16);
        Lado = lado;

        var mover = animar && _colocada && SystemParameters.ClientAreaAnimation;
        _colocada = true;
        // With nothing to highlight, the hole shrinks to a zero-size rect at the card's centre.
        // The veil then covers everything and the hole seems to collapse into the card rather than
        // jump.
        var destino = hueco ?? new Rect(posicion.X + medida.Width / 2, posicion.Y + medida.Height / 2, 0, 0);
        Animar(_hueco, RectangleGeometry.RectProperty, new RectAnimation(destino, Desliz), destino, mover);
        _anillo.Opacity = hueco is null ? 0 : 1;
        Animar(_tarjeta, Canvas.LeftProperty, new DoubleAnimation(posicion.X, Desliz), posicion.X, mover);
        Animar(_tarjeta, Canvas.TopProperty, new DoubleAnimation(posicion.Y, Desliz), posicion.Y, mover);

        // Read before the arrow's visibility changes. The arrow slides only if it was already
        // showing. Otherwise it appears straight at its new spot instead of sliding from a stale
        // position.
        var enSuSitio = _flecha.Visibility == Visibility.Visible;
        _flecha.Visibility = hueco is null ? Visibility.Collapsed : Visibility.Visible;
        if (hueco is { } h)
        {
            const double Mitad = Flecha / 2;
            double x, y;
            switch (lado)
            {
                case RecorridoBienvenida.Lado.Izquierda:
                    x = posicion.X - Mitad;
                    // The arrow stays 6 past the corner radius from each end of the card's edge.
                    // With the card at y=100 and 200 tall, y is clamped to 118..268
                    // (100+200-12-6-14).
                    y = Entre(h.Top + h.Height / 2 - Mitad, posicion.Y + Radio + 6, posicion.Y + medida.Height - Radio - 6 - Flecha);
                    break;
                case RecorridoBienvenida.Lado.Derecha:
                    x = posicion.X + medida.Width - Mitad;
                    y = Entre(h.Top + h.Height / 2 - Mitad, posicion.Y + Radio + 6, posicion.Y + medida.Height - Radio - 6 - Flecha);
                    break;
                case RecorridoBienvenida.Lado.Arriba:
                    y = posicion.Y - Mitad;
                    x = Entre(h.Left + h.Width / 2 - Mitad, posicion.X + Radio + 6, posicion.X + medida.Width - Radio - 6 - Flecha);
                    break;
                default:
                    // Every remaining side puts the arrow on the card's bottom edge.
                    y = posicion.Y + medida.Height - Mitad;
                    x = Entre(h.Left + h.Width / 2 - Mitad, posicion.X + Radio + 6, posicion.X + medida.Width - Radio - 6 - Flecha);
                    break;
            }

            Animar(_flecha, Canvas.LeftProperty, new DoubleAnimation(x, Desliz), x, mover && enSuSitio);
            Animar(_flecha, Canvas.TopProperty, new DoubleAnimation(y, Desliz), y, mover && enSuSitio);
        }

        // Si la tarjeta es más corta que el margen, la flecha se
        // queda en el mínimo.
        static double Entre(double valor, double minimo, double maximo) =>
            maximo < minimo ? minimo : Math.Clamp(valor, minimo, maximo);
    }

    /// <summary>
    /// Easing is added only to rect and double animations, the only kinds this class passes in.
    /// valor must match the property's type.
    /// </summary>
    private static void Animar(IAnimatable destino, DependencyProperty propiedad, AnimationTimeline animacion, object valor, bool mover)
    {
        if (mover)
        {
            if (animacion is RectAnimation ra)
            {
                ra.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
            }

            if (animacion is DoubleAnimation da)
            {
                da.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
            }

            destino.BeginAnimation(propiedad, animacion);
            return;
        }

        // Sin detener antes, los valores fijos de este método no
        // llegarían a verse en una ventana ya recorrida.
        destino.BeginAnimation(propiedad, null);
        ((DependencyObject)destino).SetValue(propiedad, valor);
    }
}

/// <summary>
/// Recuerda que alguien ya pulsó «saltar» o llegó al final, para
/// no abrirlo solo cada vez que vuelve.
/// </summary>
[SupportedOSPlatform("windows6.1")]
internal static class MarcaRecorrido
{
    private static string Ruta(string carpeta) => System.IO.Path.Combine(carpeta, "recorrido.visto");

    internal static bool Existe() => Existe(MainWindow.CarpetaDePreferencias());

    internal static void Marcar() => Marcar(MainWindow.CarpetaDePreferencias());

    internal static bool Existe(string carpeta)
    {
        try
        {
            return File.Exists(Ruta(carpeta));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Mejor repetir el recorrido que arriesgarse a no abrirlo
            // nunca por no poder mirar.
            return false;
        }
    }

    internal static void Marcar(string carpeta)
    {
        try
        {
            // This does nothing if the folder already exists.
            Directory.CreateDirectory(carpeta);
            // Only the file's existence is checked. The content is a culture-independent UTC
            // timestamp.
            File.WriteAllText(Ruta(carpeta), DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed write is only logged, so the tour will open again next time.
            Registro.Escribir($"MarcaRecorrido: no se pudo guardar que el recorrido ya se vio: {ex.Message}");
        }
    }
}
