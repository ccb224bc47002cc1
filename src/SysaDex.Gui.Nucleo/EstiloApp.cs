using System.Windows.Controls;

namespace SysaDex.Gui.Nucleo;

/// <summary>Estilos compartidos por toda la GUI.</summary>
public static class EstiloApp
{
    /// <summary>Pinta <paramref name="boton"/> con el estilo <c>BotonPrimario</c> si el recurso está registrado en la aplicación actual (puede no estarlo al instanciar la ventana sin un <c>Application</c> levantado).</summary>
    public static void Primario(Button boton)
    {
        // A missing resource or a non-Style value fails the pattern, so the button keeps its
        // current style.
        if (System.Windows.Application.Current?.TryFindResource("BotonPrimario") is System.Windows.Style estilo)
            boton.Style = estilo;
    }
}
