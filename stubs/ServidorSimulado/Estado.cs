// Stand-in del backend de SysaDex (no es el servidor real): el estado en memoria que cambian las llamadas.
namespace SysaDex.Simulado;

/// <summary>Un correo que el stand-in "envió": solo se escribe en su consola y se guarda aquí.</summary>
public sealed record CorreoEnviado(string Para, string Asunto, string Codigo, DateTime EnviadoEn);

/// <summary>Un código de un solo uso enviado por correo (verificación, inicio de sesión, recuperación, reauth).</summary>
internal sealed class CodigoEnviado
{
    public required string Valor { get; init; }
    public required DateTime Vence { get; init; }
    public required DateTime EnviadoEn { get; init; }
    public string Accion { get; init; } = "";
    public int Intentos { get; set; }

    /// <summary>En la recuperación: el segundo factor ya comprobado con este código, que vale al restablecer.</summary>
    public string FactorComprobado { get; set; } = "";
}

/// <summary>Una cuenta de usuario, con su seguridad, su configuración y su suscripción.</summary>
internal sealed class Cuenta
{
    public required string Id { get; init; }
    public required string Usuario { get; init; }
    public required string Correo { get; init; }
    public required string Sal { get; init; }

    /// <summary>Huellas de las contraseñas usadas; la última es la vigente.</summary>
    public List<string> Claves { get; } = new();
    public bool Verificada { get; set; }
    public CodigoEnviado? Verificacion { get; set; }
    public CodigoEnviado? CodigoLogin { get; set; }
    public CodigoEnviado? Recuperacion { get; set; }
    public CodigoEnviado? CodigoReauth { get; set; }

    /// <summary>En la reautenticación que pide app y correo: "accion:totp" ya aceptado, que vale al volver con el correo.</summary>
    public string TotpAceptado { get; set; } = "";
    public string? SecretoTotp { get; set; }
    public string? SecretoPendiente { get; set; }
    public List<string> CodigosRespaldo { get; set; } = new();
    public string TerminosVersion { get; set; } = "";

    public string ModoOperacion { get; set; } = "Bloqueo Automatico";
    public string NivelHeuristico { get; set; } = "Medio";
    public List<Exclusion> Exclusiones { get; } = new();
    public List<AvisoCuenta> Avisos { get; } = new();
    public List<Ticket> Tickets { get; } = new();
    public List<CodigoVinculacion> CodigosVinculacion { get; } = new();

    public string Situacion { get; set; } = "sin_plan";
    public string Plan { get; set; } = "";
    public string Periodo { get; set; } = "";
    public DateTime? ExpiraEn { get; set; }
    public bool Renovacion { get; set; }
    public bool PruebaUsada { get; set; }
    public string PlanProgramado { get; set; } = "";
    public Cobro? CobroPendiente { get; set; }
}

/// <summary>Una sesión abierta: su access token (JWT) y su refresh token, que rota al renovar.</summary>
internal sealed class Sesion
{
    public required Cuenta Cuenta { get; init; }
    public required string Access { get; set; }
    public required string Refresh { get; set; }
    public DateTime AccessVence { get; set; }
    public DateTime RefreshVence { get; set; }
}

