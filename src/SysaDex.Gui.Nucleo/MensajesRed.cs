/*
 * Immutable records describing networked machines and their incidents, plus request messages and
 * result messages that carry items and an optional error string; the incident result repeats the
 * requested machine id and page alongside a total count.
 */
namespace SysaDex.Gui.Nucleo;

/// <summary>
/// The last three parameters have defaults, so callers can omit the agent version and both flags.
/// </summary>
public sealed record EquipoRed(
    string Hwid,
    string NombrePc,
    string Rol,
    string Estado,
    string SoVersion,
    DateTime UltimaConexion,
    string? VersionAgente = null,
    bool Desactualizado = false,
    bool EnEspera = false);

/// <summary>
/// Carries no data; its type alone is the request.
/// </summary>
public sealed record SolicitarListaEquipos;

public sealed record EquiposActualizados(
    IReadOnlyList<EquipoRed> Items,
    string? Error);

public sealed record IncidenteRed(
    string Id,
    string EquipoHwid,
    string Ruta,
    string Gravedad,
    string Metodo,
    string Accion,
    string Referencia,
    DateTime Fecha,
    DatosFicha? Ficha = null);

public sealed record SolicitarIncidentesRed(string Hwid, int Pagina);

public sealed record IncidentesRedActualizados(
    string Hwid,
    int Pagina,
    int Total,
    IReadOnlyList<IncidenteRed> Items,
    string? Error);
