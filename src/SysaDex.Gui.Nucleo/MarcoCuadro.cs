using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// El marco común de los cuadros que se muestran sobre la ventana: cabecera con título,
/// subtítulo y la X de cerrar, un cuerpo que se desplaza y un pie opcional. Vive en el núcleo
/// porque los módulos también lo usan (el cuadro se muestra con <c>SolicitarMostrarCuadro</c>).
/// </summary>
public sealed class MarcoCuadro : Border
{
    /// <summary>
    /// Horizontal scrolling is disabled, so the body is measured at the frame's width and long text
    /// wraps instead of widening the box.
    /// </summary>
    private readonly ScrollViewer _desplazable = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };
    private readonly ContentControl _pie = new() { Margin = new Thickness(0, 14, 0, 0), Focusable = false };
    private readonly Button _cerrar;
    private UIElement? _cuerpo;
    /// <summary>
    /// This is only ever set to true, because SinDesplazar returns early once it is set and nothing
    /// sets it back.
    /// </summary>
    private bool _sinDesplazar;
    private readonly Grid _rejilla = new();

    /// <summary>La X o Escape piden cerrar; quien muestra el cuadro decide qué hacer.</summary>
    public event Action? CerrarPedido;

    /// <summary>El título de la cabecera.</summary>
    public TextBlock Titulo { get; } = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };

    /// <summary>La línea bajo el título; vacía si no hace falta.</summary>
    public TextBlock Subtitulo { get; } = new() { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };

    public MarcoCuadro(string titulo, double ancho)
    {
        Width = ancho;
        CornerRadius = new CornerRadius(16);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(24, 20, 24, 20);
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        SetResourceReference(BackgroundProperty, "Brocha.Panel");
        SetResourceReference(BorderBrushProperty, "Brocha.Borde");

        Titulo.Text = titulo;
        Titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        Subtitulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");

        _cerrar = new Button
        {
            Content = "✕",
            ToolTip = "Cerrar",
            Width = 32,
            Height = 32,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 0, 0, 0),
        };
        // Resource references are resolved again when the resources change, so a theme swap
        // restyles the frame without rebuilding it.
        _cerrar.SetResourceReference(StyleProperty, "BotonBarra");
        System.Windows.Automation.AutomationProperties.SetName(_cerrar, "Cerrar");
        _cerrar.Click += (_, _) => CerrarPedido?.Invoke();

        var textos = new StackPanel();
        textos.Children.Add(Titulo);
        textos.Children.Add(Subtitulo);
        var cabecera = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        // The X is added first so it docks right, and the texts are added last so they fill what
        // is left.
        DockPanel.SetDock(_cerrar, Dock.Right);
        cabecera.Children.Add(_cerrar);
        cabecera.Children.Add(textos);

        _rejilla.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star row gives the body whatever height is left after the header and the footer.
        _rejilla.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _rejilla.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(_desplazable, 1);
        Grid.SetRow(_pie, 2);
        _rejilla.Children.Add(cabecera);
        _rejilla.Children.Add(_desplazable);
        _rejilla.Children.Add(_pie);
        Child = _rejilla;

        // PreviewKeyDown tunnels, so Escape is caught before any control in the body sees it. Once
        // QuitarCerrar hides the X, Escape no longer closes the box either.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && _cerrar.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                CerrarPedido?.Invoke();
            }
        };
    }

    /// <summary>El contenido del cuadro.</summary>
    public UIElement? Cuerpo
    {
        get => _cuerpo;
        set
        {
            // In no-scroll mode the body is a direct child of the grid, so the old one must come
            // out first. Otherwise two bodies would share row 1.
            if (_sinDesplazar && _cuerpo is not null) _rejilla.Children.Remove(_cuerpo);
            _cuerpo = value;
            if (_sinDesplazar) Colocar();
            else _desplazable.Content = value;
        }
    }

    /// <summary>Lo que va fijo debajo del cuerpo (botones, paginación); <c>null</c> si nada.</summary>
    public UIElement? Pie
    {
        get => _pie.Content as UIElement;
        set
        {
            _pie.Content = value;
            // Collapsing the footer also removes its 14-pixel top margin.
            _pie.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>Vuelve el cuerpo al principio (al cambiar de página, por ejemplo).</summary>
    public void IrArriba() => _desplazable.ScrollToTop();

    /// <summary>El cuerpo se desplaza él solo: el marco no lo envuelve en su desplazable.</summary>
    public void SinDesplazar()
    {
        if (_sinDesplazar) return;
        _sinDesplazar = true;
        _rejilla.Children.Remove(_desplazable);
        // A WPF element has only one logical parent, so the body must leave the scroll viewer
        // before Colocar can add it to the grid.
        _desplazable.Content = null;
        Colocar();
    }

    /// <summary>Quita la X: el cuadro solo se cierra desde su propio contenido.</summary>
    public void QuitarCerrar() => _cerrar.Visibility = Visibility.Collapsed;

    /// <summary>Sin desplazable, el cuerpo ocupa él mismo la fila central del marco.</summary>
    private void Colocar()
    {
        // With no body, row 1 stays empty until Cuerpo is set.
        if (_cuerpo is null) return;
        Grid.SetRow(_cuerpo, 1);
        _rejilla.Children.Add(_cuerpo);
    }
}
