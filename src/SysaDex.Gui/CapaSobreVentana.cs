/*
 * Turns a dialog window into a layer over its owner window, with a centred card. `Preparar` styles
 * the window and wires three handlers: `Cubrir` on `SourceInitialized`, `Aparecer` on `Loaded`,
 * and a click outside the card that calls `cancelar`. `Cubrir` stretches the window over the
 * owner's area and fades in the template's "Velo" border as a dimmed backdrop. `Tarjeta` builds
 * the rounded card that goes inside.
 */
using SysaDex.Gui.Nucleo;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SysaDex.Gui;

internal static class CapaSobreVentana
{
    internal static void Preparar(Window cuadro, FrameworkElement tarjeta, Action cancelar)
    {
        cuadro.SetResourceReference(FrameworkElement.StyleProperty, "CapaSysaDex");
        tarjeta.HorizontalAlignment = HorizontalAlignment.Center;
        tarjeta.VerticalAlignment = VerticalAlignment.Center;
        cuadro.SizeToContent = SizeToContent.WidthAndHeight;
        cuadro.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        cuadro.SourceInitialized += (_, _) => Cubrir(cuadro);
        cuadro.Loaded += (_, _) => Aparecer(tarjeta);
        cuadro.MouseLeftButtonDown += (_, e) =>
        {
            // Without an owner, clicks outside the card don't cancel.
            if (cuadro.Owner is null) return;
            Point p = e.GetPosition(tarjeta);
            // The position is in card coordinates, so a point within 0 to `ActualWidth` and 0 to
            // `ActualHeight` lies on the card and is left alone.
            if (p.X >= 0 && p.Y >= 0 && p.X <= tarjeta.ActualWidth && p.Y <= tarjeta.ActualHeight) return;
            e.Handled = true;
            cancelar();
        };
    }

    private static void Cubrir(Window cuadro)
    {
        var owner = cuadro.Owner;
        // If the owner can't be covered, the window keeps the sized-to-content, centred-on-owner
        // layout set in `Preparar`.
        if (owner is null || !owner.IsLoaded || !owner.IsVisible) return;
        var origen = PresentationSource.FromVisual(owner);
        var destino = origen?.CompositionTarget;
        if (destino is null) return;
        // `PointToScreen` gives device pixels, while `Left`, `Top`, `Width` and `Height` take
        // device-independent units; at 150% scaling a screen x of 300 becomes 200.
        Matrix desdeDispositivo = destino.TransformFromDevice;
        Point inicio = desdeDispositivo.Transform(owner.PointToScreen(new Point(0, 0)));
        Point fin = desdeDispositivo.Transform(owner.PointToScreen(new Point(owner.ActualWidth, owner.ActualHeight)));
        // An owner narrower or shorter than 200 units is not covered, and the dialog stays a plain
        // sized window.
        if (fin.X - inicio.X < 200 || fin.Y - inicio.Y < 200) return;
        // Both settings are turned off first; otherwise they would override the explicit bounds
        // set below.
        cuadro.SizeToContent = SizeToContent.Manual;
        cuadro.WindowStartupLocation = WindowStartupLocation.Manual;
        cuadro.Left = inicio.X;
        cuadro.Top = inicio.Y;
        cuadro.Width = fin.X - inicio.X;
        cuadro.Height = fin.Y - inicio.Y;
        // The template is applied now so that "Velo" can be found before the window is first
        // shown.
        cuadro.ApplyTemplate();
        if (cuadro.Template?.FindName("Velo", cuadro) is Border velo)
        {
            // The dimming comes from the brush's 0.72 opacity; the element opacity is set to 1 so
            // the veil is visible when no animation runs.
            velo.Background = new SolidColorBrush((Color)Application.Current.FindResource("Color.Fondo.Profundo")) { Opacity = 0.72 };
            velo.Opacity = 1;
            if (SystemParameters.ClientAreaAnimation)
                velo.BeginAnimation(UIElement.OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160))
                    { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        }
    }

    private static void Aparecer(FrameworkElement tarjeta)
    {
        // When the system turns off client-area animations, the card just appears at full size and
        // opacity.
        if (!SystemParameters.ClientAreaAnimation) return;
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        tarjeta.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(190)) { EasingFunction = ease });
        // The card scales from 0.97 to 1 around its centre during the same 190 ms as the fade.
        var escala = new ScaleTransform(0.97, 0.97);
        tarjeta.RenderTransformOrigin = new Point(0.5, 0.5);
        tarjeta.RenderTransform = escala;
        var entrada = new System.Windows.Media.Animation.DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(190))
        { EasingFunction = ease };
        escala.BeginAnimation(ScaleTransform.ScaleXProperty, entrada);
        escala.BeginAnimation(ScaleTransform.ScaleYProperty, entrada);
    }

    internal static Border Tarjeta(UIElement contenido, double ancho)
    {
        var tarjeta = new Border { Width = ancho, CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(1), Child = contenido };
        tarjeta.SetResourceReference(Border.BorderBrushProperty, "Brocha.Borde.Alto");
        tarjeta.SetResourceReference(Border.BackgroundProperty, "Brocha.Fondo");
        AuroraDeFondo.PonerDetras(tarjeta);
        return tarjeta;
    }
}
