/*
 * Declares immutable positional records that carry results of station operations such as scanning,
 * quarantine listing, joining, review and policy reads, each pairing a success flag with its data
 * and an error or message string.
 */
namespace SysaDex.Gui.Ipc;

public sealed record ResultadoEscaneo(bool Iniciado, string Error);
/// <summary>
/// TipoAmenaza and Familia default to null, so an incident can be built without them.
/// </summary>
public sealed record IncidenteEstacion(
    string Id,
    string Ruta,
    string Gravedad,
    string Metodo,
    string Referencia,
    DateTime Fecha,
    string? TipoAmenaza = null,
    string? Familia = null
);
/// <summary>
/// Items is a read-only list, so receivers cannot add or remove incidents through it.
/// </summary>
public sealed record ResultadoCuarentenaEstacion(
    bool Exito,
    IReadOnlyList<IncidenteEstacion> Items,
    int Total,
    int Pagina,
    string Error
);

public sealed record ResultadoUnirse(bool Iniciado, string Codigo, string Mensaje);

public sealed record ResultadoUnion(
    bool Conectado,
    string Fase,
    string Codigo,
    string Error
);

public sealed record ResultadoRevision(bool Exito, string Mensaje);

public sealed record ResultadoPoliticasEstacion(
    bool Exito,
    string ModoOperacion,
    string NivelHeuristico,
    string Error
);
