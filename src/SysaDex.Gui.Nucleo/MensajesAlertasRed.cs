/*
 * Defines immutable records for network alerts: a request for one page of alerts by hardware id,
 * and the reply carrying that page.
 */
namespace SysaDex.Gui.Nucleo;

/// <summary>
/// PuertoDestino is nullable, so an alert may have no destination port.
/// </summary>
public sealed record AlertaDeRed(
    string Id,
    string EquipoHwid,
    string Proceso,
    string IpDestino,
    int? PuertoDestino,
    string Accion,
    DateTime Fecha);

public sealed record SolicitarAlertasRed(string Hwid, int Pagina);
public sealed record AlertasRedActualizadas(
    string Hwid,
    int Pagina,
    int Total,
    IReadOnlyList<AlertaDeRed> Items,
    string? Error);
