namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Informa la actividad reciente alcanzable sin inventar eventos.
/// </summary>
/// <param name="Items">Acciones propias encontradas.</param>
/// <param name="Error">Motivo por el que no hay actividad o no pudo leerse.</param>
public sealed record ActividadRecienteActualizada(
    IReadOnlyList<ActividadReciente> Items,
    string Error);
