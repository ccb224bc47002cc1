/*
 * Sends requests that tell the server to stop flagging detections on an enrolled machine, for
 * either one SHA-256 hash or many at once. Both calls post to the same omisiones path with the
 * detection method fixed to Firma and no_volver_a_avisar set. They differ only in carrying
 * hash_sha256 or hashes_sha256. Each attaches the re-authentication token as X-Reauth-Token and
 * returns an ok flag plus a message for the technician.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui.Api;

/// <summary>
/// Cliente de los endpoints de escaneo sobre un equipo inscrito: /equipos/{hwid}/scan/*. Nunca lanza.
/// </summary>
public sealed class EscaneoClient : IDisposable
{
    private readonly HttpClient _http;

    public EscaneoClient(Uri baseUrl, TokenAlmacenado token)
    {
        // El token y la cabecera de autenticación los pone el manejador, no quien llama.
        _http = new HttpClient(new AutenticacionHandler(token)) { BaseAddress = baseUrl, Timeout = TimeSpan.FromSeconds(15) };
    }

    /// Pide omitir; dice si se hizo, y si no, por qué, para enseñárselo al técnico.
    public async Task<(bool Ok, string Mensaje)> OmitirAsync(
        string hwid, string hashSha256, string reauthToken, CancellationToken ct = default)
    {
        try
        {
            // The hwid is escaped so that it stays one path segment under /equipos.
            using var peticion = new HttpRequestMessage(
                HttpMethod.Post, $"/equipos/{Uri.EscapeDataString(hwid)}/scan/omisiones")
            {
                Content = JsonContent.Create(new PeticionOmitir { HashSha256 = hashSha256, MetodoDeteccion = "Firma", NoVolverAAvisar = true }),
            };
            // The caller supplies the re-auth token on each call, while the handler adds the
            // regular authentication.
            peticion.Headers.Add("X-Reauth-Token", reauthToken);
            using var resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
                return (true, "Omitida. No volverá a avisar para este archivo.");
            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            // Only a null error object or a null mensaje uses the fallback text. An error body
            // without mensaje deserializes to the empty default and is returned as is.
            return (false, error?.Mensaje ?? "No se pudo omitir la detección.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Registro.Escribir($"EscaneoClient: fallo de red al omitir: {ex.Message}");
            return (false, "No se pudo conectar con el servidor.");
        }
    }

    /// Omite varias detecciones en una sola llamada de red. Dice si el lote se aceptó entero.
    public async Task<(bool Ok, string Mensaje)> OmitirLoteAsync(
        string hwid, IReadOnlyList<string> hashesSha256, string reauthToken, CancellationToken ct = default)
    {
        try
        {
            // Same endpoint as OmitirAsync. The list property name in PeticionOmitirLote is what
            // tells the two bodies apart.
            using var peticion = new HttpRequestMessage(
                HttpMethod.Post, $"/equipos/{Uri.EscapeDataString(hwid)}/scan/omisiones")
            {
                Content = JsonContent.Create(new PeticionOmitirLote
                {
                    HashesSha256 = hashesSha256,
                    MetodoDeteccion = "Firma",
                    NoVolverAAvisar = true,
                }),
            };
            peticion.Headers.Add("X-Reauth-Token", reauthToken);
            using var resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
                return (true, $"Omitidas {hashesSha256.Count}. No volverá a avisar para esos archivos.");
            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            return (false, error?.Mensaje ?? "No se pudieron omitir las detecciones.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Registro.Escribir($"EscaneoClient: fallo de red al omitir en lote: {ex.Message}");
            return (false, "No se pudo conectar con el servidor.");
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Mismo cuerpo que PeticionOmitir, con varios hashes.
    /// </summary>
    private sealed class PeticionOmitirLote
    {
        /// <summary>
        /// Declared required, so the object initializer must always set the list before it is
        /// serialized.
        /// </summary>
        [JsonPropertyName("hashes_sha256")] public required IReadOnlyList<string> HashesSha256 { get; init; }
        [JsonPropertyName("metodo_deteccion")] public string MetodoDeteccion { get; init; } = "";
        [JsonPropertyName("no_volver_a_avisar")] public bool NoVolverAAvisar { get; init; }
    }

    private sealed class PeticionOmitir
    {
        [JsonPropertyName("hash_sha256")] public required string HashSha256 { get; init; }
        [JsonPropertyName("metodo_deteccion")] public string MetodoDeteccion { get; init; } = "";
        [JsonPropertyName("no_volver_a_avisar")] public bool NoVolverAAvisar { get; init; }
    }

    /// <summary>
    /// Holds only the server's mensaje field. It defaults to empty when the field is missing.
    /// </summary>
    private sealed class RespuestaError
    {
        [JsonPropertyName("mensaje")] public string Mensaje { get; init; } = "";
    }
}

/// <summary>Resultado acotado de operar la cuarentena por lote.</summary>
public sealed record ResultadoLoteCuarentena(bool Exito, string Error, int Hechos, int Omitidos);
