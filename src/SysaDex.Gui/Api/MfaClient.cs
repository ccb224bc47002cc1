/*
 * Wraps the account-security and account-status HTTP endpoints in two clients that are built the
 * same way: an HttpClient over an AutenticacionHandler holding the stored token, with a fixed base
 * address and a 15-second timeout. Each public method catches network, timeout and JSON errors,
 * logs them through Registro.Escribir and returns a result value carrying a Spanish user message
 * instead of throwing. MFA activation takes two calls, ActivarAsync then ConfirmarAsync. Disabling
 * MFA and generating backup codes also need a reauth token sent as a header. PanelClient derives a
 * shield status from the quarantine list and the network device list.
 */
using System.Net.Http;
using System.Net.Http.Json;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui.Api;

/// <summary>
/// Endpoints conectados del vertical de seguridad de cuenta (MFA): perfil, aceptación de términos,
/// activación, confirmación y desactivación del MFA, y generación de códigos de respaldo.
/// </summary>
public sealed class MfaClient : IDisposable
{
    /// <summary>
    /// Owned by this instance and released in Dispose; every request goes through the
    /// authentication handler built in the constructor.
    /// </summary>
    private readonly HttpClient _http;

    public MfaClient(Uri baseUrl, TokenAlmacenado token)
    {
        // The 15-second timeout applies to every call below; a request that exceeds it surfaces as
        // TaskCanceledException and lands in the method's catch block.
        _http = new HttpClient(new AutenticacionHandler(token))
        {
            BaseAddress = baseUrl,
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>Consulta el perfil real (nombre de usuario y si el MFA está habilitado).</summary>
    public async Task<PerfilActualizado> ObtenerPerfilAsync(CancellationToken ct = default)
    {
        try
        {
            var perfil = await _http
                .GetFromJsonAsync<RespuestaPerfil>("/users/me", ct)
                .ConfigureAwait(false);
            // A body that is the JSON literal null deserializes to null; the result then has empty
            // strings, false flags and a non-null message.
            if (perfil is null)
            {
                return new PerfilActualizado("", "", false, "El servidor no devolvió un perfil válido.", false);
            }

            // Success is the only case with a null message, so callers can tell failure apart by
            // the message alone.
            return new PerfilActualizado(perfil.Username, perfil.Email, perfil.MfaHabilitado, null,
                perfil.TerminosPendientes);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir($"MfaClient: no se pudo consultar el perfil real: {ex.Message}");
            // Same empty shape as the null-body case, so the caller sees no difference between a
            // network failure and an invalid profile, apart from the wording.
            return new PerfilActualizado("", "", false, "No se pudo consultar tu perfil real. Revisa tu conexión.", false);
        }
    }

    // -- Aceptación de los términos pendientes -----------------------------------------------------

    /// <summary>Guarda la aceptación de los términos actuales para desbloquear la cuenta.</summary>
    public async Task<(bool ok, string mensaje)> AceptarTerminosAsync(string version,
        CancellationToken ct = default)
    {
        try
        {
            // Both acceptance flags are always sent as true. Only the terms version comes from the
            // caller; the app version comes from AuthClient.VersionApp.
            var cuerpo = new Dictionary<string, object?>
            {
                ["version"] = version,
                ["acepta_terminos"] = true,
                ["acepta_privacidad"] = true,
                ["version_app"] = Auth.AuthClient.VersionApp,
            };
            using var peticion = new HttpRequestMessage(HttpMethod.Post, "/users/terminos/aceptar")
            {
                Content = JsonContent.Create(cuerpo),
            };
            // In this file, only this request is marked through
            // ReintentoHandler.PermitirReintento; the other POSTs are sent unmarked.
            ReintentoHandler.PermitirReintento(peticion);
            using var resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                return (true, "");
            }

            // A non-JSON error body raises JsonException and falls to the catch. A JSON object
            // without mensaje yields an empty message, because ?? only replaces null and Mensaje
            // defaults to "".
            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            return (false, error?.Mensaje ?? "No se pudo guardar la aceptación. Revisa tu conexión e inténtalo de nuevo.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir($"MfaClient: no se pudo guardar la aceptación: {ex.Message}");
            return (false, "No se pudo guardar la aceptación. Revisa tu conexión e inténtalo de nuevo.");
        }
    }

    // -- Activación del MFA (TOTP) -----------------------------------------------------------------

    public async Task<(bool ok, string? otpauth, string? secretoTemporal, string mensaje)> ActivarAsync(
        CancellationToken ct = default)
    {
        try
        {
            // Starts activation with an empty POST. The returned otpauth URL and temporary secret
            // are for display; the user's first code then goes to ConfirmarAsync.
            using var resp = await _http.PostAsync("/users/mfa/enable", content: null, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                var datos = await resp.Content.ReadFromJsonAsync<RespuestaEnable>(ct).ConfigureAwait(false);
                // A success response whose body is JSON null skips this branch and continues into
                // the error read below. It ends with the generic activation-failure message.
                if (datos is not null)
                {
                    return (true, datos.OtpauthUrl, datos.SecretoTemporal,
                        "Escanea el código o ingresa el secreto en tu app autenticadora.");
                }
            }

            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            return (false, null, null, error?.Mensaje ?? "No se pudo iniciar la activación de MFA.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir($"MfaClient: fallo de red al activar MFA: {ex.Message}");
            return (false, null, null, "No se pudo conectar con el servidor.");
        }
    }

    public async Task<(bool ok, string mensaje)> ConfirmarAsync(string codigoTotp,
        CancellationToken ct = default)
    {
        try
        {
            // Second step of activation: the code is sent as codigo_totp, and any success status
            // counts as MFA being enabled.
            using var resp = await _http
                .PostAsJsonAsync("/users/mfa/verify", new PeticionVerify { CodigoTotp = codigoTotp }, ct)
                .ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                return (true, "MFA activado.");
            }

            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            return (false, error?.Mensaje ?? "El código no es válido.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir($"MfaClient: fallo de red al confirmar MFA: {ex.Message}");
            return (false, "No se pudo conectar con el servidor.");
        }
    }

    // -- MFA sensible (REAUTH) ---------------------------------------------------------------------

    public async Task<(bool ok, string mensaje)> DesactivarAsync(string reauthToken,
        CancellationToken ct = default)
    {
        try
        {
            using var peticion = new HttpRequestMessage(HttpMethod.Post, "/users/mfa/disable");
            // The reauth token is the one from ResultadoReauth. It is attached only to this
            // request and not stored on the client.
            peticion.Headers.Add("X-Reauth-Token", reauthToken);
            using var resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                return (true, "MFA desactivado.");
            }

            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            return (false, error?.Mensaje ?? "No se pudo desactivar MFA.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir($"MfaClient: fallo de red al desactivar MFA: {ex.Message}");
            return (false, "No se pudo conectar con el servidor.");
        }
    }

    public async Task<(bool ok, string mensaje, List<string> codigos)> GenerarCodigosRespaldoAsync(
        string reauthToken, CancellationToken ct = default)
    {
        try
        {
            using var peticion = new HttpRequestMessage(HttpMethod.Post, "/users/mfa/backup-codes");
            peticion.Headers.Add("X-Reauth-Token", reauthToken);
            using var resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                var datos = await resp.Content.ReadFromJsonAsync<RespuestaBackupCodes>(ct)
                    .ConfigureAwait(false);
                // Any success status returns ok = true, even when the body is JSON null. In that
                // case the list is empty, and the codes list is never null on any path.
                return (true, "Códigos generados. Guárdalos ahora -- no se muestran otra vez.",
                    datos?.Codigos ?? new List<string>());
            }

            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            // On failure the list is a fresh empty list, so callers can enumerate it without a
            // null check.
            return (false, error?.Mensaje ?? "No se pudieron generar los códigos.", new List<string>());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir($"MfaClient: fallo de red al generar códigos de respaldo: {ex.Message}");
            return (false, "No se pudo conectar con el servidor.", new List<string>());
        }
    }

    // -- Modelos HTTP ------------------------------------------------------------------------------

    private sealed class RespuestaPerfil
    {
        [System.Text.Json.Serialization.JsonPropertyName("username")]
        public string Username { get; init; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("email")]
        public string Email { get; init; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("mfa_habilitado")]
        public bool MfaHabilitado { get; init; }

        // Flag de términos/privacidad pendientes de aceptar.
        [System.Text.Json.Serialization.JsonPropertyName("terminos_pendientes")]
        public bool TerminosPendientes { get; init; }
    }

    private sealed class RespuestaEnable
    {
        [System.Text.Json.Serialization.JsonPropertyName("otpauth_url")]
        public string OtpauthUrl { get; init; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("secreto_temporal")]
        public string SecretoTemporal { get; init; } = "";
    }

    private sealed class PeticionVerify
    {
        [System.Text.Json.Serialization.JsonPropertyName("codigo_totp")]
        public required string CodigoTotp { get; init; }
    }

    private sealed class RespuestaBackupCodes
    {
        [System.Text.Json.Serialization.JsonPropertyName("codigos")]
        public List<string> Codigos { get; init; } = new();
    }

    /// <summary>
    /// Shared shape for error bodies across all MFA calls; a missing mensaje deserializes as ""
    /// rather than null.
    /// </summary>
    private sealed class RespuestaError
    {
        [System.Text.Json.Serialization.JsonPropertyName("mensaje")]
        public string Mensaje { get; init; } = "";
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Endpoints conectados que NO son del vertical MFA: hoy el panel de estado de la cuenta. Se separaron
/// de <see cref="MfaClient"/> porque el estado de protección no tiene nada que ver con la autenticación
/// en dos pasos.
/// </summary>
public sealed class PanelClient : IDisposable
{
    /// <summary>
    /// Separate HttpClient with the same handler and timeout setup as MfaClient; disposed by
    /// Dispose.
    /// </summary>
    private readonly HttpClient _http;

    public PanelClient(Uri baseUrl, TokenAlmacenado token)
    {
        _http = new HttpClient(new AutenticacionHandler(token))
        {
            BaseAddress = baseUrl,
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>Lee el estado de protección real a partir de los mismos datos del panel web.</summary>
    public async Task<EstadoCuentaActualizado> ObtenerEstadoAsync(CancellationToken ct = default)
    {
        try
        {
            // The two GETs run one after the other. If either throws a caught exception, the whole
            // status becomes Desconocido with zero counts.
            var cuarentena = await _http
                .GetFromJsonAsync<RespuestaCuarentena>("/quarantine?por_pagina=100", ct).ConfigureAwait(false);
            var equipos = await _http
                .GetFromJsonAsync<List<RespuestaEquipo>>("/dashboard/network", ct).ConfigureAwait(false);

            // A null device list counts as zero devices; only the number of entries is used.
            var totalEquipos = equipos?.Count ?? 0;
            var pendientes = cuarentena?.Resultados ?? new List<RespuestaIncidente>();
            // The server total wins over the page size. Example: total 250 with 100 rows returned
            // reports 250. The fallback to the row count applies only when the whole quarantine
            // response is null.
            var total = cuarentena?.Total ?? pendientes.Count;

            // The severity match is exact and case-sensitive. Example: one row with "Alto" among
            // many gives Amenaza. Rows with any other value, or null, give Advertencia, and no
            // rows gives Ok.
            var estado = pendientes.Any(r => r.NivelGravedad is "Critico" or "Alto")
                ? EstadoEscudo.Amenaza
                : pendientes.Count > 0
                    ? EstadoEscudo.Advertencia
                    : EstadoEscudo.Ok;

            return new EstadoCuentaActualizado(estado, totalEquipos, total, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir($"PanelClient: no se pudo calcular el estado real: {ex.Message}");
            // Desconocido with zeros and a message is the only failure shape; success always
            // carries a null message.
            return new EstadoCuentaActualizado(EstadoEscudo.Desconocido, 0, 0,
                "No se pudo consultar el estado real. Revisa tu conexión.");
        }
    }

    private sealed class RespuestaCuarentena
    {
        [System.Text.Json.Serialization.JsonPropertyName("total")]
        public int Total { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("resultados")]
        public List<RespuestaIncidente> Resultados { get; init; } = new();
    }

    private sealed class RespuestaIncidente
    {
        [System.Text.Json.Serialization.JsonPropertyName("nivel_gravedad")]
        public string? NivelGravedad { get; init; }
    }

    /// <summary>
    /// Only hwid is mapped; the status calculation uses just the number of devices.
    /// </summary>
    private sealed class RespuestaEquipo
    {
        [System.Text.Json.Serialization.JsonPropertyName("hwid")]
        public string Hwid { get; init; } = "";
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Resultado de intentar abrir el paso sensible con la contraseña actual o el próximo TOTP.
/// <see cref="ReauthToken"/> se usa en la cabecera de la siguiente llamada sensible y no se persiste.
/// </summary>
public sealed record ResultadoReauth(
    SiguientePasoReauth Paso,
    string? ReauthToken,
    string Mensaje);
