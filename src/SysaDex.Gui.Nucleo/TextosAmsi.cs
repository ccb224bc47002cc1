namespace SysaDex.Gui.Nucleo;

/// <summary>
///     Lo que se cuenta del analizador de scripts.
/// </summary>
/// <remarks>
///     Sin WPF ni servicio.
/// </remarks>
public static class TextosAmsi
{
    /// <summary>
    ///     El aviso del arranque cuando el análisis de scripts no funciona, o
    ///     <see langword="null" /> cuando no hay nada que avisar.
    /// </summary>
    public static string? AvisoInicio(string? estado) => estado switch
    {
        "sin_registrar" =>
            "El análisis de scripts de SysaDex no está funcionando en este equipo. Instala SysaDex de nuevo con el instalador más reciente.",
        "canal_inactivo" =>
            "El análisis de scripts de SysaDex no está funcionando en este equipo. Reinicia el equipo; si sigue igual, escríbenos desde Ayuda.",
        _ => null,
    };
}