/// <summary>Un equipo vinculado a una cuenta.</summary>
internal sealed class Equipo
{
    public required string Hwid { get; init; }
    public required Cuenta Cuenta { get; init; }
    public required string NombrePc { get; set; }
    public string Rol { get; init; } = "Estacion";
    public string Estado { get; set; } = "Activo";
    public string? SoVersion { get; init; }
    public string? IpPublica { get; init; }
    public DatosAgente Agente { get; init; } = new();
    public DateTime? UltimoEscaneo { get; set; }
    public DateTime VinculadoEn { get; init; }
    public DateTime UltimaConexion { get; set; }
    public DateTime? ProteccionDesactivadaHasta { get; set; }
    public HashSet<string> Omisiones { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Una detección que el agente de un equipo mandó a cuarentena. Accion: Cuarentena, Restaurado o Eliminado.</summary>
internal sealed class Incidente
{
    public required string Id { get; init; }
    public required Cuenta Cuenta { get; init; }
    public required string EquipoHwid { get; init; }
    public required string Ruta { get; init; }
    public required string Hash { get; init; }
    public required string Gravedad { get; init; }
    public required string Referencia { get; init; }
    public string Metodo { get; init; } = "Firma";
    public string Accion { get; set; } = "Cuarentena";
    public DateTime Fecha { get; init; }
    public string? TipoAmenaza { get; init; }
    public string? Familia { get; init; }
    public DetalleDeteccion Detalle { get; init; } = new();
}

/// <summary>Lo que el agente de un equipo cuenta de sí mismo al pedir unirse, además del SO y la IP de origen.</summary>
public sealed record DatosAgente(string? VersionAgente = null, string? IpPrivada = null, string? Mac = null,
    int? VersionFirmas = null, int? VersionReglas = null);

/// <summary>Lo que el agente cuenta de un archivo detectado, además de su ruta, su huella y la amenaza.</summary>
public sealed record DetalleDeteccion(string? ProcesoPadre = null, string? UsuarioWindows = null, string? IpOrigen = null,
    string? DominioOrigen = null, string? UrlDescarga = null, DateTime? FechaDescarga = null, DateTime? FechaEjecucion = null,
    long? TamanoBytes = null, double? Entropia = null);

/// <summary>Un intento de conexión de red que el agente de un equipo frenó o avisó.</summary>
internal sealed record AlertaRed(string Id, Cuenta Cuenta, string EquipoHwid, string Proceso, string IpDestino,
    int? Puerto, string Accion, DateTime Fecha);

/// <summary>Un equipo que pidió unirse con un código de vinculación. Estado: Pendiente, Aprobada o Rechazada.</summary>
internal sealed class SolicitudVinculacion
{
    public required string Id { get; init; }
    public required Cuenta Cuenta { get; init; }
    public required string Hwid { get; init; }
    public required string NombrePc { get; init; }
    public string? SoVersion { get; init; }
    public string? IpOrigen { get; init; }
    public string Rol { get; init; } = "Estacion";
    public DatosAgente Agente { get; init; } = new();
    public string Estado { get; set; } = "Pendiente";
    public DateTime CreadaEn { get; init; }
}

/// <summary>Lo que una Estación pide sobre un archivo de su cuarentena: Restauracion o Eliminacion.</summary>
internal sealed class Revision
{
    public required string Id { get; init; }
    public required Incidente Incidente { get; init; }
    public required string Tipo { get; init; }
    public string Estado { get; set; } = "Pendiente";
    public DateTime PedidaEn { get; init; }
}

internal sealed record Exclusion(string Id, string? EquipoHwid, string Tipo, string Valor, string Origen,
    string CreadoPor, DateTime CreadoEn);

internal sealed record AvisoCuenta(string Id, string Tipo, DateTime Fecha);

internal sealed record AvisoGeneral(string Id, string Tipo, string Titulo, string Texto, string? Accion);

internal sealed record Ticket(string Id, string Caso, string Tema, string Mensaje, string Estado, DateTime CreadoEn);

internal sealed record CodigoVinculacion(string Codigo, DateTime ExpiraEn);

/// <summary>Un permiso de reautenticación: vale para una acción de una cuenta, una vez, unos minutos.</summary>
internal sealed record TokenReauth(Cuenta Cuenta, string Accion, DateTime Vence);

/// <summary>Un cobro pedido y aún no confirmado: el alta de un plan (checkout) o la subida a otro.</summary>
internal sealed record Cobro(string Id, string Plan, string Periodo, bool Alta);

/// <summary>Un plan del catálogo.</summary>
internal sealed record Plan(string Id, string Nombre, bool DePago, int LimiteEquipos, decimal Mensual, decimal Anual,
    string Resumen);
