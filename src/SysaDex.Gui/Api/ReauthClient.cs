using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace SysaDex.Gui.Api;

/// <summary>
/// Cliente HTTP de reautenticación en dos pasos (credencial 2c → reauth_token).
/// El cuerpo y los errores los JSON que consume y devuelve el backend.
/// </summary>
public sealed class ReauthClient(Uri baseUrl, TokenAlmacenado token) : IDisposable
{
    /// <summary>
    /// Each client owns its HttpClient, wrapped in AutenticacionHandler. When the 15-second timeout
    /// expires it surfaces as a TaskCanceledException, which IntentarAsync and
    /// PedirCodigoPorCorreoAsync catch and turn into a result instead of an exception.
    /// </summary>
    private readonly HttpClient _http = new(new AutenticacionHandler(token))
    {
        BaseAddress = baseUrl,
        Timeout = TimeSpan.FromSeconds(15),
    };

    private sealed class PeticionReauth
    {
        [JsonPropertyName("accion")] public required string Accion { get; init; }
        /// <summary>
        /// The codes default to empty strings, so the first step sends "" rather than null for both
        /// fields.
        /// </summary>
        [JsonPropertyName("codigo_totp")] public string CodigoTotp { get; init; } = "";
        [JsonPropertyName("codigo_correo")] public string CodigoCorreo { get; init; } = "";
    }

    private sealed class RespuestaReauth
    {
        [JsonPropertyName("reauth_token")] public string ReauthToken { get; init; } = "";
    }

    private sealed class RespuestaError
    {
        [JsonPropertyName("codigo")] public string Codigo { get; init; } = "";
        [JsonPropertyName("mensaje")] public string Mensaje { get; init; } = "";
    }

    private sealed class PeticionEmailCode
    {
        /// <summary>
        /// This is a separate body from PeticionReauth because the email-code route only takes the
        /// action.
        /// </summary>
        [JsonPropertyName("accion")] public required string Accion { get; init; }
    }

    /// <summary>
    /// Primer paso: el servidor indica qué código pide (TOTP_REQUERIDO o CODIGO_REQUERIDO).
    /// Se manda un código vacío a propósito para que el backend responda con ese aviso.
    /// </summary>
    public Task<ResultadoReauth> PreguntarPrimerPasoAsync
    (
        string accion, CancellationToken ct = default
    ) => IntentarAsync(accion, codigoTotp: "", codigoCorreo: "", ct);

    /// <summary>
    /// Con los códigos (TOTP + correo) puestos, el servidor devuelve el
    /// `reauth_token`. Cualquier error que no sea la falta de un código se
    /// devuelve tal cual, para mostrarlo.
    /// </summary>
    public Task<ResultadoReauth> ConfirmarAsync
    (
        string accion, string codigoTotp, string codigoCorreo, CancellationToken ct = default
    ) => IntentarAsync(accion, codigoTotp, codigoCorreo, ct);

    private async Task<ResultadoReauth> IntentarAsync
    (
        string accion,
        string codigoTotp,
        string codigoCorreo,
        CancellationToken ct
    )
    {
        try
        {
            using HttpResponseMessage resp = await _http.PostAsJsonAsync
            (
                "/users/reauth",
                new PeticionReauth
                {
                    Accion = accion,
                    CodigoTotp = codigoTotp,
                    CodigoCorreo = codigoCorreo,
                },
                ct
            ).ConfigureAwait(false);

            // A 2xx response counts only if it carries a non-empty reauth_token. A null body or an
            // empty token is reported as Error, never as success.
            if (resp.IsSuccessStatusCode)
            {
                RespuestaReauth? datos = await resp.Content.ReadFromJsonAsync<RespuestaReauth>(ct).ConfigureAwait(false);
                return datos != null && !string.IsNullOrEmpty(datos.ReauthToken)
                    ? new ResultadoReauth(SiguientePasoReauth.NingunoExitoso, datos.ReauthToken, null)
                    : new ResultadoReauth
                    (
                        SiguientePasoReauth.Error, null, "El servidor no devolvió una verificación válida."
                    );
            }

            // The error code decides the next step. A body that is not JSON throws JsonException,
            // which lands in the catch below.
            RespuestaError? error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            // A literal JSON null body leaves error null and falls to the default arm with the
            // generic message.
            return error?.Codigo switch
            {
                "TOTP_REQUERIDO" => new ResultadoReauth(SiguientePasoReauth.PedirTotp, null, error.Mensaje),
                "CODIGO_REQUERIDO" => new ResultadoReauth(SiguientePasoReauth.PedirCodigoCorreo, null, error.Mensaje),
                _ => new ResultadoReauth
                (
                    SiguientePasoReauth.Error,
                    null,
                    error?.Mensaje ?? "No se pudo verificar tu identidad."
                ),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // TaskCanceledException covers both the timeout and cancellation through ct. Either
            // way it is logged and returned as Error, not rethrown.
            Registro.Escribir($"ReauthClient: no se pudo contactar al backend: {ex.Message}");
            return new ResultadoReauth(SiguientePasoReauth.Error, null, "No se pudo conectar con el servidor.");
        }
    }

    /// <summary>
    /// Pide al backend mandar el código de un solo uso por correo.
    /// Devuelve true si el código se envió, o el motivo si no.
    /// </summary>
    public async Task<(bool Enviado, string? Motivo)> PedirCodigoPorCorreoAsync
    (
        string accion, CancellationToken ct = default
    )
    {
        try
        {
            using HttpResponseMessage resp = await _http.PostAsJsonAsync
            (
                "/users/reauth/email-code",
                new PeticionEmailCode { Accion = accion },
                ct
            ).ConfigureAwait(false);

            // On success the response body is not read.
            if (resp.IsSuccessStatusCode)
                return (true, null);

            RespuestaError? error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            return (false, error?.Mensaje ?? "No se pudo enviar el código.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir($"ReauthClient: no se pudo pedir el código por correo: {ex.Message}");
            return (false, "No se pudo conectar con el servidor.");
        }
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
