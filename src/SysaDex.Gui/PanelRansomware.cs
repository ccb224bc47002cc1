/*
 * Shows one suspended process group at a time and asks the person to terminate it or, when
 * allowed, resume it. The constructor builds the layout once and ends by calling Actualizar, the
 * same method a caller uses to swap in another group and waiting count. Segundo lowers the shown
 * countdown by one per call, so the caller drives the timing. Ocupado and Error switch a status
 * line and the buttons' enabled state around a pending action. Both buttons raise their event with
 * the current Grupo, and the card has no close control of its own.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui;

// El aviso de ransomware. No se puede cerrar sin decidir: son los procesos de la persona.
internal sealed class PanelRansomware : Border
{
    /// <summary>
    /// Local countdown, reseeded from g.Segundos in Actualizar and lowered by Segundo, never below
    /// zero.
    /// </summary>
    private long _segundos;
    /// <summary>
    /// Both flags are fixed at construction and read by Actualizar on every refresh.
    /// </summary>
    private readonly bool _ofrecerEsMio;
    private readonly bool _estacion;
    private readonly TextBlock _programa;
    private readonly TextBlock _texto;
    private readonly TextBlock _cuenta;
    private readonly TextBlock _estado;
    private readonly TextBlock _otros;
    private readonly Button _terminar;
    private readonly Button _esMio;

    internal event Action<GrupoSuspendido>? TerminarPedido;
    internal event Action<GrupoSuspendido>? EsMioPedido;

    /// <summary>
    /// Private setter: only the constructor and Actualizar change it, and the button handlers read
    /// it at click time.
    /// </summary>
    internal GrupoSuspendido Grupo { get; private set; }

    // ofrecerEsMio: false en el visor de estación, donde solo queda "Terminar ahora".
    internal PanelRansomware(GrupoSuspendido g, int total, bool ofrecerEsMio = true, bool estacion = false)
    {
        Grupo = g;
        _segundos = g.Segundos;
        _ofrecerEsMio = ofrecerEsMio;
        _estacion = estacion;

        Width = 480;
        CornerRadius = new CornerRadius(18);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(28, 26, 28, 24);
        SetResourceReference(BorderBrushProperty, "Brocha.Borde.Alto");
        SetResourceReference(BackgroundProperty, "Brocha.Fondo");
        SetResourceReference(TextElement.FontFamilyProperty, "Fuente.Principal");
        AutomationProperties.SetName(this, "SysaDex detuvo un posible ransomware");

        // El icono en una insignia de color suave, como en los demás avisos.
        var marca = new Path
        {
            Data = (Geometry)Application.Current.FindResource("Icono.Alert"),
        };
        marca.SetResourceReference(StyleProperty, "Icono");
        marca.SetResourceReference(Shape.StrokeProperty, "Brocha.Amenaza");
        var insignia = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(22),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Viewbox { Width = 20, Height = 20, Child = marca },
        };
        insignia.SetResourceReference(BackgroundProperty, "Brocha.Wash");

        var titulo = new TextBlock
        {
            Text = "SysaDex detuvo un posible ransomware",
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 16, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Titular");

        _programa = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        _programa.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");

        _texto = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        };
        _texto.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");

        _cuenta = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 14, 0, 0),
        };
        _cuenta.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Advertencia");
        // Live setting Off keeps screen readers from announcing every tick, while _estado below is
        // Polite so status messages are announced.
        AutomationProperties.SetLiveSetting(_cuenta, AutomationLiveSetting.Off);

        // Starts collapsed; Actualizar shows it only when total is above 1.
        _otros = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        _otros.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");

        _estado = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        _estado.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");
        AutomationProperties.SetLiveSetting(_estado, AutomationLiveSetting.Polite);

        // Secundaria y a la izquierda.
        _esMio = new Button
        {
            Content = "Es mío, reanudar",
            MinWidth = 140,
            MinHeight = 36,
            Margin = new Thickness(0, 0, 10, 0),
        };
        // Reads Grupo when clicked, so after Actualizar the event carries the new group, not the
        // constructor's g.
        _esMio.Click += (_, _) => EsMioPedido?.Invoke(Grupo);

        _terminar = new Button
        {
            Content = "Terminar ahora",
            MinWidth = 140,
            MinHeight = 36,
        };
        _terminar.SetResourceReference(StyleProperty, "BotonPrimario");
        _terminar.Click += (_, _) => TerminarPedido?.Invoke(Grupo);

        var botones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0),
        };
        botones.Children.Add(_esMio);
        botones.Children.Add(_terminar);

        var panel = new StackPanel();
        // The array order is the top-to-bottom order of the card.
        foreach (var hijo in new UIElement[] { insignia, titulo, _programa, _texto, _cuenta, _otros, _estado, botones })
        {
            panel.Children.Add(hijo);
        }
        Child = panel;

        AuroraDeFondo.PonerDetras(this, 0.6);
        // Runs last, once every TextBlock and button exists, so the card is never shown with empty
        // texts.
        Actualizar(g, total);
    }

    internal void Actualizar(GrupoSuspendido g, int total)
    {
        Grupo = g;
        _segundos = g.Segundos;
        var nombre = TextosRansomware.NombrePrograma(g.Responsable);
        // An empty name falls back to a fixed phrase; the tooltip shows the raw Responsable only
        // when it is non-empty, and null removes it.
        _programa.Text = nombre.Length > 0 ? nombre : "Una orden lanzada desde Windows";
        _programa.ToolTip = g.Responsable.Length > 0 ? g.Responsable : null;
        _texto.Text = _estacion ? TextosRansomware.TextoEstacion(g) : TextosRansomware.Texto(g);
        _cuenta.Text = TextosRansomware.Cuenta(_segundos);
        // Both conditions are needed: with ofrecerEsMio false, as in the station viewer, the
        // button stays hidden even when g.PuedeReanudar is true.
        _esMio.Visibility = _ofrecerEsMio && g.PuedeReanudar ? Visibility.Visible : Visibility.Collapsed;
        // total includes the group on screen: total 3 gives "Hay 2 más esperando tu decisión.",
        // while 1 or 0 gives empty, collapsed text.
        _otros.Text = total > 1 ? $"Hay {total - 1} más esperando tu decisión." : "";
        _otros.Visibility = total > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void Segundo()
    {
        // At zero further calls leave the value at 0 and only rewrite the same text.
        if (_segundos > 0)
        {
            _segundos--;
        }
        _cuenta.Text = TextosRansomware.Cuenta(_segundos);
    }

    /// <summary>
    /// Disabled buttons raise no Click, so neither event fires again until Error re-enables them;
    /// Actualizar leaves this state as it is.
    /// </summary>
    internal void Ocupado(string texto)
    {
        _estado.Text = texto;
        _estado.Visibility = Visibility.Visible;
        _terminar.IsEnabled = false;
        _esMio.IsEnabled = false;
    }

    /// <summary>
    /// Keeps the message visible and re-enables both buttons; enabling _esMio does not show it if
    /// Actualizar collapsed it.
    /// </summary>
    internal void Error(string texto)
    {
        _estado.Text = texto;
        _estado.Visibility = Visibility.Visible;
        _terminar.IsEnabled = true;
        _esMio.IsEnabled = true;
    }

    /// <summary>
    /// Returns the "Terminar ahora" button, which is present in every mode.
    /// </summary>
    internal Control PrimerControl() => _terminar;
}
