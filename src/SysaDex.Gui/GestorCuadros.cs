using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SysaDex.Gui;

/// <summary>
/// Muestra los cuadros en línea dentro de la ventana, sobre un velo que bloquea lo de detrás.
///
/// El cuadro vive en el mismo árbol visual que la vista principal; si es un
/// <see cref="Nucleo.MarcoCuadro"/>, su tamaño máximo sigue al de la ventana.
///
/// El velo va detrás del cuadro y captura la entrada: lo que hay detrás no recibe clics mientras
/// hay un cuadro abierto.
/// </summary>
sealed class GestorCuadros
{
    /// <summary>El margen que se deja libre alrededor del cuadro cuando él manda el alto.</summary>
    const double MargenVentana = 64;

    readonly Window _ventana;
    readonly UIElement _capa;
    readonly UIElement _velo;
    readonly ContentControl _contenido;
    readonly Func<FrameworkElement, Control?> _primerControl;
    Action? _alCerrar;
    bool _obligatorio;
    IInputElement? _focoAnterior;

    /// <summary>El cuadro que está en pantalla, o <c>null</c>.</summary>
    internal FrameworkElement? Abierto { get; private set; }

    /// <param name="primerControl">
    /// Cuál es el control por el que se empieza según la plantilla del cuadro.
    /// </param>
    internal GestorCuadros(Window ventana, UIElement capa, UIElement velo, ScrollViewer desplazable, ContentControl contenido, Func<FrameworkElement, Control?>? primerControl = null)
    {
        _ventana = ventana;
        _capa = capa;
        _velo = velo;
        _contenido = contenido;
        _primerControl = primerControl ?? (_ => null);
        ventana.SizeChanged += (_, _) => AjustarAlto();
        ventana.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && Abierto is not null)
            {
                e.Handled = true;
                // Obligatorio: Escape no basta. Sin <c>Handled</c> el aviso seguiría la ruta y
                // cerraría lo que hay detrás.
                if (!_obligatorio) Cerrar();
            }
        };
        // Sobre el desplazable y no sobre el cuadro: así alcanza a los clics en la raya opaca que
        // el desplazamiento deja a la derecha y abajo, y también los que el cuadro no trata.
        desplazable.MouseLeftButtonDown += (_, e) =>
        {
            if (Abierto is null) return;
            var punto = e.GetPosition(Abierto);
            // Inclusive bounds in the box's own coordinates: a click on its edge still counts as
            // inside and passes through untouched.
            if (punto.X >= 0 && punto.Y >= 0 && punto.X <= Abierto.ActualWidth && punto.Y <= Abierto.ActualHeight) return;
            e.Handled = true;
            if (!_obligatorio) Cerrar();
        };
    }

    /// <summary>Muestra un cuadro. Sustituye al que hubiera abierto.</summary>
    /// <param name="obligatorio">
    /// Un cuadro que no se cierra con Escape ni pulsando fuera. Mientras hay uno abierto,
    /// <see cref="Mostrar"/> y <see cref="Cerrar"/> no hacen nada: nadie desde detrás puede
    /// cambiarlo ni quitarlo.
    /// </param>
    internal void Mostrar(FrameworkElement cuadro, Action? alCerrar = null, bool obligatorio = false)
    {
        // While a mandatory box is open, the new box is dropped without being shown, and its
        // alCerrar never runs.
        if (_obligatorio) return;
        // Quitar runs the previous box's alCerrar and returns focus first, so the focus saved
        // below is the element behind both boxes.
        if (Abierto is not null) Quitar();
        Abierto = cuadro;
        _alCerrar = alCerrar;
        _obligatorio = obligatorio;
        // Para devolver el foco a donde estaba al cerrar el cuadro.
        _focoAnterior = Keyboard.FocusedElement;
        // Abierto is already set here, so the limits apply before the first layout and the box
        // never shows at full size for a frame.
        AjustarAlto();
        _contenido.Content = cuadro;
        _capa.Visibility = Visibility.Visible;
        if (SystemParameters.ClientAreaAnimation)
        {
            var entrada = new CubicEase { EasingMode = EasingMode.EaseOut };
            _velo.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)) { EasingFunction = entrada });
            cuadro.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(190)) { EasingFunction = entrada });
            var escala = new ScaleTransform(0.97, 0.97);
            cuadro.RenderTransformOrigin = new Point(0.5, 0.5);
            cuadro.RenderTransform = escala;
            var animacionEscala = new DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(190)) { EasingFunction = entrada };
            escala.BeginAnimation(ScaleTransform.ScaleXProperty, animacionEscala);
            escala.BeginAnimation(ScaleTransform.ScaleYProperty, animacionEscala);
        }
        // At Input priority the box has gone through layout and its controls can take focus. If
        // the box is replaced or closed before then, the guard stops it taking focus.
        cuadro.Dispatcher.BeginInvoke(() =>
        {
            if (Abierto != cuadro) return;
            if (_primerControl(cuadro) is { } primero) { primero.Focus(); return; }
            // Sin control declarado, Tab entra por el principio.
            cuadro.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    void AjustarAlto()
    {
        if (Abierto is not SysaDex.Gui.Nucleo.MarcoCuadro cuadro) return;
        // For example, a 600-high window gives MaxHeight 536. Below 304 high the 240 floor wins
        // and the box may overflow the window.
        cuadro.MaxHeight = Math.Max(240, _ventana.ActualHeight - MargenVentana);
        cuadro.MaxWidth = Math.Max(320, _ventana.ActualWidth - MargenVentana);
    }

    /// <summary>Es <see cref="Cerrar"/> saltándose la marca de obligatorio: por aquí lo usa lo
    /// que sigue vivo detrás, para poder despejar su cuadro.</summary>
    internal void CerrarObligatorio()
    {
        _obligatorio = false;
        Cerrar();
    }

    /// <summary>Cierra el cuadro que hubiera abierto. Inofensivo si no hay ninguno: hay llamadas
    /// que llegan cuando quizá ya se ha cerrado por otro lado.</summary>
    internal void Cerrar()
    {
        if (_obligatorio || Abierto is not { } cuadro) return;
        if (!SystemParameters.ClientAreaAnimation)
        {
            Quitar();
            return;
        }
        var salida = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        // El velo y el cuadro no pueden acabar en instantes distintos sin que se vea el velo vacío.
        salida.Completed += (_, _) => { if (Abierto == cuadro) Quitar(); };
        cuadro.BeginAnimation(UIElement.OpacityProperty, salida);
        _velo.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120)));
    }

    void Quitar()
    {
        var alCerrar = _alCerrar;
        Abierto = null;
        _alCerrar = null;
        _contenido.Content = null;
        _capa.Visibility = Visibility.Collapsed;
        // A finished animation keeps holding 0 over the local value; without removing it, the next
        // box would open with an invisible veil.
        _velo.BeginAnimation(UIElement.OpacityProperty, null);
        _velo.Opacity = 1;
        // It runs with the state already cleared, so the callback can open another box.
        alCerrar?.Invoke();
        // The element may have been hidden or removed while the box was open; then focus is left
        // where it is.
        if (_focoAnterior is UIElement ultimo && ultimo.IsVisible) ultimo.Focus();
        _focoAnterior = null;
    }
}
