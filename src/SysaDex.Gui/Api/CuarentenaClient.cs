/*
 * Wraps the server's quarantine endpoints for the window, turning every handled network, timeout
 * or JSON failure into a result value instead of an exception. ListarAsync fetches the list page
 * by page through PaginaAsync and keeps the last full list in _ultimaLista, so a later call can
 * skip the remaining pages when nothing seems to have changed. Single and batch restore or delete
 * calls all send the re-authentication token in an X-Reauth-Token header. Single calls go through
 * EnviarConReauthAsync, and batch calls go through EnviarLoteAsync, which also reads the done and
 * skipped counts.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui.Api;

/// <summary>
/// Cliente de los endpoints de cuarentena del servidor: /quarantine/*. Nunca lanza: un fallo de red,
/// de autenticación o del servidor se resume en un resultado que la ventana muestra sin romperse.
/// </summary>
public sealed class CuarentenaClient : IDisposable
{
    /// <summary>
    /// Sent as por_pagina on every page request. It is also the threshold ListarAsync uses to
    /// decide whether the cached shortcut is worth taking.
    /// </summary>
    private const int PorPaginaServidor = 100;
    /// <summary>
    /// Caps how many pages one listing requests. With 100 per page, at most 50,000 rows are
    /// gathered even if the server reports a larger total.
    /// </summary>
    private const int MaxPaginas = 500;

    private readonly HttpClient _http;

    // La última cuarentena entera que vimos, para no volver a pedir todas las páginas si no cambió.
    private volatile List<IncidenteCuarentena>? _ultimaLista;

    public CuarentenaClient(Uri baseUrl, TokenAlmacenado token)
    {
        // The handler built from the stored token authenticates every request. When the 15-second
        // timeout expires it surfaces as TaskCanceledException, which each method catches and
        // reports like a connection failure.
        _http = new HttpClient(new AutenticacionHandler(token)) { BaseAddress = baseUrl, Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Lista la cuarentena entera, página a página. Si el total y la primera detección coinciden con la
    /// última lista vista, la devuelve sin pedir las demás páginas.
    /// </summary>
    public async Task<CuarentenaActualizada> ListarAsync(CancellationToken ct = default)
    {
        try
        {
            var primera = await PaginaAsync(1, ct).ConfigureAwait(false);
            // A null first page counts as an empty quarantine. Total becomes 0, no rows are kept
            // and the page loop never runs.
            var total = primera?.Total ?? 0;
            var filas = primera?.Resultados ?? [];

            // The volatile field is read once into a local, so the check and the return use the
            // same list even if another call replaces it meanwhile.
            var ultima = _ultimaLista;
            // Only multi-page listings take the shortcut, because with 100 items or fewer the
            // first page already holds everything. Example: a cached list of 250 rows, a server
            // total of 250 and the same first id return the cached list without requesting pages 2
            // and 3.
            if (ultima != null && ultima.Count == total && total > PorPaginaServidor
                && filas.Count > 0 && ultima[0].Id == filas[0].Id)
            {
                // Mismo total y misma primera detección: se da por no cambiada.
                return new CuarentenaActualizada(ultima, null);
            }

            // Later pages are appended to the first page's list. Example: with a total of 250,
            // page 2 brings the count to 200 and page 3 brings it to 250, and then the condition
            // ends the loop.
            for (var pagina = 2; filas.Count < total && pagina <= MaxPaginas; pagina++)
            {
                var p = await PaginaAsync(pagina, ct).ConfigureAwait(false);
                // A null or empty page stops the loop early, so an overstated total does not
                // trigger requests all the way up to MaxPaginas.
                if (p is null || p.Resultados.Count == 0) break;
                filas.AddRange(p.Resultados);
            }

            var lista = filas.Select(r => new IncidenteCuarentena(
                r.Id, r.RutaArchivoLocal, r.NivelGravedad, r.MetodoDeteccion, r.ReferenciaSoporte, r.FechaDeteccion,
                r.ParaFicha())).ToList();
            // The cache is replaced only after a complete, successful listing. The failure path
            // below leaves the previous list in place.
            _ultimaLista = lista;
            return new CuarentenaActualizada(lista, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Registro.Escribir($"CuarentenaClient: no se pudo listar: {ex.Message}");
            return new CuarentenaActualizada([], "No se pudo consultar la cuarentena real. Revisa tu conexión.");
        }
    }

    /// <summary>
    /// GetFromJsonAsync throws HttpRequestException on a non-success status. An error on any page
    /// therefore abandons the whole listing and ends in the catch of ListarAsync.
    /// </summary>
    private Task<RespuestaLista?> PaginaAsync(int pagina, CancellationToken ct) =>
        _http.GetFromJsonAsync<RespuestaLista>($"/quarantine?pagina={pagina}&por_pagina={PorPaginaServidor}", ct);

    /// <summary>
    /// Restore sends the body built by ConfirmacionAmenaza, while EliminarAsync sends none. The id
    /// is escaped so that it stays a single path segment.
    /// </summary>
    public Task<(bool Ok, string Mensaje)> RestaurarAsync(
        string incidenteId, string reauthToken, CancellationToken ct = default)
        => EnviarConReauthAsync(HttpMethod.Post, $"/quarantine/{Uri.EscapeDataString(incidenteId)}/restore",
            reauthToken, ct, ConfirmacionAmenaza.Cuerpo());

    public Task<(bool Ok, string Mensaje)> EliminarAsync(
        string incidenteId, string reauthToken, CancellationToken ct = default)
        => EnviarConReauthAsync(HttpMethod.Delete, $"/quarantine/{Uri.EscapeDataString(incidenteId)}",
            reauthToken, ct);

    /// <summary>
    /// Both batch calls post their ids as incidente_ids. The restore batch also sends
    /// es_falso_positivo_seguro and modo as fixed values.
    /// </summary>
    public Task<ResultadoLoteCuarentena> RestaurarLoteAsync(
        IReadOnlyList<string> incidenteIds, string reauthToken, CancellationToken ct = default)
        => EnviarLoteAsync("/quarantine/lote/restaurar", reauthToken,
            JsonContent.Create(new { incidente_ids = incidenteIds, es_falso_positivo_seguro = true, modo = 1 }), ct);

    public Task<ResultadoLoteCuarentena> EliminarLoteAsync(
        IReadOnlyList<string> incidenteIds, string reauthToken, CancellationToken ct = default)
        => EnviarLoteAsync("/quarantine/lote/eliminar", reauthToken,
            JsonContent.Create(new { incidente_ids = incidenteIds }), ct);

    private async Task<ResultadoLoteCuarentena> EnviarLoteAsync(
        string ruta, string reauthToken, HttpContent contenido, CancellationToken ct)
    {
        try
        {
            // Disposing the request also disposes the content passed in, so each HttpContent
            // serves a single send.
            using var peticion = new HttpRequestMessage(HttpMethod.Post, ruta) { Content = contenido };
            peticion.Headers.Add("X-Reauth-Token", reauthToken);
            using var resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                var respuesta = await resp.Content.ReadFromJsonAsync<RespuestaLote>(ct).ConfigureAwait(false);
                // A missing body yields 0 for both counts, and any negative count the server sends
                // is raised to 0.
                return new ResultadoLoteCuarentena(
                    true, null, Math.Max(0, respuesta?.Hechos ?? 0), Math.Max(0, respuesta?.Omitidos ?? 0));
            }
            // A blank or absent mensaje falls back to the generic text, so the window always has
            // something to show.
            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            return new ResultadoLoteCuarentena(false, error?.Mensaje is { Length: > 0 }
                ? error.Mensaje : "No se pudo completar la acción.", 0, 0);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Registro.Escribir($"CuarentenaClient: fallo en {ruta}: {ex.Message}");
            return new ResultadoLoteCuarentena(false, "No se pudo conectar con el servidor.", 0, 0);
        }
    }

    /// <summary>
    /// Shared by RestaurarAsync and EliminarAsync. Any success status is reported as done without
    /// reading the response body.
    /// </summary>
    private async Task<(bool Ok, string Mensaje)> EnviarConReauthAsync(
        HttpMethod metodo, string ruta, string reauthToken, CancellationToken ct, HttpContent? contenido = null)
    {
        try
        {
            using var peticion = new HttpRequestMessage(metodo, ruta) { Content = contenido };
            peticion.Headers.Add("X-Reauth-Token", reauthToken);
            using var resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
                return (true, "Hecho.");
            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            return (false, error?.Mensaje is { Length: > 0 } ? error.Mensaje : "No se pudo completar la acción.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Registro.Escribir($"CuarentenaClient: fallo de red en {ruta}: {ex.Message}");
            return (false, "No se pudo conectar con el servidor.");
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Shape of one page: the server's overall total plus that page's rows. Both keep their
    /// defaults when the server omits them.
    /// </summary>
    private sealed class RespuestaLista
    {
        [JsonPropertyName("total")] public int Total { get; init; }
        [JsonPropertyName("resultados")] public List<RespuestaIncidente> Resultados { get; init; } = [];
    }

    /// <summary>
    /// Proyección de un incidente de cuarentena del servidor: los campos que la vista y la ficha enseñan.
    /// </summary>
    private sealed class RespuestaIncidente
    {
        [JsonPropertyName("id")] public string Id { get; init; } = "";
        [JsonPropertyName("ruta_archivo_local")] public string RutaArchivoLocal { get; init; } = "";
        [JsonPropertyName("referencia_soporte")] public string ReferenciaSoporte { get; init; } = "";
        [JsonPropertyName("nivel_gravedad")] public string NivelGravedad { get; init; }
        [JsonPropertyName("metodo_deteccion")] public string MetodoDeteccion { get; init; }
        [JsonPropertyName("fecha_deteccion")] public DateTime FechaDeteccion { get; init; }
        [JsonPropertyName("hash_sha256")] public string HashSha256 { get; init; }
        [JsonPropertyName("equipo_hwid")] public string EquipoHwid { get; init; }
        [JsonPropertyName("accion_tomada")] public string AccionTomada { get; init; }
        [JsonPropertyName("proceso_padre")] public string ProcesoPadre { get; init; }
        [JsonPropertyName("usuario_windows")] public string UsuarioWindows { get; init; }
        [JsonPropertyName("direccion_ip_origen")] public string DireccionIpOrigen { get; init; }
        [JsonPropertyName("dominio_origen")] public string DominioOrigen { get; init; }
        [JsonPropertyName("url_descarga")] public string UrlDescarga { get; init; }
        [JsonPropertyName("fecha_descarga")] public DateTime? FechaDescarga { get; init; }
        [JsonPropertyName("fecha_ejecucion")] public DateTime? FechaEjecucion { get; init; }
        [JsonPropertyName("tamano_bytes")] public long? TamanoBytes { get; init; }
        [JsonPropertyName("entropia")] public double? Entropia { get; init; }
        [JsonPropertyName("tipo_amenaza")] public string TipoAmenaza { get; init; }
        [JsonPropertyName("familia")] public string Familia { get; init; }

        /// <summary>
        /// Gathers the detail-only fields into the DatosFicha that travels with each
        /// IncidenteCuarentena built in ListarAsync.
        /// </summary>
        public DatosFicha ParaFicha() => new(HashSha256, EquipoHwid, AccionTomada, ProcesoPadre,
            UsuarioWindows, DireccionIpOrigen, DominioOrigen, UrlDescarga, FechaDescarga, FechaEjecucion,
            TamanoBytes, Entropia, TipoAmenaza, Familia);
    }

    private sealed class RespuestaError
    {
        [JsonPropertyName("mensaje")] public string Mensaje { get; init; } = "";
    }

    private sealed class RespuestaLote
    {
        [JsonPropertyName("hechos")] public int Hechos { get; init; }
        [JsonPropertyName("omitidos")] public int Omitidos { get; init; }
    }
}
