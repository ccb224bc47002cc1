using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui.Api;

/// <summary>
/// Cliente de los tickets de soporte. Habla con el backend para listar los tickets propios (GET /support/tickets).
/// También envía uno nuevo (POST /support/tickets). La identidad la aporta el token de la sesión.
/// Si la red o el servidor fallan, devuelve el resultado con un mensaje seguro para que la pantalla informe en vez de romperse.
///
/// En las respuestas de error también se lee el cuerpo: ahí el servidor explica por qué no se pudo crear el ticket.
/// </summary>
public sealed class AyudaClient : IDisposable
{
    private readonly HttpClient _http;

    /// <param name="baseUrl">URL base de la API.</param>
    /// <param name="token">Token de sesión; el cliente HTTP añade la cabecera Authorization con su access token.</param>
    public AyudaClient(Uri baseUrl, TokenAlmacenado token)
    {
        _http = new HttpClient(new AutenticacionHandler(token))
        {
            BaseAddress = baseUrl,
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>Los tickets de soporte del usuario. Devuelve una lista vacía con un mensaje si la llamada falla.</summary>
    public async Task<TicketsActualizados> ListarAsync(CancellationToken ct = default)
    {
        try
        {
            // A non-success status throws inside GetFromJsonAsync and ends in the catch, as in the
            // avisos client.
            var respuesta = await _http.GetFromJsonAsync<RespuestaLista>("/support/tickets", ct).ConfigureAwait(false);
            // There is no limit on the count here. Resultados defaults to an empty list only when
            // the key is absent; "resultados": null still arrives as null.
            var tickets = (respuesta?.Resultados ?? new List<RespuestaTicket>())
                .Select(r => new TicketSoporte(r.Id, r.Caso, r.Tema, r.Mensaje, r.Estado, r.CreadoEn))
                .ToList();
            return new TicketsActualizados(tickets, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir($"AyudaClient: no se pudo listar los tickets: {ex.Message}");
            return new TicketsActualizados(Array.Empty<TicketSoporte>(), "No se pudieron consultar tus tickets reales. Revisa tu conexión.");
        }
    }

    /// <summary>
    /// Envía un ticket nuevo. Devuelve el éxito y el texto a mostrar.
    /// Si va bien, es la confirmación con la referencia del caso; si el servidor lo rechaza, es el mensaje que envía.
    /// Si no hay conexión, lo indica para que se pueda reintentar luego.
    /// </summary>
    public async Task<(bool Exito, string Mensaje)> CrearTicketAsync(string tema, string mensaje, CancellationToken ct = default)
    {
        try
        {
            // Unlike GetFromJsonAsync, PostAsJsonAsync does not throw on an error status, so the
            // status is checked below.
            using var resp = await _http.PostAsJsonAsync(
                "/support/tickets",
                new PeticionCrearTicket { Tema = tema, Mensaje = mensaje },
                ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                RespuestaTicket? ok = null;
                // Sin cuerpo JSON (un 204, por ejemplo) el ticket se creó igual.
                try { ok = await resp.Content.ReadFromJsonAsync<RespuestaTicket>(ct).ConfigureAwait(false); }
                catch (System.Text.Json.JsonException) { }
                // Only a parsed body adds the case reference; any other success reads just
                // "Enviado."
                return (true, ok is not null ? $"Enviado. Tu referencia: {ok.Caso}." : "Enviado.");
            }
            // An empty or non-JSON error body throws JsonException here, and the outer catch
            // reports it as a connection failure.
            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            // A null, missing or empty "mensaje" falls back to the generic text.
            return (false, error?.Mensaje is { Length: > 0 } ? error.Mensaje : "No se pudo enviar el mensaje.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir($"AyudaClient: fallo de red al crear el ticket: {ex.Message}");
            return (false, "No se pudo conectar con el servidor.");
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>Cuerpo que se envía a POST /support/tickets.</summary>
    private sealed class PeticionCrearTicket
    {
        [JsonPropertyName("tema")]
        public required string Tema { get; init; }

        [JsonPropertyName("mensaje")]
        public required string Mensaje { get; init; }
    }

    /// <summary>Un ticket como lo devuelve el servidor en GET y en POST.</summary>
    private sealed class RespuestaTicket
    {
        [JsonPropertyName("id")]
        public string Id { get; init; } = "";

        [JsonPropertyName("caso")]
        public string Caso { get; init; } = "";

        [JsonPropertyName("tema")]
        public string Tema { get; init; } = "";

        [JsonPropertyName("mensaje")]
        public string Mensaje { get; init; } = "";

        [JsonPropertyName("estado")]
        public string Estado { get; init; } = "";

        /// <summary>
        /// Kept as the server's string; nothing here parses it.
        /// </summary>
        [JsonPropertyName("creado_en")]
        public string CreadoEn { get; init; } = "";
    }

    /// <summary>Cuerpo de GET /support/tickets: la lista va dentro de "resultados".</summary>
    private sealed class RespuestaLista
    {
        [JsonPropertyName("resultados")]
        public List<RespuestaTicket> Resultados { get; init; } = new();
    }

    /// <summary>Cuerpo de error del servidor; solo interesa el mensaje.</summary>
    private sealed class RespuestaError
    {
        [JsonPropertyName("mensaje")]
        public string Mensaje { get; init; } = "";
    }
}
