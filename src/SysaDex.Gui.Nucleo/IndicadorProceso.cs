using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SysaDex.Gui.Nucleo;

/// <summary>La insignia de procesando: un texto y, debajo, una pista con un tramo que la recorre.</summary>
public sealed class IndicadorProceso : StackPanel
{
    /// <summary>
    /// The segment travels from -54 to 180, so it enters fully from the left and leaves fully on
    /// the right. The track's ClipToBounds hides it while it is outside.
    /// </summary>
    private const double AnchoPista = 180;
    private const double AnchoTramo = 54;

    private readonly Border _pista;

    private readonly TextBlock _texto = new()
    {
        FontSize = 12.5,
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
    };

    // Negativo: el tramo empieza fuera de la pista, a la izquierda, y entra en ella.
    private readonly TranslateTransform _avance = new(-AnchoTramo, 0);

    public IndicadorProceso()
    {
        // Hidden until Mostrar is called.
        Visibility = Visibility.Collapsed;
        HorizontalAlignment = HorizontalAlignment.Center;

        // Con su clave, para que siga el tema.
        _texto.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");

        // Polite live region: screen readers announce each new text without interrupting what they
        // are reading.
        AutomationProperties.SetLiveSetting(_texto, AutomationLiveSetting.Polite);

        var tramoMovil = new Border
        {
            Width = AnchoTramo,
            Height = 3,

            CornerRadius = new CornerRadius(1.5),
            HorizontalAlignment = HorizontalAlignment.Left,
            RenderTransform = _avance,
        };

        tramoMovil.SetResourceReference(Border.BackgroundProperty, "Brocha.Acento");

        _pista = new Border
        {
            Width = AnchoPista,
            Height = 3,
            CornerRadius = new CornerRadius(1.5),
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = tramoMovil,
            ClipToBounds = true,
        };

        _pista.SetResourceReference(Border.BackgroundProperty, "Brocha.Wash");

        // An automation name before the first Mostrar, which later replaces it with the actual
        // text.
        AutomationProperties.SetName(this, "Procesando");

        Children.Add(_texto);
        Children.Add(_pista);
    }

    /// <summary>Lo que está diciendo en ese momento.</summary>
    public string Texto => _texto.Text;

    /// <summary>Si se está viendo.</summary>
    public bool Activo => Visibility == Visibility.Visible;

    public void Mostrar(string texto)
    {
        _texto.Text = texto;
        AutomationProperties.SetName(this, texto);

        // Si ya se ve, solo cambia el texto: relanzar la animación la cortaría a mitad.
        if (Activo)
        {
            return;
        }

        Visibility = Visibility.Visible;

        // Sin animaciones del sistema no se enseña la pista.
        var anima = SystemParameters.ClientAreaAnimation;
        // The animation setting is read only when the indicator becomes visible. A change made
        // while it is showing is not picked up until the next Mostrar.
        _pista.Visibility = anima ? Visibility.Visible : Visibility.Collapsed;
        if (!anima)
        {
            return;
        }

        // One pass takes 1.1 s and it repeats until Ocultar.
        var avance = new DoubleAnimation(-AnchoTramo, AnchoPista, TimeSpan.FromMilliseconds(1100))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },

            RepeatBehavior = RepeatBehavior.Forever,
        };

        _avance.BeginAnimation(TranslateTransform.XProperty, avance);
    }

    public void Ocultar()
    {
        // Passing null removes the animation, so X returns to -54 and the next Mostrar starts off
        // the track.
        _avance.BeginAnimation(TranslateTransform.XProperty, null);
        Visibility = Visibility.Collapsed;
    }
}
