
namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Estado vigente de la cuenta según el backend: estado del escudo, número de equipos,
/// incidentes activos y un mensaje opcional.
/// </summary>
public sealed record EstadoCuentaActualizado(
    EstadoEscudo Estado,
    int TotalEquipos,
    int IncidentesActivos,
    string Mensaje);
