namespace SysaDex.Gui.Nucleo;

/// <summary>Una solicitud de vinculación pendiente de aprobación.</summary>
public sealed record SolicitudVinculacion(
    string Id,
    string Hwid,
    string NombrePc,
    string SoVersion,
    string IpOrigen,
    string Estado,
    DateTime CreadaEn);

/// <summary>Pide al servidor la lista de solicitudes pendientes.</summary>
public sealed record SolicitarListaSolicitudes;

/// <summary>Lista de solicitudes pendientes.</summary>
public sealed record SolicitudesActualizadas(IReadOnlyList<SolicitudVinculacion> Items, string? Error);

/// <summary>Pide al servidor un código de vinculación nuevo.</summary>
public sealed record SolicitarCodigoVinculacion;

/// <summary>Confirma un código generado (o un error al generarlo).</summary>
public sealed record CodigoVinculacionGenerado(string? Codigo, DateTime? ExpiraEn, string? Error);

/// <summary>Pide aprobar una solicitud.</summary>
public sealed record SolicitarAprobarSolicitud(string Id, string NombrePc);

/// <summary>Pide rechazar una solicitud.</summary>
public sealed record SolicitarRechazarSolicitud(string Id, string NombrePc);

/// <summary>Confirma si una acción sobre una solicitud tuvo éxito.</summary>
public sealed record AccionSolicitudCompletada(string Id, string Accion, bool Exito, string Mensaje);
