using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysaDex.Gui.Auth;

/// <summary>
/// Cliente HTTP de lo que se hace sin sesión (o para cerrarla): inicio de sesión con su segundo
/// factor o su código por correo, registro y verificación del correo, recuperación de la
/// contraseña, y renovación y cierre de la sesión (/auth/*). Nunca lanza salvo al cerrar sesión:
/// un fallo de red o del servidor se resume en el resultado, con el texto a mostrar.
/// </summary>
public sealed class AuthClient : IDisposable
{
    /// <summary>La versión de esta app, la que acompaña a la aceptación de los términos.</summary>
    public static readonly string VersionApp = typeof(AuthClient).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The one text for every network, timeout or unreadable-body failure, so exception messages
    /// only reach the log.
    /// </summary>
    private const string SinConexion = "No se pudo conectar con el servidor.";

    private readonly HttpClient _http;

    public AuthClient(Uri urlBase)
    {
        // Routes start with "/", so they resolve against the host root and any path inside urlBase
        // is dropped. When the 15-second timeout runs out, HttpClient throws
        // TaskCanceledException, which the catch blocks turn into SinConexion, or into ErrorDeRed
        // on refresh.
        _http = new HttpClient { BaseAddress = urlBase, Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// Inicia sesión. Sin segundo factor, si la cuenta tiene app autenticadora el resultado lo pide
    /// (<see cref="ResultadoLogin.RequiereCodigoMfa"/>); si no la tiene, el servidor manda un código
    /// al correo (<see cref="ResultadoLogin.CodigoCorreo"/>). Repetirlo sin código es pedir que se reenvíe.
    /// </summary>
    public async Task<ResultadoLogin> IniciarSesionAsync(string correo, string clave, string codigoTotp = "",
        string codigoRespaldo = "", string codigoCorreo = "")
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync("/auth/login", new PeticionLogin
            {
                Correo = correo, Clave = clave, CodigoTotp = codigoTotp, CodigoRespaldo = codigoRespaldo,
                CodigoCorreo = codigoCorreo, VersionApp = VersionApp,
            }).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                var tokens = await resp.Content.ReadFromJsonAsync<RespuestaTokens>().ConfigureAwait(false);
                // Both tokens must be non-empty. A success status whose body lacks either of them,
                // or is JSON null, counts as a failed login rather than a half-open session.
                return tokens is { AccessToken.Length: > 0, RefreshToken.Length: > 0 }
                    ? new ResultadoLogin(true, null, null, tokens.AccessToken, tokens.RefreshToken, tokens.ExpiresIn)
                    : new ResultadoLogin(false, null, "El servidor no devolvió una sesión válida.", null, null, 0);
            }

            // A body that is empty or not JSON (a proxy's HTML page, for example) throws
            // JsonException. That is caught below and reported as SinConexion, not as the server's
            // refusal.
            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>().ConfigureAwait(false);
            // Only this code comes with the masked address and the two time limits. CodigoDeCorreo
            // is built only for it, so its presence alone tells the window to show the
            // emailed-code step.
            var pedido = error?.Codigo == "CODIGO_CORREO_REQUERIDO"
                ? new CodigoDeCorreo(error.Correo, error.VenceEnSegundos, error.ReenvioEnSegundos)
                : null;
            // When the body is JSON null, Codigo and Mensaje are null and the caller falls back to
            // its own text. "MFA_REQUERIDO" is the only code that sets RequiereCodigoMfa.
            return new ResultadoLogin(false, error?.Codigo, error?.Mensaje, null, null, 0,
                error?.Codigo == "MFA_REQUERIDO", pedido);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Registro.Escribir("AuthClient: no se pudo iniciar sesión: " + ex.Message);
            return new ResultadoLogin(false, null, SinConexion, null, null, 0);
        }
    }

    /// <summary>Crea la cuenta; el servidor manda un código de 6 dígitos para verificar el correo.</summary>
    public async Task<ResultadoRegistro> RegistrarAsync(string usuario, string correo, string clave,
        bool aceptaTerminos, bool aceptaPrivacidad)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync("/auth/register", new PeticionRegistro
            {
                Usuario = usuario, Correo = correo, Clave = clave, AceptaTerminos = aceptaTerminos,
                AceptaPrivacidad = aceptaPrivacidad, VersionApp = VersionApp,
            }).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                var datos = await resp.Content.ReadFromJsonAsync<RespuestaRegistro>().ConfigureAwait(false);
                // Success does not depend on the body: UsuarioId stays null if the field is
                // missing.
                return new ResultadoRegistro(true, "", null, datos?.UsuarioId);
            }

            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>().ConfigureAwait(false);
            // Codigo is "" when the body has none, so MostrarErrorRegistro falls through to the
            // general notice.
            return new ResultadoRegistro(false, error?.Codigo ?? "", Texto(error, "No se pudo completar el registro."), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Registro.Escribir("AuthClient: no se pudo registrar: " + ex.Message);
            return new ResultadoRegistro(false, "", SinConexion, null);
        }
    }

    /// <summary>Comprueba el código que llegó al correo tras el registro.</summary>
    public Task<ResultadoVerificacion> VerificarCorreoAsync(string correo, string codigo)
        => EnviarAsync("/auth/verify-email", new PeticionCodigo { Correo = correo, Codigo = codigo },
            "El código no es válido o ha expirado.");

    /// <summary>Pide que se vuelva a mandar el código de verificación del correo.</summary>
    public Task<ResultadoVerificacion> ReenviarCodigoAsync(string correo)
        => EnviarAsync("/auth/resend-code", new PeticionCorreo { Correo = correo }, "No se pudo pedir un código nuevo.");

    /// <summary>Pide el código de recuperación de la contraseña (llega si el correo es de una cuenta).</summary>
    public Task<ResultadoVerificacion> PedirRecuperacionAsync(string correo)
        => EnviarAsync("/auth/password/forgot", new PeticionCorreo { Correo = correo }, "No se pudo pedir el código.");

    /// <summary>Comprueba el código de recuperación y, si la cuenta lo tiene, su segundo factor.</summary>
    public Task<ResultadoRecuperacion> VerificarRecuperacionAsync(string correo, string codigo, string codigoMfa)
        => RecuperacionAsync("/auth/password/verify", new PeticionRecuperacion
        {
            Correo = correo, Codigo = codigo, CodigoMfa = codigoMfa,
        });

    /// <summary>Pone la contraseña nueva con el código de recuperación ya comprobado.</summary>
    public Task<ResultadoRecuperacion> RestablecerAsync(string correo, string codigo, string claveNueva, string segundoFactor)
        => RecuperacionAsync("/auth/password/reset", new PeticionRestablecer
        {
            Correo = correo, Codigo = codigo, ClaveNueva = claveNueva, SegundoFactor = segundoFactor,
        });

    /// <summary>
    /// Renueva la sesión con el refresh token (que el servidor rota). <see cref="ResultadoRefresco.ErrorDeRed"/>
    /// distingue «sin conexión» (o una pasarela caída) de «token rechazado».
    /// </summary>
    public async Task<ResultadoRefresco> RefrescarAsync(string refreshToken, CancellationToken ct = default)
    {
        try
        {
            // Cancelling ct also surfaces as TaskCanceledException, so a cancelled refresh is
            // reported as ErrorDeRed, not as a rejected token.
            using var resp = await _http.PostAsJsonAsync("/auth/refresh", new PeticionRefresco { RefreshToken = refreshToken }, ct)
                .ConfigureAwait(false);
            // Any 4xx leaves ErrorDeRed false, meaning the token was refused and the saved session
            // should not be retried.
            if (!resp.IsSuccessStatusCode)
            {
                // Un 5xx no dice nada del token: se trata como falta de red y se reintenta.
                return new ResultadoRefresco(false, null, null, 0, (int)resp.StatusCode >= 500);
            }

            var tokens = await resp.Content.ReadFromJsonAsync<RespuestaTokens>(ct).ConfigureAwait(false);
            return tokens is { AccessToken.Length: > 0, RefreshToken.Length: > 0 }
                ? new ResultadoRefresco(true, tokens.AccessToken, tokens.RefreshToken, tokens.ExpiresIn)
                : new ResultadoRefresco(false, null, null, 0);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Registro.Escribir("AuthClient: no se pudo renovar la sesión: " + ex.Message);
            return new ResultadoRefresco(false, null, null, 0, ErrorDeRed: true);
        }
        catch (JsonException)
        {
            // An unreadable success body is treated like a rejected token, not as a network fault,
            // so it is not retried.
            return new ResultadoRefresco(false, null, null, 0);
        }
    }

    /// <summary>Cierra la sesión de ese access token en el servidor. Los fallos de red llegan al llamador.</summary>
    public async Task CerrarSesionAsync(string? accessToken, CancellationToken ct = default)
    {
        // Without a token the request goes out with no Authorization header at all.
        using var peticion = new HttpRequestMessage(HttpMethod.Post, "/auth/logout");
        if (!string.IsNullOrEmpty(accessToken))
        {
            peticion.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        // Nothing is caught here: network errors and timeouts reach the caller, unlike every other
        // method of this class.
        using var resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
        // A non-success status is only logged; the caller does not learn that the server refused.
        if (!resp.IsSuccessStatusCode)
        {
            Registro.Escribir($"AuthClient: el servidor respondió {(int)resp.StatusCode} al cerrar sesión.");
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// A missing, null or empty mensaje falls back to porDefecto, so the user never sees a blank
    /// notice.
    /// </summary>
    private static string Texto(RespuestaError? error, string porDefecto) =>
        error?.Mensaje is { Length: > 0 } mensaje ? mensaje : porDefecto;

    private async Task<ResultadoVerificacion> EnviarAsync(string ruta, object cuerpo, string porDefecto)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync(ruta, cuerpo).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                return new ResultadoVerificacion(true, null);
            }
            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>().ConfigureAwait(false);
            return new ResultadoVerificacion(false, Texto(error, porDefecto));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Registro.Escribir($"AuthClient: fallo en {ruta}: {ex.Message}");
            return new ResultadoVerificacion(false, SinConexion);
        }
    }

    private async Task<ResultadoRecuperacion> RecuperacionAsync(string ruta, object cuerpo)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync(ruta, cuerpo).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                return new ResultadoRecuperacion(PasoRecuperacion.Listo, null);
            }
            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>().ConfigureAwait(false);
            // These strings must match the backend's codes exactly. Any unknown or missing code
            // becomes Error and shows the server's message or the default.
            var paso = error?.Codigo switch
            {
                "REQUIERE_2FA" => PasoRecuperacion.Requiere2FA,
                "SEGUNDO_FACTOR_INVALIDO" => PasoRecuperacion.SegundoFactorInvalido,
                "CODIGO_INVALIDO" => PasoRecuperacion.CodigoInvalido,
                "PASSWORD_INVALIDA" => PasoRecuperacion.ContrasenaInvalida,
                "PASSWORD_REUTILIZADA" => PasoRecuperacion.ContrasenaReutilizada,
                "DEMASIADOS_INTENTOS" => PasoRecuperacion.DemasiadosIntentos,
                _ => PasoRecuperacion.Error,
            };
            return new ResultadoRecuperacion(paso, Texto(error, "No se pudo completar la recuperación."));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Registro.Escribir($"AuthClient: fallo en {ruta}: {ex.Message}");
            return new ResultadoRecuperacion(PasoRecuperacion.Error, SinConexion);
        }
    }

    // -- Modelos HTTP ------------------------------------------------------------------------------

    private sealed class PeticionLogin
    {
        /// <summary>
        /// The JSON names are the wire contract with the backend. The C# property names can change
        /// freely; the attribute values cannot.
        /// </summary>
        [JsonPropertyName("email")] public required string Correo { get; init; }
        [JsonPropertyName("password")] public required string Clave { get; init; }
        /// <summary>
        /// Empty strings mean "not given". They are still serialized, and the server decides based
        /// on which fields are non-empty.
        /// </summary>
        [JsonPropertyName("codigo_totp")] public string CodigoTotp { get; init; } = "";
        [JsonPropertyName("codigo_respaldo")] public string CodigoRespaldo { get; init; } = "";
        [JsonPropertyName("codigo_correo")] public string CodigoCorreo { get; init; } = "";
        [JsonPropertyName("version_app")] public string VersionApp { get; init; } = "";
    }

    private sealed class PeticionRegistro
    {
        [JsonPropertyName("username")] public required string Usuario { get; init; }
        [JsonPropertyName("email")] public required string Correo { get; init; }
        [JsonPropertyName("password")] public required string Clave { get; init; }
        [JsonPropertyName("acepta_terminos")] public bool AceptaTerminos { get; init; }
        [JsonPropertyName("acepta_privacidad")] public bool AceptaPrivacidad { get; init; }
        [JsonPropertyName("version_app")] public string VersionApp { get; init; } = "";
    }

    private sealed class PeticionCorreo
    {
        [JsonPropertyName("email")] public required string Correo { get; init; }
    }

    private sealed class PeticionCodigo
    {
        [JsonPropertyName("email")] public required string Correo { get; init; }
        [JsonPropertyName("codigo")] public required string Codigo { get; init; }
    }

    private sealed class PeticionRecuperacion
    {
        [JsonPropertyName("email")] public required string Correo { get; init; }
        [JsonPropertyName("codigo")] public required string Codigo { get; init; }
        [JsonPropertyName("codigo_mfa")] public string CodigoMfa { get; init; } = "";
    }

    private sealed class PeticionRestablecer
    {
        [JsonPropertyName("email")] public required string Correo { get; init; }
        [JsonPropertyName("codigo")] public required string Codigo { get; init; }
        [JsonPropertyName("password_nueva")] public required string ClaveNueva { get; init; }
        [JsonPropertyName("segundo_factor")] public string SegundoFactor { get; init; } = "";
    }

    private sealed class PeticionRefresco
    {
        [JsonPropertyName("refresh_token")] public required string RefreshToken { get; init; }
    }

    private sealed class RespuestaTokens
    {
        [JsonPropertyName("access_token")] public string AccessToken { get; init; } = "";
        [JsonPropertyName("refresh_token")] public string RefreshToken { get; init; } = "";
        /// <summary>
        /// Lifetime of the access token in seconds; it is 0 when the field is absent.
        /// </summary>
        [JsonPropertyName("expires_in")] public long ExpiresIn { get; init; }
    }

    private sealed class RespuestaRegistro
    {
        [JsonPropertyName("usuario_id")] public string? UsuarioId { get; init; }
    }

    /// <summary>El error del backend: código y mensaje; con el código por correo, también su correo y plazos.</summary>
    private sealed class RespuestaError
    {
        /// <summary>
        /// Fields missing from the error body keep these defaults: "" for text, 0 for the time
        /// limits.
        /// </summary>
        [JsonPropertyName("codigo")] public string Codigo { get; init; } = "";
        [JsonPropertyName("mensaje")] public string Mensaje { get; init; } = "";
        [JsonPropertyName("correo")] public string Correo { get; init; } = "";
        [JsonPropertyName("vence_en_segundos")] public int VenceEnSegundos { get; init; }
        [JsonPropertyName("reenvio_en_segundos")] public int ReenvioEnSegundos { get; init; }
    }
}
