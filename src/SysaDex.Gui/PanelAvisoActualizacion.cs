/*
 * Builds a fixed-width card announcing an update: a round badge with a check icon, a title, body
 * text from AvisoActualizacion.Texto(version), and a single "Entendido" button. Brushes, font and
 * button style are set as resource references, so they are looked up again if the resources
 * change. The card never closes itself; a click only raises CerrarPedido and leaves the closing to
 * the subscriber. PrimerControl hands out that same button.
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

// El aviso de "se actualizó": solo lleva el botón "Entendido".
internal sealed class PanelAvisoActualizacion : Border
{
    /// <summary>
    /// Kept as a field only so PrimerControl can return it after construction.
    /// </summary>
    private readonly Button _entendido;

    /// <summary>
    /// Raised with no arguments on every click; it stays null with no subscribers, which is why it
    /// is called with ?.Invoke.
    /// </summary>
    internal event Action? CerrarPedido;

    internal PanelAvisoActualizacion(string version)
    {
        Width = 420;
        CornerRadius = new CornerRadius(18);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(28, 26, 28, 24);
        // SetResourceReference behaves like a dynamic resource: the brush follows the key if the
        // dictionary entry is replaced later.
        SetResourceReference(BorderBrushProperty, "Brocha.Borde.Alto");
        SetResourceReference(BackgroundProperty, "Brocha.Fondo");
        SetResourceReference(TextElement.FontFamilyProperty, "Fuente.Principal");
        AutomationProperties.SetName(this, "SysaDex se actualizó");

        // The geometry is taken once with FindResource, which throws if the key is missing; stroke
        // and style stay resource references.
        var check = new Path
        {
            Data = (Geometry)Application.Current.FindResource("Icono.Check"),
        };
        check.SetResourceReference(StyleProperty, "Icono");
        check.SetResourceReference(Shape.StrokeProperty, "Brocha.Exito");

        // A 44x44 border with corner radius 22, half its side, draws a circle; the Viewbox scales
        // the icon to 20x20 inside it.
        var insignia = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(22),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Viewbox { Width = 20, Height = 20, Child = check },
        };
        insignia.SetResourceReference(BackgroundProperty, "Brocha.Wash");

        var titulo = new TextBlock
        {
            Text = "SysaDex se actualizó",
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 16, 0, 0),
        };
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Titular");

        var cuerpo = new TextBlock
        {
            Text = AvisoActualizacion.Texto(version),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        };
        cuerpo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");

        _entendido = new Button
        {
            Content = "Entendido",
            MinWidth = 140,
            MinHeight = 36,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0),
        };
        _entendido.SetResourceReference(StyleProperty, "BotonPrimario");
        _entendido.Click += (_, _) => CerrarPedido?.Invoke();

        var panel = new StackPanel();
        panel.Children.Add(insignia);
        panel.Children.Add(titulo);
        panel.Children.Add(cuerpo);
        panel.Children.Add(_entendido);
        Child = panel;

        // Called after Child is set, passing this card and 0.6 to AuroraDeFondo.PonerDetras.
        AuroraDeFondo.PonerDetras(this, 0.6);
    }

    internal Control PrimerControl() => _entendido;
}
