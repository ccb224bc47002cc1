/*
 * Wraps the backend's device-network endpoints in typed results for the GUI. Read methods issue a
 * GET, deserialize the snake_case JSON into private response classes and map them to public
 * records. On a network error, timeout or bad JSON they record the failure with Registro.Escribir
 * and return an empty result carrying a user-facing message instead of throwing. Write actions
 * return an (ok, mensaje) pair. Approvals, rename, revoke, restore and unlink go through
 * EnviarConReauthAsync, which adds a reauthentication header; the two reject methods and code
 * generation do not. Every call shares the single HttpClient built in the constructor, which
 * Dispose releases.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui.Api;

/// <summary>
/// Consulta el backend central: la lista de equipos de la red y su detalle.
///
/// Siempre mediante el <c>HttpClient</c> del que viene colgado el
/// <see cref="AutenticacionHandler"/> en la cadena de handlers, así que todas las
/// peticiones salen autenticadas, sin código extra por ruta.
/// </summary>
public sealed class RedClient : IDisposable
{
    /// <summary>
    /// Prefix for every device, request and review route. Routes start with a slash, so they
    /// resolve from the root of the base URL's host, not under any path the base URL carries.
    /// </summary>
    private const string RutaBase = "/equipos";

    /// <summary>
    /// Created once per instance and reused for every call. After Dispose, calls throw
    /// ObjectDisposedException, which none of the catch filters include, so it propagates to the
    /// caller.
    /// </summary>
    private readonly HttpClient _http;

    public RedClient(Uri baseUrl, TokenAlmacenado token)
    {
        // The handler is passed to the constructor and therefore owned by this client; disposing
        // the client also disposes the handler. The 15-second timeout covers each request; when it
        // expires, HttpClient raises TaskCanceledException, which every method catches.
        _http = new HttpClient(new AutenticacionHandler(token))
        {
            BaseAddress = baseUrl,
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>
    /// A result with a null second argument means success; a non-null one is the error text to
    /// show, alongside an empty list.
    /// </summary>
    public async Task<EquiposActualizados> ListarEquiposAsync(CancellationToken ct = default)
    {
        try
        {
            // GetFromJsonAsync throws HttpRequestException on a non-success status, so an HTTP
            // error lands in the catch below. A literal JSON null body yields null, which ?? turns
            // into an empty list.
            var lista = await _http.GetFromJsonAsync<List<RespuestaEquipo>>("/dashboard/network", ct)
                .ConfigureAwait(false)
                ?? [];
            // The mapping is field by field. A new column in the response needs a property on
            // RespuestaEquipo and an argument here.
            return new EquiposActualizados(lista.Select(e => new EquipoRed(
                e.Hwid, e.NombrePc, e.Rol, e.Estado,
                e.SoVersion, e.UltimaConexion, e.VersionAgente, e.Desactualizado, e.EnEspera)).ToList(), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Registro.Escribir($"RedClient: no se pudieron listar los equipos: {ex.Message}");
            // The error message doubles as the failure flag. Callers cannot tell "no devices" from
            // "could not ask" by the list alone.
            return new EquiposActualizados(Array.Empty<EquipoRed>(),
                "No se pudo consultar tus equipos. Revisa tu conexión.");
        }
    }

    /// <summary>
    /// Una página de los incidentes vistos desde el backend. Con <paramref name="hwid"/>
    /// vacío, los de todos los equipos; con uno, solo los de ese equipo.
    /// </summary>
    public async Task<IncidentesRedActualizados> ListarIncidentesAsync(
        string hwid, int pagina, int porPagina = 15, CancellationToken ct = default)
    {
        // Same failure contract as ListarEquiposAsync: the catch returns page and hwid unchanged,
        // a total of 0 and a message.
        try
        {
            // Example: pagina 2 with the default page size gives
            // /dashboard/incidents?pagina=2&por_pagina=15. The values are passed through as-is,
            // with no range check on page or size.
            var ruta = $"/dashboard/incidents?pagina={pagina}&por_pagina={porPagina}";
            // Both null and empty mean "all devices". Otherwise the hwid is escaped, so "PC 01" is
            // sent as equipo_hwid=PC%2001.
            if (!string.IsNullOrEmpty(hwid))
                ruta += $"&equipo_hwid={Uri.EscapeDataString(hwid)}";

            var respuesta = await _http.GetFromJsonAsync<RespuestaIncidentes>(ruta, ct)
                .ConfigureAwait(false);
            // A null body or a missing resultados array both yield an empty list. The total then
            // falls back to 0.
            var lista = (respuesta?.Resultados ?? [])
                .Select(r => new IncidenteRed(
                    r.Id, r.EquipoHwid, r.RutaArchivoLocal, r.NivelGravedad,
                    r.MetodoDeteccion, r.AccionTomada, r.ReferenciaSoporte, r.FechaDeteccion,
                    r.ParaFicha()))
                .ToList();
            // The requested hwid and page are echoed back, so the caller can match the answer to
            // the request it made.
            return new IncidentesRedActualizados(
                hwid, pagina, respuesta?.Total ?? 0, lista, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Registro.Escribir($"RedClient: no se pudieron listar los incidentes: {ex.Message}");
            return new IncidentesRedActualizados(hwid, pagina, 0, Array.Empty<IncidenteRed>(),
                "No se pudieron consultar los incidentes. Revisa tu conexión.");
        }
    }

    /// <summary>
    /// Una página de las alertas de red registradas, mismo criterio de filtro
    /// que <see cref="ListarIncidentesAsync"/>.
    /// </summary>
    public async Task<AlertasRedActualizadas> ListarAlertasRedAsync(
        string hwid, int pagina, int porPagina = 15, CancellationToken ct = default)
    {
        try
        {
            // Builds the query exactly like ListarIncidentesAsync, including the optional escaped
            // equipo_hwid filter.
            var ruta = $"/dashboard/network-alerts?pagina={pagina}&por_pagina={porPagina}";
            if (!string.IsNullOrEmpty(hwid))
                ruta += $"&equipo_hwid={Uri.EscapeDataString(hwid)}";

            var respuesta = await _http.GetFromJsonAsync<RespuestaAlertasRed>(ruta, ct)
                .ConfigureAwait(false);
            // PuertoDestino stays nullable all the way through; an alert without a port keeps null
            // rather than 0.
            var lista = (respuesta?.Resultados ?? [])
                .Select(a => new AlertaDeRed(
                    a.Id, a.EquipoHwid, a.ProcesoLocal, a.IpDestino,
                    a.PuertoDestino, a.Accion, a.FechaIntento))
                .ToList();
            return new AlertasRedActualizadas(
                hwid, pagina, respuesta?.Total ?? 0, lista, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Registro.Escribir($"RedClient: no se pudieron listar las alertas de red: {ex.Message}");
            return new AlertasRedActualizadas(hwid, pagina, 0, Array.Empty<AlertaDeRed>(),
                "No se pudieron consultar las alertas de red. Revisa tu conexión.");
        }
    }

    /// <summary>
    /// Loads the detail for one device. Both a null body and a failure return zero incidents, null
    /// dates and an error message.
    /// </summary>
    public async Task<DetalleEquipoActualizado> ObtenerDetalleAsync(
        string hwid, CancellationToken ct = default)
    {
        try
        {
            // The route is /equipos/{escaped hwid}, the same path RenombrarAsync (PUT) and
            // DesvincularAsync (DELETE) use with other verbs.
            var r = await _http.GetFromJsonAsync<RespuestaDetalle>(RutaEquipo(hwid), ct)
                .ConfigureAwait(false);
            // A JSON null body is treated as a failure. The message omits the connection hint
            // because the request itself did get through.
            if (r is null)
                return new DetalleEquipoActualizado(hwid, null, null, 0, "No se pudieron consultar los datos de este equipo.");
            // Positional arguments: the fifth, null, is the error slot. The rest are copied
            // one-to-one from RespuestaDetalle, nulls included.
            return new DetalleEquipoActualizado(hwid,
                r.VinculadoEn, r.ProteccionDesactivadaHasta, r.Incidentes30d, null, r.VersionAgente,
                r.ProteccionActiva, r.UltimoEscaneo,
                r.IpPrivada, r.IpPublica, r.MacAddress, r.EstadoReportadoEn,
                r.VersionFirmas, r.VersionReglas, r.VersionVigente);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Registro.Escribir($"RedClient: no se pudo consultar el detalle del equipo {hwid}: {ex.Message}");
            return new DetalleEquipoActualizado(hwid, null, null, 0,
                "No se pudieron consultar los datos de este equipo. Revisa tu conexión.");
        }
    }

    public async Task<SolicitudesActualizadas> ListarSolicitudesAsync(CancellationToken ct = default)
    {
        try
        {
            // Lists pending device link requests from /equipos/solicitudes. Failures follow the
            // same log-and-message pattern as the other lists.
            var lista = await _http.GetFromJsonAsync<List<RespuestaSolicitud>>(
                    RutaBase + "/solicitudes", ct)
                .ConfigureAwait(false) ?? [];
            return new SolicitudesActualizadas(lista.Select(s => new SolicitudVinculacion(
                s.Id, s.Hwid, s.NombrePc, s.SoVersion, s.IpOrigen, s.Estado, s.CreadaEn)).ToList(), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Registro.Escribir($"RedClient: no se pudieron listar las solicitudes: {ex.Message}");
            return new SolicitudesActualizadas(Array.Empty<SolicitudVinculacion>(),
                "No se pudieron consultar las solicitudes de vinculación. Revisa tu conexión.");
        }
    }

    /// <summary>
    /// Las solicitudes pendientes de aprobación que piden las Estaciones:
    /// restauraciones y eliminaciones de archivos en cuarentena, filtradas por
    /// estado Pendiente en la propia petición.
    /// </summary>
    public async Task<RevisionesActualizadas> ListarRevisionesAsync(CancellationToken ct = default)
    {
        try
        {
            // The state filter travels in the query string, so only backend-pending reviews are
            // returned. The client does not recheck Estado.
            var lista = await _http.GetFromJsonAsync<List<RespuestaRevision>>(
                    RutaBase + "/solicitudes-restauracion?estado=Pendiente", ct)
                .ConfigureAwait(false) ?? [];
            // Solo las que el cliente sabe pintar: un tipo nuevo del backend no debe
            // colarse aquí como si fuera una aprobación de restauración.
            return new RevisionesActualizadas(lista
                .Where(r => r.Tipo is "Restauracion" or "Eliminacion")
                .Select(r => new SolicitudRevision(
                    r.Id, r.IncidenteId, r.EquipoHwid, r.Tipo, r.Estado,
                    r.PedidaEn, r.NombrePc, r.RutaArchivoLocal, r.NivelGravedad,
                    r.ReferenciaSoporte))
                .ToList(), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Registro.Escribir($"RedClient: no se pudieron listar las revisiones: {ex.Message}");
            return new RevisionesActualizadas(Array.Empty<SolicitudRevision>(),
                "No se pudieron consultar las revisiones pedidas por tus Estaciones. Revisa tu conexión.");
        }
    }

    /// <summary>
    /// Aprobar una revisión: restaurar el archivo (restauración) o autorizar su
    /// borrado (eliminación). Cada tipo va a su ruta, con reautenticación.
    /// </summary>
    public Task<(bool ok, string mensaje)> AprobarRevisionAsync(
        string id, string tipo, string reauthToken, CancellationToken ct = default)
    {
        // Unknown types return a completed false result without any network call. The strings must
        // match the ones ListarRevisionesAsync lets through.
        return tipo switch
        {
            "Restauracion" => EnviarConReauthAsync(HttpMethod.Post, RutaRevision(id) + "/aprobar",
                reauthToken, "Archivo restaurado y agregado a tus exclusiones.", ct,
                // La restauración lleva como cuerpo la confirmación de la amenaza.
                contenido: ConfirmacionAmenaza.Cuerpo()),
            "Eliminacion" => EnviarConReauthAsync(HttpMethod.Post, RutaRevision(id) + "/aprobar-eliminacion",
                reauthToken, "Eliminación aprobada: la Estación borrará su copia en cuanto se conecte. El registro queda en tu historial.", ct),
            _ => Task.FromResult((false, "Tipo de solicitud desconocido.")),
        };
    }

    /// <summary>
    /// Rechazar cualquiera de las dos: el archivo sigue en cuarentena. Va con el
    /// token de sesión, sin reautenticar.
    /// </summary>
    public async Task<(bool ok, string mensaje)> RechazarRevisionAsync(string id, CancellationToken ct = default)
    {
        // Rejection posts with no body and no reauthentication header, relying only on the
        // client's regular authentication.
        try
        {
            using var resp = await _http.PostAsync(RutaRevision(id) + "/rechazar", null, ct)
                .ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
                return (true, "Solicitud rechazada: no se tocó nada.");
            // Non-success responses are read as { "mensaje": ... }. An empty or non-JSON body
            // throws JsonException and ends in the generic message below.
            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            return (false, error?.Mensaje ?? "No se pudo rechazar la solicitud.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Registro.Escribir($"RedClient: fallo de red al rechazar una revisión: {ex.Message}");
            return (false, "No se pudo conectar con el servidor.");
        }
        catch (JsonException) { return (false, "No se pudo rechazar la solicitud."); }
    }

    // Ruta de una revisión, con el id escapado.
    private static string RutaRevision(string id) => $"{RutaBase}/solicitudes-restauracion/{Uri.EscapeDataString(id)}";

    /// <summary>
    /// Asks the backend for a new link code. It returns the code and its expiry on success, or
    /// nulls plus a message otherwise.
    /// </summary>
    public async Task<CodigoVinculacionGenerado> GenerarCodigoAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.PostAsync(RutaBase + "/codigos-vinculacion", null, ct)
                .ConfigureAwait(false);
            // On failure, the backend's own mensaje is preferred over the generic text.
            if (!resp.IsSuccessStatusCode)
            {
                var error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
                return new CodigoVinculacionGenerado(null, null,
                    error?.Mensaje ?? "No se pudo generar el código.");
            }
            var r = await resp.Content.ReadFromJsonAsync<RespuestaCodigo>(ct).ConfigureAwait(false);
            // A 2xx answer without a code counts as a failure. Callers can rely on a non-null
            // Codigo meaning a usable code.
            if (r is null || string.IsNullOrEmpty(r.Codigo))
                return new CodigoVinculacionGenerado(null, null, "No se pudo generar el código.");
            return new CodigoVinculacionGenerado(r.Codigo, r.ExpiraEn, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Registro.Escribir($"RedClient: fallo de red al generar el código: {ex.Message}");
            return new CodigoVinculacionGenerado(null, null, "No se pudo conectar con el servidor.");
        }
        catch (JsonException) { return new CodigoVinculacionGenerado(null, null, "No se pudo generar el código."); }
    }

    /// <summary>
    /// Approving a link request requires the reauthentication token. Rejecting it, below, does not.
    /// </summary>
    public Task<(bool ok, string mensaje)> AprobarSolicitudAsync(
        string id, string reauthToken, CancellationToken ct = default)
        => EnviarConReauthAsync(HttpMethod.Post, RutaSolicitud(id) + "/aprobar",
            reauthToken, "Equipo aprobado. Ya puede unirse a tu red.", ct);

    public async Task<(bool ok, string mensaje)> RechazarSolicitudAsync(
        string id, CancellationToken ct = default)
    {
        try
        {
            // Same flow as RechazarRevisionAsync, but against the link-request route.
            using var resp = await _http.PostAsync(RutaSolicitud(id) + "/rechazar", null, ct)
                .ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
                return (true, "Solicitud rechazada.");
            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            return (false, error?.Mensaje ?? "No se pudo rechazar la solicitud.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Registro.Escribir($"RedClient: fallo de red al rechazar una solicitud: {ex.Message}");
            return (false, "No se pudo conectar con el servidor.");
        }
        catch (JsonException) { return (false, "No se pudo rechazar la solicitud."); }
    }

    /// <summary>
    /// Example: id "a/b" gives /equipos/solicitudes/a%2Fb, so a slash in the id cannot add path
    /// segments.
    /// </summary>
    private static string RutaSolicitud(string id)
        => $"{RutaBase}/solicitudes/{Uri.EscapeDataString(id)}";

    /// <summary>
    /// The body is {"nombre_pc": nombreNuevo}. The name is sent unchecked, so an empty name reaches
    /// the backend.
    /// </summary>
    public Task<(bool ok, string mensaje)> RenombrarAsync(
        string hwid, string nombreNuevo, string reauthToken, CancellationToken ct = default)
        => EnviarConReauthAsync(HttpMethod.Put, RutaEquipo(hwid), reauthToken,
            "Equipo renombrado.", ct, JsonContent.Create(new PeticionRenombrar { NombrePc = nombreNuevo }));

    /// <summary>
    /// Revoke and restore are POSTs to /block and /unblock on the same device path.
    /// </summary>
    public Task<(bool ok, string mensaje)> RevocarAsync(string hwid, string reauthToken, CancellationToken ct = default)
        => EnviarConReauthAsync(HttpMethod.Post, RutaEquipo(hwid) + "/block",
            reauthToken, "Acceso revocado.", ct);

    public Task<(bool ok, string mensaje)> RestaurarAsync(string hwid, string reauthToken, CancellationToken ct = default)
        => EnviarConReauthAsync(HttpMethod.Post, RutaEquipo(hwid) + "/unblock",
            reauthToken, "Acceso restaurado.", ct);

    /// <summary>
    /// Unlinking is a DELETE on the device path itself, with no body.
    /// </summary>
    public Task<(bool ok, string mensaje)> DesvincularAsync(string hwid, string reauthToken, CancellationToken ct = default)
        => EnviarConReauthAsync(HttpMethod.Delete, RutaEquipo(hwid), reauthToken,
            "Equipo desvinculado.", ct);

    /// <summary>
    /// Example: hwid "PC 01" gives /equipos/PC%2001.
    /// </summary>
    private static string RutaEquipo(string hwid) => $"{RutaBase}/{Uri.EscapeDataString(hwid)}";

    /// <summary>
    /// Shared sender for actions that need a fresh reauthentication token. It returns mensajeOk on
    /// any 2xx, the backend's mensaje on other statuses, and fixed texts when the network or JSON
    /// fails.
    /// </summary>
    private async Task<(bool ok, string mensaje)> EnviarConReauthAsync(
        HttpMethod metodo, string ruta, string reauthToken, string mensajeOk,
        CancellationToken ct, HttpContent? contenido = null)
    {
        try
        {
            // The request owns contenido and disposes it on leaving scope. A given HttpContent
            // should therefore be passed to a single call only.
            using var peticion = new HttpRequestMessage(metodo, ruta) { Content = contenido };
            // Headers.Add validates the value format and can throw FormatException, which none of
            // the catch clauses handle.
            peticion.Headers.Add("X-Reauth-Token", reauthToken);
            using var resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
                return (true, mensajeOk);
            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            return (false, error?.Mensaje ?? "No se pudo completar la acción.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only the route is written to the record, never the token.
            Registro.Escribir($"RedClient: fallo de red en {ruta}: {ex.Message}");
            return (false, "No se pudo conectar con el servidor.");
        }
        catch (JsonException) { return (false, "No se pudo completar la acción."); }
    }

    /// <summary>
    /// Disposes the HttpClient and, through it, the authentication handler. Call it once, after the
    /// last request.
    /// </summary>
    public void Dispose() => _http.Dispose();

    // Las entidades que manda el backend usan JSON en snake_case (responde
    // nombre_pc, hwid, rol, estado...), así que las mapeamos explícitos en vez
    // de suponer que coinciden con el .NET.
    private sealed class RespuestaEquipo
    {
        /// <summary>
        /// Properties map explicitly to snake_case names. A field absent from the JSON keeps its
        /// initializer, here an empty string.
        /// </summary>
        [JsonPropertyName("hwid")] public string Hwid { get; init; } = "";
        [JsonPropertyName("nombre_pc")] public string NombrePc { get; init; } = "";
        [JsonPropertyName("rol")] public string Rol { get; init; } = "";
        [JsonPropertyName("estado")] public string Estado { get; init; } = "";
        [JsonPropertyName("so_version")] public string? SoVersion { get; init; }
        /// <summary>
        /// Non-nullable DateTime: if ultima_conexion is missing, the value stays DateTime.MinValue
        /// rather than failing deserialization.
        /// </summary>
        [JsonPropertyName("ultima_conexion")] public DateTime UltimaConexion { get; init; }
        [JsonPropertyName("version_agente")] public string? VersionAgente { get; init; }
        [JsonPropertyName("desactualizado")] public bool Desactualizado { get; init; }
        [JsonPropertyName("en_espera")] public bool EnEspera { get; init; }
    }

    private sealed class RespuestaIncidentes
    {
        /// <summary>
        /// Total is the backend's count across all pages, not the length of Resultados.
        /// </summary>
        [JsonPropertyName("total")] public int Total { get; init; }
        [JsonPropertyName("resultados")] public List<RespuestaIncidente> Resultados { get; init; } = [];
    }

    // Los datos de la ficha (hash, proceso padre, usuario, origen, fechas de
    // descarga y ejecución...) pueden llegar nulos; la gravedad también.
    private sealed class RespuestaIncidente
    {
        [JsonPropertyName("id")] public string Id { get; init; } = "";
        /// <summary>
        /// Properties without an initializer, such as this one and MetodoDeteccion, are null when
        /// the key is absent.
        /// </summary>
        [JsonPropertyName("equipo_hwid")] public string EquipoHwid { get; init; }
        [JsonPropertyName("ruta_archivo_local")] public string RutaArchivoLocal { get; init; } = "";
        [JsonPropertyName("nivel_gravedad")] public string? NivelGravedad { get; init; }
        [JsonPropertyName("metodo_deteccion")] public string MetodoDeteccion { get; init; }
        [JsonPropertyName("accion_tomada")] public string? AccionTomada { get; init; }
        [JsonPropertyName("referencia_soporte")] public string ReferenciaSoporte { get; init; } = "";
        [JsonPropertyName("hash_sha256")] public string? HashSha256 { get; init; }
        [JsonPropertyName("proceso_padre")] public string? ProcesoPadre { get; init; }
        [JsonPropertyName("usuario_windows")] public string? UsuarioWindows { get; init; }
        [JsonPropertyName("direccion_ip_origen")] public string? DireccionIpOrigen { get; init; }
        [JsonPropertyName("dominio_origen")] public string? DominioOrigen { get; init; }
        [JsonPropertyName("url_descarga")] public string? UrlDescarga { get; init; }
        [JsonPropertyName("fecha_descarga")] public DateTime? FechaDescarga { get; init; }
        [JsonPropertyName("fecha_ejecucion")] public DateTime? FechaEjecucion { get; init; }
        [JsonPropertyName("tamano_bytes")] public long? TamanoBytes { get; init; }
        [JsonPropertyName("entropia")] public double? Entropia { get; init; }
        [JsonPropertyName("tipo_amenaza")] public string? TipoAmenaza { get; init; }
        [JsonPropertyName("familia")] public string? Familia { get; init; }
        /// <summary>
        /// Required in practice: with no value, the date stays DateTime.MinValue.
        /// </summary>
        [JsonPropertyName("fecha_deteccion")] public DateTime FechaDeteccion { get; init; }

        // El backend manda estos campos al mismo nivel del incidente; aquí se
        // agrupan en la ficha.
        public DatosFicha ParaFicha() => new(
            HashSha256, EquipoHwid, AccionTomada, ProcesoPadre, UsuarioWindows,
            DireccionIpOrigen, DominioOrigen, UrlDescarga, FechaDescarga, FechaEjecucion,
            TamanoBytes, Entropia, TipoAmenaza, Familia);
    }

    /// <summary>
    /// Page envelope for network alerts, with the same total/resultados shape as
    /// RespuestaIncidentes.
    /// </summary>
    private sealed class RespuestaAlertasRed
    {
        [JsonPropertyName("total")] public int Total { get; init; }
        [JsonPropertyName("resultados")] public List<RespuestaAlertaRed> Resultados { get; init; } = [];
    }

    private sealed class RespuestaAlertaRed
    {
        [JsonPropertyName("id")] public string Id { get; init; } = "";
        [JsonPropertyName("equipo_hwid")] public string EquipoHwid { get; init; }
        [JsonPropertyName("proceso_local")] public string ProcesoLocal { get; init; }
        [JsonPropertyName("ip_destino")] public string IpDestino { get; init; }
        /// <summary>
        /// Nullable so a missing port stays null instead of becoming 0.
        /// </summary>
        [JsonPropertyName("puerto_destino")] public int? PuertoDestino { get; init; }
        [JsonPropertyName("accion")] public string Accion { get; init; }
        [JsonPropertyName("fecha_intento")] public DateTime FechaIntento { get; init; }
    }

    private sealed class RespuestaDetalle
    {
        [JsonPropertyName("vinculado_en")] public DateTime? VinculadoEn { get; init; }
        [JsonPropertyName("proteccion_desactivada_hasta")] public DateTime? ProteccionDesactivadaHasta { get; init; }
        /// <summary>
        /// Plain int, so a missing incidentes_30d reads as 0, the same value the failure paths
        /// report.
        /// </summary>
        [JsonPropertyName("incidentes_30d")] public int Incidentes30d { get; init; }
        [JsonPropertyName("version_agente")] public string? VersionAgente { get; init; }
        /// <summary>
        /// Nullable bool lets "unknown" stay distinct from false when the device has not reported.
        /// </summary>
        [JsonPropertyName("proteccion_activa")] public bool? ProteccionActiva { get; init; }
        [JsonPropertyName("ultimo_escaneo")] public DateTime? UltimoEscaneo { get; init; }
        [JsonPropertyName("ip_privada")] public string? IpPrivada { get; init; }
        [JsonPropertyName("ip_publica")] public string? IpPublica { get; init; }
        [JsonPropertyName("mac_address")] public string? MacAddress { get; init; }
        [JsonPropertyName("estado_reportado_en")] public DateTime? EstadoReportadoEn { get; init; }
        [JsonPropertyName("version_firmas")] public int? VersionFirmas { get; init; }
        [JsonPropertyName("version_reglas")] public int? VersionReglas { get; init; }
        [JsonPropertyName("version_vigente")] public string? VersionVigente { get; init; }
    }

    /// <summary>
    /// Link request as listed by the backend. Estado is passed through as text without
    /// interpretation here.
    /// </summary>
    private sealed class RespuestaSolicitud
    {
        [JsonPropertyName("id")] public string Id { get; init; } = "";
        [JsonPropertyName("hwid")] public string Hwid { get; init; } = "";
        [JsonPropertyName("nombre_pc")] public string NombrePc { get; init; } = "";
        [JsonPropertyName("so_version")] public string? SoVersion { get; init; }
        [JsonPropertyName("ip_origen")] public string? IpOrigen { get; init; }
        [JsonPropertyName("estado")] public string Estado { get; init; } = "";
        [JsonPropertyName("creada_en")] public DateTime CreadaEn { get; init; }
    }

    private sealed class RespuestaRevision
    {
        // id de la revisión en sí, distinto del id del incidente.
        [JsonPropertyName("id")] public string Id { get; init; } = "";
        /// <summary>
        /// Review data is passed to SolicitudRevision as received; Tipo decides which approval
        /// route AprobarRevisionAsync uses.
        /// </summary>
        [JsonPropertyName("incidente_id")] public string IncidenteId { get; init; } = "";
        [JsonPropertyName("equipo_hwid")] public string EquipoHwid { get; init; } = "";
        // Restauracion o Eliminacion.
        [JsonPropertyName("tipo")] public string Tipo { get; init; } = "";
        [JsonPropertyName("estado")] public string Estado { get; init; } = "";
        [JsonPropertyName("pedida_en")] public DateTime PedidaEn { get; init; }
        // Datos del incidente para mostrar la solicitud: equipo, archivo,
        // gravedad y referencia de soporte.
        [JsonPropertyName("nombre_pc")] public string? NombrePc { get; init; }
        [JsonPropertyName("ruta_archivo_local")] public string? RutaArchivoLocal { get; init; }
        [JsonPropertyName("nivel_gravedad")] public string? NivelGravedad { get; init; }
        [JsonPropertyName("referencia_soporte")] public string? ReferenciaSoporte { get; init; }
    }

    private sealed class RespuestaCodigo
    {
        [JsonPropertyName("codigo")] public string Codigo { get; init; } = "";
        /// <summary>
        /// Expiry as deserialized; no time-zone conversion is applied here.
        /// </summary>
        [JsonPropertyName("expira_en")] public DateTime ExpiraEn { get; init; }
    }

    private sealed class PeticionRenombrar
    {
        /// <summary>
        /// The required keyword stops the object from being built without a name.
        /// </summary>
        [JsonPropertyName("nombre_pc")] public required string NombrePc { get; init; }
    }

    // El error del backend es { "mensaje": ... }.
    private sealed class RespuestaError
    {
        /// <summary>
        /// When mensaje is missing, it stays empty rather than null. The callers' ?? fallback
        /// covers only a null object, so an empty mensaje is passed on as the failure text.
        /// </summary>
        [JsonPropertyName("mensaje")] public string Mensaje { get; init; } = "";
    }
}
