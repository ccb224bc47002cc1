namespace SysaDex.Gui.Nucleo;

/// <summary>La regla de quién se queda y quién se calla cuando la abre el arranque con la de la tarea.</summary>
/// <remarks>
/// Se sale en silencio cuando se pidió arrancar solo en la estación y este equipo no lo es.
/// </remarks>
public static class InicioPorTarea
{
    /// <summary>
    /// Only (true, false) returns true; without the station-only request it never exits.
    /// </summary>
    public static bool SalirEnSilencio(bool soloSiEstacion, bool esEstacion) => soloSiEstacion && !esEstacion;
}
