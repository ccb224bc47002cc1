namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Decisión pura de la tarjeta de la pantalla Copia y recuperación:
/// si el equipo perdió la protección — el servicio ya no está registrado
/// o el agente ya no está en disco.
/// </summary>
public static class DiagnosticoInstalacion
{
    /// <summary>
    /// True when either check fails, so only both true counts as protected; a registered service
    /// whose agent is missing from disk still returns true.
    /// </summary>
    public static bool ProteccionEliminada(
        bool servicioRegistrado, bool agenteEnDisco) =>
        !servicioRegistrado || !agenteEnDisco;
}
