namespace SysaDex.Gui.Nucleo;

/// <summary>Estado del canal de actualizaciones del programa (SysaDex-Servicio).</summary>
public sealed record ActualizacionProgramaActualizada(
    bool Conectado,
    string Version,
    bool Automatica,
    string Estado,
    string VersionDisponible,
    string Notas,
    string Motivo,
    string Ultima,
    string UltimaVersion,
    string UltimaMotivo,
    string Error,
    long Descargados = 0,
    long Total = 0,
    long MsDescarga = 0,
    long Comprobada = 0);

/// <summary>Solicitudes GUI al SysaDex-Servicio sobre actualizaciones del programa.</summary>
public sealed record SolicitarEstadoActualizacion;

/// <summary>
/// Has no fields, so record equality makes every instance equal; only the type carries the request.
/// </summary>
public sealed record SolicitarBuscarActualizacion;

/// <summary>
/// Also field-less, so only its type carries the request.
/// </summary>
public sealed record SolicitarActualizarAhora;

public sealed record SolicitarActualizacionAutomatica(bool Activar);
