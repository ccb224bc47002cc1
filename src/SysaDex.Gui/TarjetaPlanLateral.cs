/*
 * Builds a clickable sidebar card for the subscription plan: a label row with a hover arrow, a
 * title beside a colored status pill, a two-column progress bar, a quota text and a plan line. The
 * card starts collapsed. Pintar fills every part from a SuscripcionActualizada through the
 * TextosSuscripcion helpers, or collapses the card when there is no event or no card text. The bar
 * fill is stored as two star-sized column widths, and FraccionBarra reads the fraction back from
 * them. AbrePlanes and the accessible name record whether the card leads to the plans or to
 * Configuración › Suscripción.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui;

/// <summary>
/// La tarjeta de plan de la navegación lateral.
/// Muestra plan + estado + cupo + barra + línea del plan; se oculta si no hay datos de suscripción.
/// Al pulsarla abre Configuración › Suscripción, o los planes cuando corresponde mejorar el plan.
/// </summary>
internal sealed class TarjetaPlanLateral : Button
{
    private readonly TextBlock _etiqueta;
    private readonly TextBlock _flecha;
    private readonly TextBlock _titulo;
    private readonly TextBlock _estado;
    private readonly Border _pildora;
    private readonly TextBlock _cupo;
    private readonly TextBlock _linea;
    private readonly ColumnDefinition _relleno;
    private readonly ColumnDefinition _resto;
    private readonly Grid _barra;

    /// <summary>
    /// Replaces the default Button chrome with a rounded border. Hover and keyboard focus share one
    /// wash brush and pressed uses a stronger one. DynamicResource lets a theme change restyle a
    /// card that already exists.
    /// </summary>
    private const string Plantilla =
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Button\">\n" +
        "    <Border x:Name=\"Fondo\" Background=\"Transparent\" CornerRadius=\"12\" Padding=\"{TemplateBinding Padding}\">\n" +
        "        <ContentPresenter />\n" +
        "    </Border>\n" +
        "    <ControlTemplate.Triggers>\n" +
        "        <Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Fondo\" Property=\"Background\" Value=\"{DynamicResource Brocha.Wash}\" /></Trigger>\n" +
        "        <Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"Fondo\" Property=\"Background\" Value=\"{DynamicResource Brocha.Wash}\" /></Trigger>\n" +
        "        <Trigger Property=\"IsPressed\" Value=\"True\"><Setter TargetName=\"Fondo\" Property=\"Background\" Value=\"{DynamicResource Brocha.Wash.Alto}\" /></Trigger>\n" +
        "    </ControlTemplate.Triggers>\n" +
        "</ControlTemplate>";

    internal string TextoTitulo => _titulo.Text;
    internal string TextoEstado => _estado.Text;
    internal string TextoCupo => _cupo.Text;
    internal string TextoLinea => _linea.Text;
    /// <summary>
    /// Recovers the fraction from the two star widths, so 0.3* and 0.7* give 0.3. Math.Max keeps a
    /// zero sum from dividing by zero: 0 / 1e-9 is 0.
    /// </summary>
    internal double FraccionBarra =>
        _relleno.Width.Value / Math.Max(_relleno.Width.Value + _resto.Width.Value, 1e-9);
    internal bool BarraVisible => _barra.Visibility == Visibility.Visible;
    internal bool AbrePlanes { get; private set; }

    public TarjetaPlanLateral()
    {
        _etiqueta = new TextBlock
        {
            Text = "TU PLAN", FontSize = 10,
            FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The arrow starts fully transparent and only Flecha changes its opacity.
        _flecha = new TextBlock { Text = "›", FontSize = 15, Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -3, 0, 0) };
        _titulo = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        _estado = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        _pildora = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 2, 8, 2), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Child = _estado };
        _cupo = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 7, 0, 0), TextWrapping = TextWrapping.Wrap };
        _linea = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
        // A fill of 0* against a rest of 1* draws an empty bar until Pintar sets the real
        // fraction.
        _relleno = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
        _resto = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        _barra = new Grid { Height = 4, Margin = new Thickness(0, 10, 0, 0) };
        // Stays hidden until Pintar finds subscription data.
        Visibility = Visibility.Collapsed;
        // Parses the template from the XAML string for each new card.
        Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(Plantilla);
        Padding = new Thickness(14, 12, 14, 12);
        Margin = new Thickness(4, 0, 4, 8);
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Cursor = System.Windows.Input.Cursors.Hand;
        // With no focus rectangle, keyboard focus shows only through the template's background
        // trigger.
        FocusVisualStyle = null;
        SetResourceReference(ForegroundProperty, "Brocha.Texto.Principal");
        _etiqueta.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
        _flecha.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");
        _titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Titular");
        _cupo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");

        // The label and the arrow share one cell, and the arrow's right alignment places it at the
        // row's far end.
        var fila = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        fila.Children.Add(_etiqueta);
        fila.Children.Add(_flecha);
        var filaTitulo = new Grid();
        // The star column absorbs the leftover width so a long title trims with an ellipsis, while
        // the Auto column keeps the pill at full size.
        filaTitulo.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        filaTitulo.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _titulo.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(_titulo, 0); Grid.SetColumn(_pildora, 1);
        filaTitulo.Children.Add(_titulo); filaTitulo.Children.Add(_pildora);
        var relleno = new Border { CornerRadius = new CornerRadius(2) };
        relleno.SetResourceReference(Border.BackgroundProperty, "Brocha.Acento");
        var resto = new Border { CornerRadius = new CornerRadius(2) };
        resto.SetResourceReference(Border.BackgroundProperty, "Brocha.Wash.Alto");
        _barra.ColumnDefinitions.Add(_relleno); _barra.ColumnDefinitions.Add(_resto);
        Grid.SetColumn(relleno, 0); Grid.SetColumn(resto, 1);
        _barra.Children.Add(relleno); _barra.Children.Add(resto);
        var pila = new StackPanel();
        pila.Children.Add(fila);
        pila.Children.Add(filaTitulo);
        pila.Children.Add(_barra);
        pila.Children.Add(_cupo);
        pila.Children.Add(_linea);
        Content = pila;
        AutomationProperties.SetName(this, "Tu plan");
        // Each exit event checks the other input, so moving the mouse away while the card still
        // has keyboard focus leaves the arrow visible.
        MouseEnter += (_, _) => Flecha(true);
        MouseLeave += (_, _) => Flecha(IsKeyboardFocused);
        GotKeyboardFocus += (_, _) => Flecha(true);
        LostKeyboardFocus += (_, _) => Flecha(IsMouseOver);
    }

    private void Flecha(bool ver)
    {
        // When the system turns off client-area animation, any running animation is removed first,
        // because an active animation would override the local Opacity value set next.
        if (!SystemParameters.ClientAreaAnimation) { _flecha.BeginAnimation(OpacityProperty, null); _flecha.Opacity = ver ? 1 : 0; return; }
        // Fades from the current opacity to the target over 140 ms, easing out.
        _flecha.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(ver ? 1 : 0, TimeSpan.FromMilliseconds(140)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
    }

    internal void Pintar(SuscripcionActualizada? e)
    {
        var tarjeta = e is null ? null : TextosSuscripcion.Tarjeta(e);
        // A null event and a null card text both collapse the card. The child controls keep
        // whatever they last showed.
        if (e is null || tarjeta is null) { Visibility = Visibility.Collapsed; return; }
        var (titulo, estado, tono) = tarjeta.Value;
        // The short plan name is used when there is one, otherwise the card title.
        _titulo.Text = TextosSuscripcion.PlanBreve(e) ?? titulo;
        _estado.Text = estado;
        var (colorEstado, colorPildora) = Colores(tono);
        _estado.SetResourceReference(TextBlock.ForegroundProperty, colorEstado);
        // Unlike the other colors, the pill brush is built once from a Color resource, so it does
        // not follow later resource changes until the next Pintar. The resource must hold a Color
        // for the cast to work.
        _pildora.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)Application.Current.FindResource(colorPildora));
        var cupo = TextosSuscripcion.CupoEnUso(e);
        _cupo.Text = cupo;
        // An empty quota text hides the quota and the bar together.
        _cupo.Visibility = cupo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _barra.Visibility = cupo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        var fraccion = TextosSuscripcion.CupoFraccion(e);
        // A fraction of 0.25 becomes 0.25* against 0.75*, so a quarter of the bar is filled.
        _relleno.Width = new GridLength(fraccion, GridUnitType.Star);
        _resto.Width = new GridLength(1 - fraccion, GridUnitType.Star);
        AbrePlanes = TextosSuscripcion.TarjetaAbrePlanes(e);
        var (linea, tonoLinea) = TextosSuscripcion.LineaTarjeta(e);
        // If the card leads to the plans, the upgrade hint is appended, as in "X · Mejorar plan
        // ›". An empty line or an active trial shows only "Mejorar plan ›".
        if (AbrePlanes)
            linea = linea.Length > 0 && e.Situacion != "prueba_activa" ? linea + " · Mejorar plan ›" : "Mejorar plan ›";
        _linea.Text = linea;
        _linea.Visibility = linea.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Warning and bad tones color the line. Any other tone uses the tertiary text brush.
        _linea.SetResourceReference(TextBlock.ForegroundProperty, tonoLinea switch
        {
            TextosSuscripcion.Tono.Aviso => "Brocha.Advertencia",
            TextosSuscripcion.Tono.Mal => "Brocha.Amenaza",
            _ => "Brocha.Texto.Terciario"
        });
        var destino = AbrePlanes ? "Abre los planes." : "Abre Configuración › Suscripción.";
        // Rebuilds the screen-reader name from the visible parts and skips an empty quota or line.
        // TrimEnd removes the trailing arrow and spaces from the line, so a line ending in
        // "Mejorar plan ›" is read as "Mejorar plan". The name ends with the destination.
        AutomationProperties.SetName(this, $"Tu plan: {_titulo.Text}, {estado}{(cupo.Length > 0 ? $", {cupo}" : "")}" +
            $"{(linea.Length > 0 ? $". {linea.TrimEnd('›', ' ')}" : "")}. {destino}");
        // The card becomes visible only after every part has been filled.
        Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Maps a tone to a text brush key for the status and a Color key for the pill. Any tone not
    /// listed falls back to neutral.
    /// </summary>
    private static (string estado, string pildora) Colores(TextosSuscripcion.Tono tono) => tono switch
    {
        TextosSuscripcion.Tono.Bien => ("Brocha.Exito", "Color.Pildora.Exito"),
        TextosSuscripcion.Tono.Aviso => ("Brocha.Advertencia", "Color.Pildora.Advertencia"),
        TextosSuscripcion.Tono.Mal => ("Brocha.Amenaza", "Color.Pildora.Amenaza"),
        _ => ("Brocha.Texto.Secundario", "Color.Pildora.Neutro"),
    };
}
