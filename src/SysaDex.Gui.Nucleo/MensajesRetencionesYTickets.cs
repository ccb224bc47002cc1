using System.Collections.Generic;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// TipoAmenaza and Familia default to null, so a retention can be built without a classification.
/// </summary>
public sealed record DeteccionRetenida(long Id, string Ruta, string HashSha256, DateTime VenceEn, string? TipoAmenaza = null, string? Familia = null);

public sealed record SolicitarListaRetenciones();

public sealed record RetencionesActualizadas(IReadOnlyList<DeteccionRetenida> Items, string? Error);

/// <summary>
/// Corrige falsos positivos desde el historial local y envía la solicitud por cola de acciones.
/// </summary>
public sealed record SolicitarOmitirDeteccion(long Id, string HashSha256);

/// <summary>
/// Confirma una deteccion y mueve el archivo a cuarentena por cola de acciones.
/// </summary>
public sealed record SolicitarConfirmarDeteccion(long Id);

/// <summary>
/// A batch omit carries whole items, since each omit needs the hash, as SolicitarOmitirDeteccion
/// does. A batch confirm needs only ids, as SolicitarConfirmarDeteccion does.
/// </summary>
public sealed record SolicitarOmitirLote(IReadOnlyList<DeteccionRetenida> Items);

public sealed record SolicitarConfirmarLote(IReadOnlyList<long> Ids);

/// <summary>
/// Each result names one retention Id, so results are reported per item.
/// </summary>
public sealed record AccionRetencionCompletada(long Id, bool Exito, string Mensaje);

public sealed record TicketSoporte(string Id, string Caso, string Tema, string Mensaje, string Estado, string CreadoEn);
public sealed record SolicitarTickets;
public sealed record TicketsActualizados(IReadOnlyList<TicketSoporte> Items, string Error);
public sealed record SolicitarCrearTicket(string Tema, string Mensaje);
public sealed record TicketCreado(bool Exito, string Mensaje);
