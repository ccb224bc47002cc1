namespace SysaDex.Gui.Nucleo;

/// <summary>Solicitud GUI: SysaDex-Servicio debe aplicar una resolución administrativa.</summary>
public sealed record SolicitarAprobarRevision(string Id, string Tipo, string NombrePc, string Ruta);

/// <summary>Solicitud GUI: SysaDex-Servicio debe rechazar una resolución administrativa.</summary>
public sealed record SolicitarRechazarRevision(string Id, string Tipo, string NombrePc);

/// <summary>Resultado reportado por SysaDex-Servicio tras aplicar una resolución.</summary>
public sealed record AccionRevisionCompletada(string Id, string Accion, bool Exito, string Mensaje);
