using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui.Ipc;

/// <summary>
/// This is the client of the agent's named pipe. Each command opens its own connection, checks that
/// the server is the service, writes once and reads until the agent closes. Every reply is treated
/// as untrusted input and is filtered or capped before it reaches the interface. The listed
/// exception types become result objects carrying a user message.
/// </summary>
public sealed class AgenteIpcClient
{
    private readonly string _nombrePipe;
    private readonly TimeSpan _timeoutConexion;
    private readonly Func<SafePipeHandle, bool> _verificarServidor;
    /// <summary>
    /// The empty string is included so that a missing state stays empty. Any other unknown value is
    /// turned into "error".
    /// </summary>
    private static readonly HashSet<string> EstadosConocidos = new()
    {
        "", "al_dia", "en_espera", "disponible", "esperando", "descargando", "aplicando",
        "requiere_reinstalar", "sin_llaves", "error",
    };

    /// <summary>
    /// Anything not in this set is replaced with an empty string.
    /// </summary>
    private static readonly HashSet<string> ResultadosConocidos = new()
    {
        "", "ok", "revertida", "fallo", "error",
    };

    internal const int LargoMaximoTextoActualizacion = 600;
    internal const long TamanoMaximoPaquete = 64L * 1024 * 1024;

    /// <summary>
    /// Control characters other than \n are dropped and do not count towards max. Past max an
    /// ellipsis is appended. For example, with max 3, "ab\tcde" becomes "abc…", while "abc" comes
    /// back unchanged with no ellipsis. Null or empty gives "".
    /// </summary>
    internal static string RecortarTexto(string? s, int max = LargoMaximoTextoActualizacion)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // The capacity is max + 1 to leave room for the ellipsis.
        var sb = new StringBuilder(Math.Min(s.Length, max + 1));
        int n = 0;
        foreach (var c in s)
        {
            if (n >= max) { sb.Append('…'); break; }
            if (char.IsControl(c) && c != '\n') continue;
            sb.Append(c);
            n++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Empty counts as valid and means "no version". Otherwise the value must be exactly three
    /// dot-separated groups of 1 to 6 ASCII digits. "1.2.3" passes; "1.2", "1..3" and "1.2.3-beta"
    /// do not.
    /// </summary>
    internal static bool VersionValida(string? v)
    {
        if (string.IsNullOrEmpty(v)) return true;
        // A cheap length cap before splitting. A well-formed value is at most 20 characters.
        if (v.Length > 24) return false;
        var piezas = v.Split('.');
        if (piezas.Length != 3) return false;
        foreach (var p in piezas)
        {
            if (p.Length == 0 || p.Length > 6) return false;
            foreach (var c in p)
                if (c < '0' || c > '9') return false;
        }
        return true;
    }

    internal static (long Descargados, long Total, long Ms) ProgresoValido(long? descargados, long? total, long? ms)
    {
        long t = total ?? 0, d = descargados ?? 0, m = ms ?? 0;
        // Any inconsistency zeroes all three values rather than only the bad one. For example, 10
        // downloaded of 5 gives (0, 0, 0). The ms cap of 86,400,000 is 24 h, and the total cap is
        // the 64 MiB of TamanoMaximoPaquete.
        if (t < 0 || t > TamanoMaximoPaquete || d < 0 || d > t || m < 0 || m > 86_400_000) return (0, 0, 0);
        return (d, t, m);
    }

    internal static long ComprobadaValida(long? unix, DateTimeOffset ahora)
    {
        var u = unix ?? 0;
        // Null, anything below the fixed lower bound, or anything more than 86,400 s (one day)
        // ahead of ahora all give 0.
        return u < 1_577_836_800 || u > ahora.ToUnixTimeSeconds() + 86_400 ? 0 : u;
    }

    /// <summary>
    /// These fields are nullable so that a missing field can be told apart from false or 0.
    /// </summary>
    private sealed class RespuestaActualizacion
    {
        [JsonPropertyName("version")] public string? Version { get; init; }
        [JsonPropertyName("actualizacion_auto")] public bool? Auto { get; init; }
        [JsonPropertyName("actualizacion_estado")] public string? Estado { get; init; }
        [JsonPropertyName("actualizacion_disponible")] public string? Disponible { get; init; }
        [JsonPropertyName("actualizacion_motivo")] public string? Motivo { get; init; }
        [JsonPropertyName("actualizacion_notas")] public string? Notas { get; init; }
        [JsonPropertyName("ultima_actualizacion")] public string? Ultima { get; init; }
        [JsonPropertyName("ultima_actualizacion_version")] public string? UltimaVersion { get; init; }
        [JsonPropertyName("ultima_actualizacion_motivo")] public string? UltimaMotivo { get; init; }
        [JsonPropertyName("actualizacion_descargados")] public long? Descargados { get; init; }
        [JsonPropertyName("actualizacion_total")] public long? Total { get; init; }
        [JsonPropertyName("actualizacion_ms")] public long? Ms { get; init; }
        [JsonPropertyName("actualizacion_comprobada")] public long? Comprobada { get; init; }
    }

    private sealed class RespuestaError
    {
        [JsonPropertyName("error")] public string? Error { get; init; }
    }

    private sealed class RespuestaRetenciones
    {
        [JsonPropertyName("sigue")] public long Sigue { get; init; }
        [JsonPropertyName("items")] public List<RespuestaRetencion> Items { get; init; } = new();
    }

    private sealed class RespuestaRetencion
    {
        [JsonPropertyName("id")] public long Id { get; init; }
        [JsonPropertyName("familia_id")] public long FamiliaId { get; init; }
        [JsonPropertyName("ruta")] public string Ruta { get; init; } = "";
        [JsonPropertyName("hash")] public string Hash { get; init; } = "";
        [JsonPropertyName("vence_en")] public string VenceEn { get; init; } = "";
    }

    /// <summary>
    /// This sends the same ESTADO command as ConsultarEstadoAsync and reads only the update-related
    /// fields of the reply.
    /// </summary>
    public async Task<ResultadoActualizacionPrograma> ConsultarActualizacionAsync(CancellationToken ct = default)
    {
        try
        {
            var respuesta = await EnviarComandoAsync("ESTADO", ct).ConfigureAwait(false);

            // La respuesta de error sólo tiene la propiedad «error», así que un objeto con «ok» (o sea
            // una respuesta del listado) deserializa acá como un objeto sin «error».
            var error = JsonSerializer.Deserialize<RespuestaError>(respuesta);
            if (error?.Error is not null)
                return new ResultadoActualizacionPrograma(false, null, MensajeDeError(error.Error));

            var r = JsonSerializer.Deserialize<RespuestaActualizacion>(respuesta);
            if (r is null)
                return new ResultadoActualizacionPrograma(false, null, "El agente respondió algo inesperado.");

            // El agente es otra aplicación: lo que diga por el canal se trata como dato no confiable.
            // Valores que no existen se descartan antes de llegar a la interfaz; los textos largos que traen
            // saltos de línea (notas de la versión, motivo de un fallo) se limitan en tamaño y se limpian de
            // caracteres de control, porque luego se muestran en una tarjeta.
            string estado = r.Estado ?? "";
            if (!EstadosConocidos.Contains(estado)) estado = "error";
            string ultimo = r.Ultima ?? "";
            if (!ResultadosConocidos.Contains(ultimo)) ultimo = "";
            // An invalid version is blanked instead of failing the whole query.
            string version = VersionValida(r.Version) ? r.Version ?? "" : "";
            string disponible = VersionValida(r.Disponible) ? r.Disponible ?? "" : "";
            string ultimaVersion = VersionValida(r.UltimaVersion) ? r.UltimaVersion ?? "" : "";

            // Downloaded, total and ms are validated together because they depend on each other.
            var (desc, tot, miliseg) = ProgresoValido(r.Descargados, r.Total, r.Ms);
            // A missing actualizacion_auto is read as automatic updates switched on.
            var actual = new ActualizacionProgramaIpc(
                Version: version,
                Automatica: r.Auto ?? true,
                Estado: estado,
                VersionDisponible: disponible,
                Notas: RecortarTexto(r.Notas),
                Motivo: RecortarTexto(r.Motivo),
                Ultima: ultimo,
                UltimaVersion: ultimaVersion,
                UltimaMotivo: RecortarTexto(r.UltimaMotivo),
                Descargados: desc,
                Total: tot,
                MsDescarga: miliseg,
                Comprobada: ComprobadaValida(r.Comprobada, DateTimeOffset.UtcNow));
            return new ResultadoActualizacionPrograma(true, actual, null);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo consultar la actualización: " + ex.Message);
            return new ResultadoActualizacionPrograma(false, null, "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    /// <summary>Traduce un código de error de una orden de actualización a un mensaje que el usuario entienda.</summary>
    private static string MensajeDeErrorActualizacion(string codigo) => codigo switch
    {
        // Ya no queda una actualización para «Actualizar ahora»: hace falta otra búsqueda.
        "SIN_ACTUALIZACION" => "No hay ninguna actualización lista para instalar. Pulsa «Buscar actualizaciones».",
        "NO_SE_PUDO_GUARDAR" => "No se pudo guardar el ajuste en este equipo.",
        _ => MensajeDeError(codigo),
    };

    /// <summary>
    /// An unknown order throws ArgumentOutOfRangeException before any connection is made. The throw
    /// is outside the try, so it reaches the caller.
    /// </summary>
    public async Task<ResultadoOrdenActualizacion> EnviarOrdenActualizacionAsync(OrdenActualizacion orden, CancellationToken ct = default)
    {
        string comando = orden switch
        {
            OrdenActualizacion.Buscar => "BUSCAR_ACTUALIZACION",
            OrdenActualizacion.ActualizarAhora => "ACTUALIZAR_AHORA",
            OrdenActualizacion.AutomaticaSi => "ACTUALIZACION_AUTO:on",
            OrdenActualizacion.AutomaticaNo => "ACTUALIZACION_AUTO:off",
            _ => throw new ArgumentOutOfRangeException(nameof(orden)),
        };
        try
        {
            var respuesta = await EnviarComandoAsync(comando, ct).ConfigureAwait(false);
            var error = JsonSerializer.Deserialize<RespuestaError>(respuesta);
            return error?.Error is not null
                ? new ResultadoOrdenActualizacion(false, MensajeDeErrorActualizacion(error.Error))
                : new ResultadoOrdenActualizacion(true, null);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo enviar la orden de actualización: " + ex.Message);
            return new ResultadoOrdenActualizacion(false, "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    /// <param name="nombrePipe">Nombre del endpoint de pipe en Windows (<c>\\.\pipe\{nombre}</c>).</param>
    /// <param name="verificarServidor">Verificación del extremo del pipe, inyectable para pruebas: recibe el
    /// handle YA conectado y devuelve si es el <c>SysaDexService</c> genuino. Por defecto compara su imagen
    /// con la ruta registrada; sólo debe sustituirse en las pruebas del canal, que no corren como servicio.</param>
    public AgenteIpcClient(
        string nombrePipe = "SysaDexAgente",
        TimeSpan? timeoutConexion = null,
        Func<SafePipeHandle, bool>? verificarServidor = null)
    {
        // This timeout applies only to connecting. Writing and reading are bounded by
        // PlazoRespuesta.
        _nombrePipe = nombrePipe;
        _timeoutConexion = timeoutConexion ?? TimeSpan.FromSeconds(10);
        // The default check also requires exigirSistema: true, on top of comparing the executable
        // and the service name.
        _verificarServidor = verificarServidor ?? (h => VerificadorServidorPipe.EsElServicio(
            h, VerificadorServidorPipe.ExeEsperadoPorDefecto(), "SysaDexService", exigirSistema: true));
    }

    /// <summary>Le pregunta al agente si las carpetas son seguras. El agente es quien compara contra el NTFS real.</summary>
    public async Task<ResultadoEstadoAgente> ConsultarEstadoAsync(CancellationToken ct = default)
    {
        try
        {
            var respuesta = await EnviarComandoAsync("ESTADO", ct).ConfigureAwait(false);

            // La respuesta de error sólo tiene la propiedad «error», así que un objeto con «ok» (o sea
            // una respuesta del listado) deserializa acá como un objeto sin «error».
            var error = JsonSerializer.Deserialize<RespuestaError>(respuesta);
            if (error?.Error is not null)
                return new ResultadoEstadoAgente(false, null, MensajeDeError(error.Error));

            var estado = JsonSerializer.Deserialize<RespuestaEstado>(respuesta);
            if (estado is null)
                return new ResultadoEstadoAgente(false, null, "El agente respondió algo inesperado.");

            // AMSI and the scan progress go through their own filters here, so unknown values
            // arrive as null.
            return new ResultadoEstadoAgente(true, new EstadoAgenteIpc(
                estado.CarpetasSeguras,
                estado.Configurado,
                estado.MonitorActivo,
                estado.SesionActiva,
                estado.ProteccionDesactivada,
                estado.Hwid,
                estado.Rol,
                estado.BackendListo,
                estado.Inscripcion,
                FechaUtcODefecto(estado.UltimoEscaneo),
                AvanceDelAgente(estado.Escaneo),
                estado.PrimerAnalisisHecho,
                EstadoAmsiConocido(estado.Amsi),
                // El agente es otra aplicación: su cuenta de suspensiones activas no se toma tal cual, se acota a un
                // número razonable aunque respondiera un valor absurdo.
                Math.Clamp(estado.RansomwareSuspendidos, 0, 1000)), null);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo consultar el agente local: " + ex.Message);
            return new ResultadoEstadoAgente(false, null, "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    /// <summary>
    /// With System.Text.Json defaults, a missing field leaves the bool as false, the int as 0 and
    /// the strings as "".
    /// </summary>
    private sealed class RespuestaEstado
    {
        // Un campo que falta se lee como false.
        [JsonPropertyName("carpetas_seguras")] public bool CarpetasSeguras { get; init; }
        [JsonPropertyName("configurado")] public bool Configurado { get; init; }
        [JsonPropertyName("monitor_activo")] public bool MonitorActivo { get; init; }
        [JsonPropertyName("sesion_activa")] public bool SesionActiva { get; init; }
        [JsonPropertyName("proteccion_desactivada")] public bool ProteccionDesactivada { get; init; }
        [JsonPropertyName("hwid")] public string Hwid { get; init; } = "";
        [JsonPropertyName("rol")] public string Rol { get; init; } = "";
        [JsonPropertyName("backend_listo")] public bool BackendListo { get; init; }
        [JsonPropertyName("inscripcion")] public string Inscripcion { get; init; } = "";
        [JsonPropertyName("ultimo_escaneo")] public string? UltimoEscaneo { get; init; }
        [JsonPropertyName("escaneo")] public RespuestaAvance? Escaneo { get; init; }
        // El agente es un proceso ajeno: no hay garantía de que respete su propio opcional.
        [JsonPropertyName("primer_analisis_hecho")] public bool? PrimerAnalisisHecho { get; init; }
        [JsonPropertyName("amsi")] public string? Amsi { get; init; }
        [JsonPropertyName("ransomware_suspendidos")] public int RansomwareSuspendidos { get; init; }
    }

    private sealed class RespuestaAvance
    {
        [JsonPropertyName("fase")] public string? Fase { get; init; }
        [JsonPropertyName("revisados")] public long Revisados { get; init; }
        [JsonPropertyName("total")] public long Total { get; init; }
        [JsonPropertyName("detecciones")] public long Detecciones { get; init; }
        /// <summary>Opcional: faltar significa que el total es seguro, no que no se sepa.</summary>
        [JsonPropertyName("total_conocido")] public bool? TotalConocido { get; init; }
        [JsonPropertyName("avisos")] public long Avisos { get; init; }
        [JsonPropertyName("frenadas")] public long Frenadas { get; init; }
    }

    /// <summary>Hasta cuántos trozos del listado de retenciones se le piden al agente, aunque diga que sigue habiendo más.</summary>
    private const int MaxTrozosRetenciones = 400;

    /// <summary>Tope del tamaño de una respuesta del agente.</summary>
    internal const int TamanoMaximoRespuesta = 256 * 1024;

    /// <summary>Le pregunta al agente qué tiene puesto bajo llave. El agente es quien custodia la cuarentena.</summary>
    public async Task<ResultadoRetenciones> ListarRetencionesAsync(CancellationToken ct = default)
    {
        try
        {
            var todas = new List<RetencionIpc>();
            long cursor = 0;
            // At most 400 requests are made. The first one carries no cursor, and later ones send
            // the last Sigue value.
            for (int trozo = 0; trozo < MaxTrozosRetenciones; trozo++)
            {
                string comando = cursor == 0 ? "RETENCIONES" : "RETENCIONES:" + cursor.ToString(CultureInfo.InvariantCulture);
                var respuesta = await EnviarComandoAsync(comando, ct).ConfigureAwait(false);

                // La respuesta de error sólo tiene la propiedad «error», así que un objeto con «ok» (o sea
                // una respuesta del listado) deserializa acá como un objeto sin «error».
                var error = JsonSerializer.Deserialize<RespuestaError>(respuesta);
                if (error?.Error is not null)
                    return new ResultadoRetenciones(false, Array.Empty<RetencionIpc>(), MensajeDeError(error.Error));

                var r = JsonSerializer.Deserialize<RespuestaRetenciones>(respuesta);
                // VenceEn is parsed with the current culture and read as UTC. An unparseable value
                // falls back to the current time.
                todas.AddRange((r?.Items ?? new()).Select(f =>
                    new RetencionIpc(
                        f.Id, f.Ruta, f.Hash,
                        DateTime.TryParse(f.VenceEn, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var v)
                            ? v : DateTime.UtcNow,
                        f.FamiliaId, null, null)));

                // Se corta en cuanto no queda más, o si el cursor no avanza (que no se repita para siempre).
                if (r is null || r.Sigue <= cursor) break;
                // Stopping on Sigue <= cursor covers both 0 (meaning no more pages) and a cursor
                // that repeats or goes backwards.
                cursor = r.Sigue;
            }

            // The family catalogue is only requested when some item has a family id above 0.
            var familias = todas.Any(i => i.FamiliaId > 0)
                ? (await FamiliasAsync(ct).ConfigureAwait(false))
                : new Dictionary<long, (string Tipo, string Nombre)>();

            return new ResultadoRetenciones(true,
                todas.OrderBy(i => i.VenceEn)
                     .Select(i => familias.TryGetValue(i.FamiliaId, out var f)
                         ? i with { TipoAmenaza = f.Tipo, Familia = f.Nombre }
                         : i)
                     .ToList(),
                null);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo consultar las retenciones: " + ex.Message);
            return new ResultadoRetenciones(false, Array.Empty<RetencionIpc>(), "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    /// <summary>Tope del catálogo: un número absurdo no se toma por bueno.</summary>
    private const int MaxGruposRansomware = 50;

    public async Task<ResultadoConfirmar> ConfirmarAsync(long id, CancellationToken ct = default)
    {
        try
        {
            var respuesta = await EnviarComandoAsync($"CONFIRMAR:{id}", ct).ConfigureAwait(false);
            var e = JsonSerializer.Deserialize<RespuestaError>(respuesta);
            return e?.Error is null ? new(true, null) : new(false, MensajeDeError(e.Error));
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo confirmar la retención: " + ex.Message);
            return new(false, "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    /// <summary>Pide sincronizar al instante. Sólo dice si el agente aceptó el pedido.</summary>
    public async Task<bool> SincronizarAsync(CancellationToken ct = default)
    {
        try
        {
            var respuesta = await EnviarComandoAsync("SINCRONIZAR", ct).ConfigureAwait(false);
            var e = JsonSerializer.Deserialize<RespuestaError>(respuesta);
            // Acceptance is recognised only by the literal text "sincronizando":true, compared
            // ordinally. Any other spelling counts as not accepted.
            return e?.Error is null && respuesta.Contains("\"sincronizando\":true", StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo pedir la sincronización: " + ex.Message);
            return false;
        }
    }

    /// <summary>Pide al agente que analice una carpeta. Es en segundo plano: la respuesta sólo dice que aceptó.</summary>
    public async Task<ResultadoEscaneo> IniciarEscaneoAsync(string ruta, CancellationToken ct = default)
    {
        // La ruta la pica el usuario: hay que probarla acá, en la interfaz, antes de mandarle al agente qué
        // carpeta quiere analizar.
        if (!RutaDeEscaneoValida(ruta))
            return new ResultadoEscaneo(false, "Esa carpeta no es válida.");

        try
        {
            // The path is appended as it is, after RutaDeEscaneoValida has rejected control
            // characters, relative paths and anything over 1024 characters.
            var respuesta = await EnviarComandoAsync("ESCANEAR:" + ruta, ct).ConfigureAwait(false);
            var error = JsonSerializer.Deserialize<RespuestaError>(respuesta);
            return error?.Error is null
                ? new ResultadoEscaneo(true, null)
                : new ResultadoEscaneo(false, MensajeDeErrorEscaneo(error.Error));
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo pedir el escaneo: " + ex.Message);
            return new ResultadoEscaneo(false, "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    /// <summary>Pide al agente una barrida de los puntos de entrada conocidos. Cuál es va en el pedido, no se la
    /// adivina por teclear <c>rapido</c> o <c>completo</c>.</summary>
    public async Task<ResultadoEscaneo> IniciarEscaneoDeRaicesAsync(TipoEscaneoRaices tipo, CancellationToken ct = default)
    {
        try
        {
            var respuesta = await EnviarComandoAsync(tipo == TipoEscaneoRaices.Completo ? "ESCANEAR_COMPLETO" : "ESCANEAR_RAPIDO", ct).ConfigureAwait(false);
            var error = JsonSerializer.Deserialize<RespuestaError>(respuesta);
            return error?.Error is null
                ? new ResultadoEscaneo(true, null)
                : new ResultadoEscaneo(false, MensajeDeErrorEscaneo(error.Error));
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo pedir el escaneo " + (tipo == TipoEscaneoRaices.Completo ? "completo" : "rápido") + ": " + ex.Message);
            return new ResultadoEscaneo(false, "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    /// <summary>Pide al agente que suspenda el escaneo en curso. No es urgente: responde enseguida, y al rato deja de haber escaneo.</summary>
    public async Task<ResultadoEscaneo> CancelarEscaneoAsync(CancellationToken ct = default)
    {
        try
        {
            var respuesta = await EnviarComandoAsync("CANCELAR_ESCANEO", ct).ConfigureAwait(false);
            var error = JsonSerializer.Deserialize<RespuestaError>(respuesta);
            return error?.Error is null
                ? new ResultadoEscaneo(true, null)
                : new ResultadoEscaneo(false, MensajeDeErrorEscaneo(error.Error));
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo cancelar el escaneo: " + ex.Message);
            return new ResultadoEscaneo(false, "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    private static string MensajeDeErrorEscaneo(string codigo) => codigo switch
    {
        // El agente es otro programa: que explique por qué rechazó la carpeta sin que el usuario tenga que adivinar cuál.
        "SIN_ESCANEO" => "No hay ningún escaneo en curso.",
        "ESCANEO_EN_CURSO" => "Ya hay un escaneo en curso. Espera a que termine.",
        "RUTA_INVALIDA" => "Esa carpeta no existe o no se puede leer.",
        _ => MensajeDeError(codigo),
    };

    public async Task<ResultadoUnirse> UnirseAsync(string codigoEscrito, CancellationToken ct = default)
    {
        // Only the normalised code is sent. A code that fails validation never reaches the pipe.
        if (!ValidacionEstacion.TryNormalizarCodigo(codigoEscrito, out var codigo))
            return new ResultadoUnirse(false, "CODIGO_INVALIDO", MensajeUnirse("CODIGO_INVALIDO"));

        try
        {
            var respuesta = await EnviarComandoAsync($"UNIRSE:{codigo}", ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(respuesta);
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
                return new ResultadoUnirse(false, "RESPUESTA_INVALIDA", "El agente respondió algo inesperado.");

            if (raiz.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
            {
                // The agent's code is filtered before it picks a message, so free text from the
                // agent is never shown.
                var cod = SoloCodigo(error.GetString());
                return new ResultadoUnirse(false, cod, MensajeUnirse(cod));
            }
            // Only a JSON true counts as started. Any other reply without an error is reported as
            // unexpected.
            if (raiz.TryGetProperty("iniciado", out var iniciado) && iniciado.ValueKind == JsonValueKind.True)
                return new ResultadoUnirse(true, null, "Solicitud enviada. Esperando la aprobación del administrador.");

            return new ResultadoUnirse(false, "RESPUESTA_INVALIDA", "El agente respondió algo inesperado.");
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo pedir la unión: " + ex.GetType().Name);
            return new ResultadoUnirse(false, "SIN_AGENTE", "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    public async Task<ResultadoUnion> ConsultarUnionAsync(CancellationToken ct = default)
    {
        try
        {
            var respuesta = await EnviarComandoAsync("UNIRSE_ESTADO", ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(respuesta);
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
                return new ResultadoUnion(false, "", "", "El agente respondió algo inesperado.");

            if (raiz.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                return new ResultadoUnion(false, "", "", MensajeDeError(SoloCodigo(error.GetString())));

            // A missing phase or code becomes "". Values outside the allowed characters become
            // "DESCONOCIDO".
            var fase = SoloFase(Texto(raiz, "fase"));
            var codigo = SoloCodigo(Texto(raiz, "codigo"));
            return new ResultadoUnion(true, fase, codigo, null);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo consultar la unión: " + ex.GetType().Name);
            return new ResultadoUnion(false, "", "", "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    // ---- Vista de la cuarentena para el administrador de la Estación --------------------------

    /// <summary>Pide al agente una página de la cuarentena de la Estación.</summary>
    public async Task<ResultadoCuarentenaEstacion> ListarCuarentenaEstacionAsync(int pagina = 1, CancellationToken ct = default)
    {
        // Pages are limited to the range 1 to 1000. Page 1 is sent without a suffix.
        if (pagina < 1 || pagina > 1000)
            return new ResultadoCuarentenaEstacion(false, Array.Empty<IncidenteEstacion>(), 0, 1, "Página inválida.");

        try
        {
            var respuesta = await EnviarComandoAsync(pagina == 1 ? "CUARENTENA" : "CUARENTENA:" + pagina, ct).ConfigureAwait(false);
            using var raiz = JsonDocument.Parse(respuesta);
            if (!TryDatos(raiz.RootElement, out var datos, out var err))
                return new ResultadoCuarentenaEstacion(false, Array.Empty<IncidenteEstacion>(), 0, pagina, err);

            var items = new List<IncidenteEstacion>();
            if (datos.TryGetProperty("resultados", out var lista) && lista.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in lista.EnumerateArray())
                {
                    if (it.ValueKind != JsonValueKind.Object) continue;
                    var id = Texto(it, "id") ?? "";
                    // Entries without a valid UUID are skipped, because that id is what
                    // PedirRevision and PedirEliminacion send back.
                    if (!ValidacionEstacion.UuidValido(id)) continue;
                    var fechaTexto = Texto(it, "fecha_deteccion");
                    // An unparseable date becomes DateTime.MinValue.
                    var fecha = DateTime.TryParse(fechaTexto, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var f)
                        ? f : DateTime.MinValue;
                    items.Add(new IncidenteEstacion(
                        id,
                        Limitar(Texto(it, "ruta_archivo_local") ?? "", 520),
                        Limitar(Texto(it, "nivel_gravedad"), 40),
                        Limitar(Texto(it, "metodo_deteccion"), 60),
                        Limitar(Texto(it, "referencia_soporte") ?? "", 40),
                        fecha,
                        Limitar(Texto(it, "tipo_amenaza"), 40),
                        Limitar(Texto(it, "familia"), 100)));
                }
            }

            // A missing or out-of-range total falls back to the number of items read, and a
            // missing page number falls back to the page that was requested.
            var total = Entero(datos, "total", items.Count);
            var paginaOut = Entero(datos, "pagina", pagina);
            return new ResultadoCuarentenaEstacion(true, items, total, paginaOut, null);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo leer la cuarentena de la Estación: " + ex.GetType().Name);
            return new ResultadoCuarentenaEstacion(false, Array.Empty<IncidenteEstacion>(), 0, pagina, "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    public async Task<ResultadoRevision> PedirRevisionAsync(string incidenteId, CancellationToken ct = default)
    {
        if (!ValidacionEstacion.UuidValido(incidenteId))
            return new ResultadoRevision(false, MensajeDeError("PARAMETRO_INVALIDO"));

        try
        {
            var respuesta = await EnviarComandoAsync("PEDIR_REVISION:" + incidenteId, ct).ConfigureAwait(false);
            using var raiz = JsonDocument.Parse(respuesta);
            // With exigirDatos false, a reply needs only "ok": true and no error.
            if (!TryDatos(raiz.RootElement, out _, out var err, exigirDatos: false))
                return new ResultadoRevision(false, err ?? "No se pudo pedir la revisión.");
            return new ResultadoRevision(true, "Solicitud enviada. El administrador decidirá si restaura el archivo.");
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo pedir la revisión: " + ex.GetType().Name);
            return new ResultadoRevision(false, "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    public async Task<ResultadoRevision> PedirEliminacionAsync(string incidenteId, CancellationToken ct = default)
    {
        if (!ValidacionEstacion.UuidValido(incidenteId))
            return new ResultadoRevision(false, MensajeDeError("PARAMETRO_INVALIDO"));

        try
        {
            var respuesta = await EnviarComandoAsync("PEDIR_ELIMINACION:" + incidenteId, ct).ConfigureAwait(false);
            using var raiz = JsonDocument.Parse(respuesta);
            if (!TryDatos(raiz.RootElement, out _, out var err, exigirDatos: false))
                return new ResultadoRevision(false, err ?? "No se pudo pedir la eliminación.");
            return new ResultadoRevision(true, "Solicitud enviada. El administrador decidirá si elimina el archivo de tu cuarentena.");
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo pedir la eliminación: " + ex.GetType().Name);
            return new ResultadoRevision(false, "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    // ---- Políticas de esta máquina para el administrador --------------------------------------

    public async Task<ResultadoPoliticasEstacion> ObtenerPoliticasEstacionAsync(CancellationToken ct = default)
    {
        try
        {
            var respuesta = await EnviarComandoAsync("POLITICAS", ct).ConfigureAwait(false);
            using var raiz = JsonDocument.Parse(respuesta);
            if (!TryDatos(raiz.RootElement, out var d, out var err))
                return new ResultadoPoliticasEstacion(false, null, null, err);

            // Del lado de quien administra: el agente es otra aplicación, así que su dato se limita y se
            // limpia antes de que llegue a un texto que se le muestra al administrador.
            return new ResultadoPoliticasEstacion(
                true,
                Limitar(Texto(d, "modo_operacion"), 40),
                Limitar(Texto(d, "nivel_heuristico"), 20),
                null);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo leer la política: " + ex.GetType().Name);
            return new ResultadoPoliticasEstacion(false, null, null, "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    // ---- Fichas de amenaza que piden por nombre -----------------------------------------------

    /// <summary>
    /// El catálogo de familias del agente (traducción de un identificador a su nombre y tipo). Se guarda una
    /// hora; un fallo devuelve un catálogo vacío.
    /// </summary>
    private async Task<Dictionary<long, (string Tipo, string Nombre)>> FamiliasAsync(CancellationToken ct)
    {
        // The cached catalogue is valid for one hour. Failures are not stored, so the next call
        // asks the agent again.
        if (_familias is not null && DateTime.UtcNow < _familiasCaducan) return _familias;
        try
        {
            var respuesta = await EnviarComandoAsync("FAMILIAS", ct).ConfigureAwait(false);
            using var raiz = JsonDocument.Parse(respuesta);
            if (!TryDatos(raiz.RootElement, out var datos, out _) || !datos.TryGetProperty("familias", out var lista) || lista.ValueKind != JsonValueKind.Array)
                return new Dictionary<long, (string, string)>();

            var mapa = new Dictionary<long, (string, string)>();
            foreach (var f in lista.EnumerateArray())
            {
                if (f.ValueKind != JsonValueKind.Object) continue;
                var id = Entero(f, "id", 0);
                var tipo = Limitar(Texto(f, "tipo"), 40) ?? "";
                // An entry needs an id above 0 and a non-empty type. If an id repeats, the last
                // entry wins.
                if (id > 0 && tipo.Length > 0)
                    mapa[id] = (tipo, Limitar(Texto(f, "nombre"), 100) ?? "");
            }
            _familias = mapa;
            _familiasCaducan = DateTime.UtcNow.AddHours(1);
            return mapa;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo leer el catálogo de familias: " + ex.GetType().Name);
            return new Dictionary<long, (string, string)>();
        }
    }
    private Dictionary<long, (string Tipo, string Nombre)>? _familias;
    private DateTime _familiasCaducan;

    // ---- Terminar un programa que la defensa contra ransomware detuvo -------------------------

    /// <summary>Le pregunta al agente qué programas tiene detenidos la defensa contra ransomware.</summary>
    public async Task<ResultadoRansomware> ListarRansomwareAsync(CancellationToken ct = default)
    {
        try
        {
            var respuesta = await EnviarComandoAsync("RANSOMWARE", ct).ConfigureAwait(false);

            // La respuesta de error sólo trae «error»: sin este filtro deserializaría como un catálogo vacío.
            var error = JsonSerializer.Deserialize<RespuestaError>(respuesta);
            if (error?.Error is not null)
                return new ResultadoRansomware(false, Array.Empty<GrupoSuspendido>(), MensajeDeError(error.Error));

            var r = JsonSerializer.Deserialize<RespuestaRansomware>(respuesta);
            return new ResultadoRansomware(true, GruposDelAgente(r), null);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo consultar la defensa contra ransomware: " + ex.Message);
            return new ResultadoRansomware(false, Array.Empty<GrupoSuspendido>(), "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    internal sealed class RespuestaRansomware
    {
        [JsonPropertyName("items")] public List<RespuestaGrupo> Items { get; init; } = new();
    }

    internal sealed class RespuestaGrupo
    {
        [JsonPropertyName("id")] public long Id { get; init; }
        [JsonPropertyName("responsable")] public string? Responsable { get; init; }
        [JsonPropertyName("hash")] public string Hash { get; init; } = "";
        [JsonPropertyName("orden")] public string? Orden { get; init; }
        [JsonPropertyName("gravedad")] public string? Gravedad { get; init; }
        [JsonPropertyName("segundos")] public long Segundos { get; init; }
    }

    /// <summary>Traduce el catálogo del agente a filas de la interfaz. El agente es dato no confiable: va acotado en
    /// cantidad y largo, el hash sólo entra si tiene forma de hash, y la gravedad se revalida aquí antes de usarla.</summary>
    internal static IReadOnlyList<GrupoSuspendido> GruposDelAgente(RespuestaRansomware? r) =>
        (r?.Items ?? new())
            .Where(i => i.Id > 0)
            .Take(MaxGruposRansomware)
            .Select(i => new GrupoSuspendido(
                Id: i.Id,
                Responsable: Recortar(i.Responsable, LargoMaximoRuta),
                Hash: TextosRansomware.HuellaValida(i.Hash) ? i.Hash : "",
                Orden: Recortar(i.Orden, 64),
                Gravedad: i.Gravedad is "Critico" or "Alto" ? i.Gravedad : "Alto",
                Segundos: Math.Clamp(i.Segundos, 0, 86400)))
            .ToList();

    /// <summary>
    /// This only cuts the length; unlike Limitar it leaves control characters in place. Null gives
    /// "".
    /// </summary>
    private static string Recortar(string? s, int max) =>
        s is null ? "" : s.Length > max ? s.Substring(0, max) : s;

    /// <summary>
    /// Le pide al agente que termine un programa que la defensa contra ransomware detuvo. El agente es quien
    /// decide; puede que el programa ya no esté detenido cuando llegue la orden.
    /// </summary>
    public async Task<ResultadoConfirmar> TerminarRansomwareAsync(long id, CancellationToken ct = default)
    {
        try
        {
            // The id is formatted with the invariant culture so the agent always receives plain
            // digits.
            var respuesta = await EnviarComandoAsync($"TERMINAR_RANSOMWARE:{id.ToString(CultureInfo.InvariantCulture)}", ct).ConfigureAwait(false);
            var e = JsonSerializer.Deserialize<RespuestaError>(respuesta);
            if (e?.Error is not null)
                return new(false, e.Error == "RANSOMWARE_NO_ENCONTRADO"
                    ? "Ya no está detenido: se cerró solo o ya se decidió."
                    : MensajeDeError(e.Error));
            return new(true, null);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo terminar el programa detenido: " + ex.Message);
            return new(false, "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    /// <summary>Pide al agente que baje la lista de exclusiones al instante, sin esperar el ciclo. El agente
    /// responde enseguida si aceptó el pedido.</summary>
    public async Task<bool> RefrescarExclusionesAsync(CancellationToken ct = default)
    {
        try
        {
            var respuesta = await EnviarComandoAsync("REFRESCAR_EXCLUSIONES", ct).ConfigureAwait(false);
            // Only the literal "refrescando":true counts as accepted. An error reply therefore
            // yields false.
            return respuesta.Contains("\"refrescando\":true", StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo pedir que se descarguen las exclusiones: " + ex.Message);
            return false;
        }
    }

    /// <summary>Plazo holgado para la respuesta del agente.</summary>
    private static readonly TimeSpan PlazoRespuesta = TimeSpan.FromSeconds(45);

    private async Task<string> EnviarComandoAsync(string comando, CancellationToken ct)
    {
        // With the Identification level the server can find out who the client is but cannot
        // impersonate it.
        using var pipe = new NamedPipeClientStream(
            ".",
            _nombrePipe,
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            System.Security.Principal.TokenImpersonationLevel.Identification);

        // The timeout is given in milliseconds. If it expires, ConnectAsync throws
        // TimeoutException, which each caller catches.
        await pipe.ConnectAsync((int)_timeoutConexion.TotalMilliseconds, ct).ConfigureAwait(false);

        // Comprobar que del otro lado está el proceso servicio GENUINO de SysaDex, y no un programa cualquiera
        // que se anticipó al canal y atiende con su propia voz.
        if (!_verificarServidor(pipe.SafePipeHandle))
        {
            Registro.Escribir("AgenteIpcClient: el canal NO lo atiende el servicio de SysaDex; se corta sin enviar nada (¿un programa se adelantó con el nombre del canal?).");
            throw new IOException("el otro extremo del canal no es el servicio de SysaDex");
        }

        // The linked source cancels on either the caller's token or the 45-second limit, whichever
        // fires first.
        using var cancelarPorPlazo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cancelarPorPlazo.CancelAfter(PlazoRespuesta);
        var ctPedido = cancelarPorPlazo.Token;
        // The command goes out as raw UTF-8 with no terminator or length prefix. The reply ends
        // only when the agent closes its end and ReadAsync returns 0.
        var payload = Encoding.UTF8.GetBytes(comando);
        await pipe.WriteAsync(payload, ctPedido).ConfigureAwait(false);

        // Lectura con tope: si el agente respondiera sin parar, un ReadToEndAsync sin cota consumiría toda la memoria
        // del usuario. El tope corta el tamaño y también el tiempo: el timeout del canal es sólo el de conexión, así
        // que el tiempo de la respuesta se acota con el plazo del pedido.
        using var acumulado = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var leidos = await pipe.ReadAsync(buffer, ctPedido).ConfigureAwait(false);
            if (leidos == 0)
            {
                break;
            }

            // The check happens before writing, so the accumulated reply never goes over 256 KiB.
            // A reply of exactly 256 KiB is still accepted.
            if (acumulado.Length + leidos > TamanoMaximoRespuesta)
            {
                throw new IOException("la respuesta del agente supera el tamaño máximo permitido");
            }

            acumulado.Write(buffer, 0, leidos);
        }
        // GetBuffer avoids a copy. Only Length bytes are decoded because the buffer can be larger.
        // Decoding once at the end means a multibyte character split across reads is still decoded
        // correctly.
        return Encoding.UTF8.GetString(acumulado.GetBuffer(), 0, (int)acumulado.Length);
    }

    /// <summary>
    /// Un estado de AMSI que esta interfaz no conoce se descarta con <c>null</c>, no se entrega crudo a la
    /// interfaz: si el agente manda un estado nuevo, la interfaz dice "no lo sé" en vez de mostrar el
    /// identificador del agente.
    /// </summary>
    internal static string? EstadoAmsiConocido(string? v) =>
        v == "activo" || v == "sin_registrar" ||
        v == "canal_inactivo" || v == "no_instalado" ? v : null;

    /// <summary>
    /// Entiende el avance que el agente manda en <c>ESTADO</c>. Es un dato no confiable como cualquier otra
    /// respuesta del canal: ante una fase desconocida sale <c>null</c>, y los números que no pueden ser se acotan.
    /// </summary>
    private static AvanceEscaneo? AvanceDelAgente(RespuestaAvance? a)
    {
        if (a is null) return null;

        // El vocabulario del agente se traduce acá en el borde; nada entra a la interfaz con la etiqueta del otro.
        var fase = a.Fase switch
        {
            "contando" => FaseEscaneoManual.Contando,
            "escaneando" => FaseEscaneoManual.Escaneando,
            "terminado" => FaseEscaneoManual.Terminado,
            "cancelado" => FaseEscaneoManual.Cancelado,
            _ => (FaseEscaneoManual?)null,
        };
        if (fase is not { } faseConocida) return null;

        // Negative counts become 0, and each count is capped by the one before it. For example, 3
        // detections, 5 warnings and 9 stops become 3, 3 and 3.
        var detecciones = Math.Max(0, a.Detecciones);
        var avisos = Math.Clamp(a.Avisos, 0, detecciones);
        return new AvanceEscaneo(
            faseConocida,
            Math.Max(0, a.Revisados),
            Math.Max(0, a.Total),
            detecciones,
            a.TotalConocido is not false,
            avisos,
            Math.Clamp(a.Frenadas, 0, avisos));
    }

    /// <summary>
    /// Lee la fecha UTC del agente. Devuelve <c>null</c> ante texto inválido o faltante.
    /// </summary>
    internal static DateTime? FechaUtcODefecto(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        // The text is parsed with the invariant culture. A value without an offset is taken as UTC
        // and comes back with Kind set to Utc.
        return DateTime.TryParse(texto, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var f) ? f : null;
    }

    /// <summary>Tope del largo de una ruta de escaneo. 1024 basta de sobra para cualquier carpeta real en Windows.</summary>
    internal const int LargoMaximoRuta = 1024;

    /// <summary>
    /// Validación de la ruta de escaneo en la interfaz: ruta absoluta con unidad, en el límite de 1024
    /// caracteres y sin caracteres de control.
    /// </summary>
    internal static bool RutaDeEscaneoValida(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta) || ruta.Length > LargoMaximoRuta) return false;
        foreach (var c in ruta)
            if (char.IsControl(c)) return false;
        // The path must start with a drive letter, a colon and a backslash. "C:\Datos" passes.
        // "C:Datos", UNC paths and a non-ASCII first letter are rejected.
        if (ruta.Length < 3 || !char.IsAsciiLetter(ruta[0]) || ruta[1] != ':' || ruta[2] != '\\') return false;
        return Path.IsPathFullyQualified(ruta);
    }

    /// <summary>Lee el objeto <c>datos</c> de la respuesta de un comando de solo lectura.</summary>
    private static bool TryDatos(JsonElement raiz, out JsonElement datos, out string? error, bool exigirDatos = true)
    {
        datos = default;
        error = null;
        if (raiz.ValueKind != JsonValueKind.Object)
        {
            error = "El agente respondió algo inesperado.";
            return false;
        }
        // An "error" string takes priority over "ok". "ok" must be exactly JSON true, not "true"
        // or 1.
        if (raiz.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
        {
            // El agente es otra aplicación: el código que devuelva se filtra antes de llegar a la interfaz.
            error = MensajeDeError(SoloCodigo(e.GetString()));
            return false;
        }
        if (!raiz.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
        {
            error = "El agente respondió algo inesperado.";
            return false;
        }

        if (!exigirDatos)
            return true;

        if (!raiz.TryGetProperty("datos", out datos) || datos.ValueKind != JsonValueKind.Object)
        {
            error = "El agente respondió algo inesperado.";
            return false;
        }
        return true;
    }

    /// <summary>Tabla de códigos que el agente puede mandar por el canal y el mensaje con el que se muestran.</summary>
    private static string MensajeDeError(string codigo) => codigo switch
    {
        "NO_AUTORIZADO" => "El agente rechazó la conexión (proceso no reconocido).",
        "COMANDO_DESCONOCIDO" => "El agente no reconoció la consulta.",
        "SIN_CONFIGURAR" => "El agente todavía no está configurado.",
        "NO_DISPONIBLE" => "Esa acción no está disponible en una Estación.",
        "RETENCION_NO_ENCONTRADA" => "Esa detección ya no está pendiente (puede que ya se haya decidido o que haya vencido sola).",
        "ID_INVALIDO" => "Identificador inválido.",
        "SIN_SESION" => "Este equipo todavía no tiene sesión con la red. Espera un momento y vuelve a intentarlo.",
        "SESION_NO_VALIDA" => "La red rechazó la sesión de este equipo. Puede que el administrador haya revocado su acceso.",
        "SIN_CONEXION" => "No hay conexión con el servidor de SysaDex.",
        "BACKEND_409" => "Ya pediste la revisión de este archivo; el administrador aún no responde.",
        "BACKEND_404" => "Ese archivo ya no está en la cuarentena.",
        "PARAMETRO_INVALIDO" => "El dato enviado no es válido.",
        _ => codigo.StartsWith("BACKEND_", StringComparison.Ordinal)
            ? "El servidor respondió con un error (" + codigo["BACKEND_".Length..] + ")."
            : "El agente devolvió un error: " + codigo,
    };

    private static string? Texto(JsonElement o, string nombre)
        => o.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only whole numbers from 0 to 10,000,000 are accepted. Missing values, negatives, decimals
    /// and strings give porDefecto.
    /// </summary>
    private static int Entero(JsonElement o, string nombre, int porDefecto)
        => o.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.Number &&
           v.TryGetInt32(out var n) && n >= 0 && n <= 10_000_000 ? n : porDefecto;

    /// <summary>Cambia los caracteres de control por espacios y acota el largo de texto del agente antes de pintarlo.</summary>
    [return: NotNullIfNotNull(nameof(s))]
    private static string? Limitar(string? s, int max)
    {
        // Null stays null. Every control character, including \n, becomes a space, and the text is
        // cut at max without an ellipsis. For example, Limitar("a\nbc", 2) gives "a ".
        if (s is null) return null;
        var sb = new StringBuilder(Math.Min(s.Length, max));
        foreach (var c in s)
        {
            if (sb.Length >= max) break;
            sb.Append(char.IsControl(c) ? ' ' : c);
        }
        return sb.ToString();
    }

    /// <summary>Un código de error del lado del usuario: sólo mayúsculas, cifras y guion bajo, y corto. Cualquier otra cosa
    /// se descarta para que el usuario nunca vea texto libre del proceso del otro lado del pipe.</summary>
    private static string SoloCodigo(string? s) =>
        string.IsNullOrEmpty(s) || s.Length > 40 || !s.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_')
            ? (string.IsNullOrEmpty(s) ? "" : "DESCONOCIDO")
            : s;

    /// <summary>Una fase de unión: sólo letras ASCII, hasta 20. Cualquier otra cosa se descarta.</summary>
    private static string SoloFase(string? s) =>
        string.IsNullOrEmpty(s) ? "" :
        s.Length > 20 || !s.All(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z') ? "DESCONOCIDO" : s;

    private static string MensajeUnirse(string codigo) => codigo switch
    {
        "CODIGO_INVALIDO" => "El código no tiene el formato correcto: 4 caracteres, un guion y 8 más (por ejemplo ABCD-EFGH2345).",
        "YA_CONFIGURADO" => "Este equipo ya está vinculado a una red.",
        "SIN_BACKEND" => "Este equipo no tiene configurada la dirección del servidor. Pide ayuda a quien instaló SysaDex.",
        "EN_CURSO" => "Ya hay una unión en curso. Espera a que termine.",
        "DEMASIADOS_INTENTOS" => "Demasiados intentos. Espera unos minutos antes de volver a probar.",
        _ => MensajeDeError(codigo),
    };

    /// <summary>Mensaje para la fase y el código que reporta el agente.</summary>
    public static string MensajeDeUnionFallida(string fase, string codigo) => fase switch
    {
        "Rechazada" => "El administrador rechazó la solicitud.",
        "Vencida" => "La solicitud venció sin que el administrador la aprobara. Pide un código nuevo.",
        _ => codigo switch
        {
            "CODIGO_NO_VALIDO" => "El código no es válido, ya se usó o venció. Pide uno nuevo al administrador.",
            "SIN_CONEXION" => "No se pudo conectar con el servidor de SysaDex.",
            "TIEMPO_AGOTADO" => "Se agotó el tiempo de espera de la aprobación.",
            _ => "No se pudo completar la unión" + (codigo.Length > 0 ? $" ({codigo})." : "."),
        },
    };

    // ---- Inscripción del equipo principal con la cuenta -------------------------------------

    /// <summary>
    /// Pide al agente que inscriba este equipo como PRINCIPAL de la cuenta. Es asíncrono (responde enseguida y el
    /// proceso sigue por su cuenta), igual que ESCANEAR; el resultado se lee después vigilando el servicio.
    /// El <paramref name="token"/> se valida antes de mandarlo.
    /// </summary>
    public async Task<ResultadoUnirse> InscribirPrincipalAsync(string token, CancellationToken ct = default)
    {
        // The token is checked locally first. If it is not plausible, nothing is sent to the
        // agent.
        if (!ValidacionPrincipal.TokenPlausible(token))
            return new ResultadoUnirse(false, "TOKEN_INVALIDO", MensajeDePrincipalFallido("TOKEN_INVALIDO"));

        try
        {
            var respuesta = await EnviarComandoAsync("INSCRIBIR_PRINCIPAL:" + token, ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(respuesta);
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
                return new ResultadoUnirse(false, "RESPUESTA_INVALIDA", "El agente respondió algo inesperado.");

            if (raiz.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
            {
                var cod = SoloCodigo(error.GetString());
                return new ResultadoUnirse(false, cod, MensajeDePrincipalFallido(cod));
            }
            // As with UnirseAsync, only a JSON true for "iniciado" counts as accepted.
            if (raiz.TryGetProperty("iniciado", out var iniciado) && iniciado.ValueKind == JsonValueKind.True)
                return new ResultadoUnirse(true, null, "Inscribiendo este equipo en tu cuenta…");

            return new ResultadoUnirse(false, "RESPUESTA_INVALIDA", "El agente respondió algo inesperado.");
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
        {
            Registro.Escribir("AgenteIpcClient: no se pudo pedir la inscripción del equipo: " + ex.GetType().Name);
            return new ResultadoUnirse(false, "SIN_AGENTE", "El agente local no está corriendo o no se pudo conectar.");
        }
    }

    /// <summary>Traduce el código que reporta el agente al mensaje del usuario de la cuenta del equipo.</summary>
    public static string MensajeDePrincipalFallido(string codigo) => codigo switch
    {
        "TOKEN_INVALIDO" => "No se pudo usar tu sesión para proteger este equipo. Cierra sesión y vuelve a entrar.",
        "SESION_INVALIDA" => "Tu sesión venció. Cierra sesión, vuelve a entrar e inténtalo de nuevo.",
        "PLAN_REQUERIDO" => "Primero elige un plan (o empieza la prueba gratis) en Configuración, pestaña Suscripción. Después podrás proteger este equipo.",
        "YA_HAY_PRINCIPAL" => "Esta cuenta ya tiene un equipo principal. Para agregar este equipo, pide un código de vinculación en el principal y únete a la red desde la pantalla de inicio de SysaDex.",
        "PRUEBA_YA_USADA" => "Este equipo ya usó la prueba gratuita de SysaDex. Contrata un plan para protegerlo.",
        "EQUIPO_YA_REGISTRADO" => "Este equipo ya está registrado en otra cuenta de SysaDex.",
        "SIN_CONEXION" => "No se pudo conectar con el servidor de SysaDex. Revisa tu conexión a internet.",
        "SIN_HWID" => "No se pudo identificar este equipo.",
        "NO_SE_PUDO_GUARDAR" => "El equipo quedó registrado pero no se pudo guardar su identidad en este PC. Vuelve a intentarlo o pide ayuda.",
        // Distinguir la fase: la identidad SÍ quedó guardada; sólo no se pudo conectar la protección.
        "ACTIVACION_FALLIDA" => "La identidad se guardó, pero la protección no se pudo conectar. Reinicia el equipo.",
        "ERROR_SERVIDOR" or "RESPUESTA_INVALIDA" => "El servidor respondió algo inesperado. Inténtalo de nuevo en unos minutos.",
        // Cualquier otro código (lo limita SoloCodigo) cae a la tabla general de la unión.
        _ => MensajeUnirse(codigo),
    };
}
