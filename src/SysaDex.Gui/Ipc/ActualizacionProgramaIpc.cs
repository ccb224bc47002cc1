namespace SysaDex.Gui.Ipc;

/// <summary>
/// Datos de actualización enviados por el servicio en una respuesta IPC.
/// No incluye la cabecera "canal".
/// </summary>
public sealed record ActualizacionProgramaIpc(
    string Version,
    bool Automatica,
    string Estado,
    string VersionDisponible,
    string Notas,
    string Motivo,
    string Ultima,
    string UltimaVersion,
    string UltimaMotivo,
    long Descargados = 0,
    long Total = 0,
    long MsDescarga = 0,
    long Comprobada = 0);

/// <summary>
/// Resultado tipado de una orden del canal actualizacion-programa.
/// </summary>
public sealed record ResultadoActualizacionPrograma(
    bool Conectado,
    ActualizacionProgramaIpc? Datos,
    string? Error);

/// <summary>
/// On success Error is null. On failure it holds a message already meant for the user, not the
/// agent's raw code.
/// </summary>
public sealed record ResultadoOrdenActualizacion(
    bool Exito,
    string? Error);
