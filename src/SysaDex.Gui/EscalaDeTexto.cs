using System.Windows;
using System.Windows.Media;

namespace SysaDex.Gui;

/// <summary>
/// Factor de texto que el usuario da en la personalización de Windows.
///
/// Se lee de HKEY_CURRENT_USER\Software\Microsoft\Accessibility, TextScaleFactor, como DWORD. Sin clave, el multiplicador es 1.0.
/// </summary>
internal static class EscalaDeTexto
{
    /// <summary>Tope del multiplicador: 225%.</summary>
    internal const double Maximo = 2.25;

    /// <summary>Lo que guarda la clave: un entero en porcentaje. Se acota entre 1.0 y Maximo.</summary>
    internal static double Normalizar(object? valor)
    {
        if (valor is not int porcentaje) return 1.0;
        return Math.Clamp(porcentaje / 100.0, 1.0, Maximo);
    }

    /// <summary>Escala el contenido de la ventana con LayoutTransform y la ajusta al área de trabajo con la escala aplicada.</summary>
    internal static void Aplicar(Window ventana)
    {
        var escala = Leer();
        // Una tolerancia, no == 1.0.
        if (escala > 1.001 && ventana.Content is FrameworkElement hijo)
            hijo.LayoutTransform = new ScaleTransform(escala, escala);
        else
            escala = 1.0;
        AreaDeTrabajo.Ajustar(ventana, escala);
    }

    /// <summary>Lectura del registro, sustituible en las pruebas: el registro no se puede simular.</summary>
    internal static Func<double> Leer { get; set; } = () =>
    {
        try { return Normalizar(Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Accessibility", "TextScaleFactor", null)); }
        catch (Exception e) when (e is System.Security.SecurityException or System.IO.IOException or UnauthorizedAccessException) { return 1.0; }
    };
}
