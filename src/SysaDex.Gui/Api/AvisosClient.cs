using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui.Api;

/// <summary>
/// Cliente de los avisos remotos. Consulta el endpoint GET /avisos del servidor, autenticado con el token de la sesión.
/// Traduce el JSON a las entradas planas AvisoGeneral y AvisoDeCuenta que pinta el modelo del panel.
///
/// Si la red o la respuesta fallan, registra la causa y devuelve avisos vacíos con un mensaje seguro.
/// Así el panel sigue arrancando.
/// </summary>
public sealed class AvisosClient : IDisposable
{
    private readonly HttpClient _http;

    /// <param name="baseUrl">URL base de la API.</param>
    /// <param name="token">Token de sesión; el cliente HTTP añade la cabecera Authorization con su access token.</param>
    public AvisosClient(Uri baseUrl, TokenAlmacenado token)
    {
        // An HttpClient built over a handler disposes that handler with itself, so Dispose
        // releases the whole chain. Hitting the 15 s timeout throws TaskCanceledException, which
        // ObtenerAsync catches.
        _http = new HttpClient(new AutenticacionHandler(token))
        {
            BaseAddress = baseUrl,
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>Consulta los avisos del usuario autenticado. Devuelve un resultado con avisos vacíos
    /// y un mensaje si la llamada falla.</summary>
    public async Task<AvisosServidorActualizados> ObtenerAsync(CancellationToken ct = default)
    {
        try
        {
            // GetFromJsonAsync throws HttpRequestException on a non-success status, so server
            // errors also end in the catch. A literal null body returns null, hence the
            // null-conditional reads.
            var respuesta = await _http.GetFromJsonAsync<Respuesta>("/avisos", ct).ConfigureAwait(false);
            // The cap applies to what the server sent, before mapping. Missing text fields become
            // "", so the panel never receives null strings; only Accion may stay null.
            var generales = (respuesta?.Generales ?? new List<General>())
                .Take(AvisosCampana.MaxGeneralesServidor)
                .Select(g => new AvisoGeneral(g.Id ?? "", g.Tipo ?? "", g.Titulo ?? "", g.Texto ?? "", g.Accion))
                .ToList();
            // Fecha is not nullable: a missing "fecha" reads as DateTime.MinValue, and a JSON null
            // throws JsonException, which empties both lists.
            var deCuenta = (respuesta?.Cuenta ?? new List<Cuenta>())
                .Take(AvisosCampana.MaxCuentaServidor)
                .Select(c => new AvisoDeCuenta(c.Id ?? "", c.Tipo ?? "", c.Fecha))
                .ToList();
            // A null message marks success.
            return new AvisosServidorActualizados(generales, deCuenta, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Cancelling ct also lands here as TaskCanceledException, so the caller gets the
            // fallback result instead of an exception.
            Registro.Escribir($"AvisosClient: no se pudieron consultar los avisos: {ex.Message}");
            return new AvisosServidorActualizados(Array.Empty<AvisoGeneral>(), Array.Empty<AvisoDeCuenta>(),
                "No se pudieron consultar los avisos.");
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>Forma del cuerpo de GET /avisos: dos listas que se leen como opcionales.</summary>
    private sealed class Respuesta
    {
        [JsonPropertyName("generales")]
        public List<General>? Generales { get; init; }

        [JsonPropertyName("cuenta")]
        public List<Cuenta>? Cuenta { get; init; }
    }

    /// <summary>Forma de un aviso general recibido por la API.</summary>
    private sealed class General
    {
        [JsonPropertyName("id")]
        public string? Id { get; init; }

        [JsonPropertyName("tipo")]
        public string? Tipo { get; init; }

        [JsonPropertyName("titulo")]
        public string? Titulo { get; init; }

        [JsonPropertyName("texto")]
        public string? Texto { get; init; }

        [JsonPropertyName("accion")]
        public string? Accion { get; init; }
    }

    /// <summary>Forma de un aviso de cuenta recibido por la API.</summary>
    private sealed class Cuenta
    {
        [JsonPropertyName("id")]
        public string? Id { get; init; }

        [JsonPropertyName("tipo")]
        public string? Tipo { get; init; }

        [JsonPropertyName("fecha")]
        public DateTime Fecha { get; init; }
    }
}
