namespace SysaDex.Gui.Ipc;

using SysaDex.Gui.Nucleo;

/// <summary>Estado del agente SysaDex (servicio) visto desde la GUI por el canal IPC.</summary>
public sealed record EstadoAgenteIpc(
    bool CarpetasSeguras,
    bool Configurado,
    bool MonitorActivo,
    bool SesionActiva,
    bool ProteccionDesactivada,
    string Hwid,
    string Rol = "",
    bool BackendListo = false,
    string Inscripcion = "",
    DateTime? UltimoEscaneo = null,
    AvanceEscaneo? Escaneo = null,
    bool? PrimerAnalisisHecho = null,
    string? Amsi = null,
    int RansomwareSuspendidos = 0);

/// <summary>Resultado de consultar el estado al agente: conectado o no, y el estado si sí.</summary>
public sealed record ResultadoEstadoAgente(bool Conectado, EstadoAgenteIpc? Estado, string? Error);

/// <summary>Una retención acotada de cuarentena, como la gestiona el servicio.</summary>
public sealed record RetencionIpc(
    long Id,
    string Ruta,
    string Hash,
    DateTime VenceEn,
    long FamiliaId = 0,
    string? TipoAmenaza = null,
    string? Familia = null);

/// <summary>Lista de retenciones activas obtenida al agente.</summary>
public sealed record ResultadoRetenciones(
    bool Conectado,
    IReadOnlyList<RetencionIpc>? Items,
    string? Error);

/// <summary>Resultado de pedir al agente confirmar en caliente la desactivación de la protección.</summary>
public sealed record ResultadoConfirmar(bool Confirmado, string? Error);
