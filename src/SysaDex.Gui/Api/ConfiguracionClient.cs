using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui.Api;

/// <summary>
/// Cliente de la API para leer y cambiar la configuración del tenant del agente: su estado real
/// (políticas y exclusiones ahora en vigor), el cambio de políticas y la gestión de las
/// exclusiones.
///
/// Las operaciones que cambian exclusiones, la contraseña o la protección del equipo llevan
/// además la contraseña de la cuenta confirmada en el momento (X-Reauth-Token).
/// </summary>
public sealed class ConfiguracionClient : IDisposable
{
    private readonly HttpClient _http;

    public ConfiguracionClient(Uri baseUrl, TokenAlmacenado token)
    {
        // Same timeout and ownership as the other clients: disposing the HttpClient disposes the
        // handler chain.
        _http = new HttpClient(new AutenticacionHandler(token)) { BaseAddress = baseUrl, Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// El estado real: la política en vigor en el tenant y todas las exclusiones
    /// (GET /exclusions y PUT /dashboard/policies).
    /// </summary>
    public async Task<ConfiguracionActualizada> ObtenerAsync(CancellationToken ct = default)
    {
        try
        {
            // Exclusions are read first. The policies come next from PUT /dashboard/policies, sent
            // with both fields as empty strings (the PeticionPoliticas defaults), and their values
            // are taken from the response. This order lets a failed policies call still return the
            // exclusions.
            RespuestaExclusiones? listado = await _http.GetFromJsonAsync<RespuestaExclusiones>("/exclusions", ct).ConfigureAwait(false);
            IReadOnlyList<Exclusion> exclusiones = (listado?.Resultados ?? [])
                .Select(r => new Exclusion(r.Id, r.EquipoHwid, r.Tipo, r.Valor, r.Origen, r.CreadoPor, r.CreadoEn))
                .ToList();

            using HttpResponseMessage resp = await _http.PutAsJsonAsync("/dashboard/policies", new PeticionPoliticas(), ct).ConfigureAwait(false);
            // In this case modo and nivel come back as "", and the error text marks the result as
            // partial.
            if (!resp.IsSuccessStatusCode)
            {
                return new ConfiguracionActualizada("", "", exclusiones, "No se pudieron consultar las políticas reales.");
            }
            RespuestaPoliticas? politicas = await resp.Content.ReadFromJsonAsync<RespuestaPoliticas>(ct).ConfigureAwait(false);
            // A JSON null body gives "" for both.
            return new ConfiguracionActualizada(politicas?.ModoOperacion ?? "", politicas?.NivelHeuristico ?? "", exclusiones, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir("ConfiguracionClient: no se pudo consultar el estado real: " + ex.Message);
            // Any throw returns an empty exclusion list, including one raised while reading the
            // policies after the exclusions had arrived.
            return new ConfiguracionActualizada("", "", [], "No se pudo consultar la configuración real. Revisa tu conexión.");
        }
    }

    /// <summary>
    /// Guarda el modo de vigilancia y la sensibilidad heurística de un tenant.
    /// PUT /dashboard/policies.
    /// </summary>
    public async Task<(bool Ok, string Mensaje)> GuardarPoliticasAsync(
        string modoOperacion,
        string nivelHeuristico,
        CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage resp = await _http.PutAsJsonAsync(
                "/dashboard/policies",
                new PeticionPoliticas { ModoOperacion = modoOperacion, NivelHeuristico = nivelHeuristico },
                ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                return (true, "Políticas guardadas.");
            }
            // The fallback applies only to a JSON null body. A body without "mensaje" gives ""
            // because RespuestaError defaults it, and a non-JSON body throws and is reported as a
            // connection failure.
            RespuestaError? error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            return (false, error?.Mensaje ?? "No se pudieron guardar las políticas.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir("ConfiguracionClient: fallo de red al guardar políticas: " + ex.Message);
            return (false, "No se pudo conectar con el servidor.");
        }
    }

    /// <summary>
    /// Añade una exclusión en el tenant: la ruta o ámbito donde ya no trabaja la protección.
    /// La confirma la contraseña que se pide en el momento (X-Reauth-Token).
    /// </summary>
    public async Task<(bool Exito, string Mensaje)> AnadirExclusionAsync(
        string tipo,
        string valor,
        string equipoHwid,
        string reauthToken,
        CancellationToken ct = default)
    {
        // This always sends without confirmation and drops the notice flag, so a
        // CONFIRMACION_REQUERIDA rejection appears here only as a failure with the server's
        // message.
        ResultadoExclusion resultado = await AnadirExclusionConfirmableAsync(tipo, valor, equipoHwid, reauthToken, false, ct)
            .ConfigureAwait(false);
        return (resultado.Exito, resultado.Mensaje);
    }

    /// <summary>
    /// Añade una exclusión; con confirmado, acepta el aviso de que SysaDex ya detectó como
    /// amenaza algo que la ruta o ámbito cubre. Si no se confirmó y el servidor exige la
    /// confirmación, el resultado lo indica para que la ventana muestre el aviso y repita.
    /// </summary>
    public async Task<ResultadoExclusion> AnadirExclusionConfirmableAsync(
        string tipo,
        string valor,
        string equipoHwid,
        string reauthToken,
        bool confirmado,
        CancellationToken ct = default)
    {
        try
        {
            // The request is built on every call because an HttpRequestMessage can be sent only
            // once; the using below disposes it together with its JSON content. A null equipoHwid
            // is sent as "". Without confirmation, confirmo_amenaza and aviso_version are null, so
            // WhenWritingNull leaves them out of the body.
            var peticion = new HttpRequestMessage(HttpMethod.Post, "/exclusions")
            {
                Content = JsonContent.Create(new PeticionCrearExclusion
                {
                    Tipo = tipo,
                    Valor = valor,
                    EquipoHWID = equipoHwid ?? "",
                    ConfirmoAmenaza = confirmado ? true : null,
                    AvisoVersion = confirmado ? ConfirmacionAmenaza.AvisoExcluirVersion : null,
                }),
            };
            using (peticion)
            {
                // The re-auth token is set on this request only, not in the handler chain, so no
                // other call carries it.
                peticion.Headers.Add("X-Reauth-Token", reauthToken);
                using HttpResponseMessage resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    return new ResultadoExclusion(true, "Exclusión añadida.", false);
                }
                RespuestaError? error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
                // Only an unconfirmed attempt can ask for the notice. A confirmed retry rejected
                // with the same code returns a plain failure, so the window does not loop on the
                // notice.
                bool requiereAviso = !confirmado && error?.Codigo == "CONFIRMACION_REQUERIDA";
                return new ResultadoExclusion(false, error?.Mensaje ?? "No se pudo añadir la exclusión.", requiereAviso);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir("ConfiguracionClient: fallo de red al añadir exclusión: " + ex.Message);
            return new ResultadoExclusion(false, "No se pudo conectar con el servidor.", false);
        }
    }

    /// <summary>
    /// Elimina una exclusión del tenant: esa ruta o ámbito vuelve a vigilarse. Exige la
    /// contraseña ahora mismo (X-Reauth-Token).
    /// </summary>
    public async Task<(bool Ok, string Mensaje)> EliminarExclusionAsync(
        string exclusionId,
        string reauthToken,
        CancellationToken ct = default)
    {
        try
        {
            // Escaping keeps the id a single path segment: "a/b" becomes "a%2Fb".
            using var peticion = new HttpRequestMessage(HttpMethod.Delete, "/exclusions/" + Uri.EscapeDataString(exclusionId));
            peticion.Headers.Add("X-Reauth-Token", reauthToken);
            using HttpResponseMessage resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                return (true, "Exclusión eliminada.");
            }
            RespuestaError? error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            return (false, error?.Mensaje ?? "No se pudo eliminar la exclusión.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir("ConfiguracionClient: fallo de red al eliminar exclusión: " + ex.Message);
            return (false, "No se pudo conectar con el servidor.");
        }
    }

    /// <summary>
    /// Cambia la contraseña de la cuenta con la que se abrió la ventana (POST /users/change-password).
    /// La confirma la contraseña de antes (X-Reauth-Token).
    /// </summary>
    public async Task<(bool Ok, string Mensaje)> CambiarPasswordAsync(
        string passwordActual,
        string passwordNueva,
        string reauthToken,
        CancellationToken ct = default)
    {
        try
        {
            // Both passwords travel in the body; the re-auth token still goes in the header, as
            // with the other sensitive operations.
            var peticion = new HttpRequestMessage(HttpMethod.Post, "/users/change-password")
            {
                Content = JsonContent.Create(new PeticionCambiarPassword { PasswordActual = passwordActual, PasswordNueva = passwordNueva }),
            };
            using (peticion)
            {
                peticion.Headers.Add("X-Reauth-Token", reauthToken);
                using HttpResponseMessage resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    return (true, "Contraseña actualizada.");
                }
                RespuestaError? error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
                return (false, error?.Mensaje ?? "No se pudo cambiar la contraseña.");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir("ConfiguracionClient: fallo de red al cambiar la contraseña: " + ex.Message);
            return (false, "No se pudo conectar con el servidor.");
        }
    }

    /// <summary>
    /// Desactiva la protección de este equipo durante los minutos pedidos; el servidor devuelve
    /// hasta cuándo. Exige la contraseña ahora mismo (X-Reauth-Token).
    /// </summary>
    public async Task<(bool Ok, string Mensaje)> DesactivarProteccionAsync(
        string hwid,
        int duracionMinutos,
        string reauthToken,
        CancellationToken ct = default)
    {
        try
        {
            // The HWID is escaped the same way as exclusion ids.
            var peticion = new HttpRequestMessage(HttpMethod.Post, "/equipos/" + Uri.EscapeDataString(hwid) + "/proteccion/desactivar")
            {
                Content = JsonContent.Create(new PeticionDesactivarProteccion { DuracionMinutos = duracionMinutos }),
            };
            using (peticion)
            {
                peticion.Headers.Add("X-Reauth-Token", reauthToken);
                using HttpResponseMessage resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    // "hasta" is shown exactly as the server wrote it, with no date parsing. When
                    // it is missing or null, the text says "el plazo pedido".
                    RespuestaDesactivarProteccion? acuse = await resp.Content.ReadFromJsonAsync<RespuestaDesactivarProteccion>(ct).ConfigureAwait(false);
                    return (true, "Protección desactivada hasta " + (acuse?.Hasta ?? "el plazo pedido") + ".");
                }
                RespuestaError? error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
                return (false, error?.Mensaje ?? "No se pudo desactivar la protección.");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir("ConfiguracionClient: fallo de red al desactivar la protección: " + ex.Message);
            return (false, "No se pudo conectar con el servidor.");
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Its defaults are what ObtenerAsync sends to read the policies.
    /// </summary>
    private sealed class PeticionPoliticas
    {
        [JsonPropertyName("modo_operacion")]
        public string ModoOperacion { get; init; } = "";

        [JsonPropertyName("nivel_heuristico")]
        public string NivelHeuristico { get; init; } = "";
    }

    private sealed class RespuestaPoliticas
    {
        [JsonPropertyName("modo_operacion")]
        public string ModoOperacion { get; init; } = "";

        [JsonPropertyName("nivel_heuristico")]
        public string NivelHeuristico { get; init; } = "";
    }

    private sealed class PeticionCambiarPassword
    {
        [JsonPropertyName("password_actual")]
        public required string PasswordActual { get; init; }

        [JsonPropertyName("password_nueva")]
        public required string PasswordNueva { get; init; }
    }

    private sealed class PeticionCrearExclusion
    {
        [JsonPropertyName("tipo")]
        public required string Tipo { get; init; }

        [JsonPropertyName("valor")]
        public required string Valor { get; init; }

        /// <summary>
        /// It is neither nullable nor marked WhenWritingNull, so "equipo_hwid" is always in the
        /// body, as "" when no HWID is given.
        /// </summary>
        [JsonPropertyName("equipo_hwid")]
        public string EquipoHWID { get; init; } = "";

        // Confirmación de exclusión cubriendo archivos que SysaDex ya detectó como amenaza en
        // la cuenta, y la versión del aviso que se mostró.
        [JsonPropertyName("confirmo_amenaza")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? ConfirmoAmenaza { get; init; }

        [JsonPropertyName("aviso_version")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? AvisoVersion { get; init; }
    }

    private sealed class RespuestaExclusiones
    {
        [JsonPropertyName("resultados")]
        public List<RespuestaExclusion> Resultados { get; init; } = [];
    }

    private sealed class RespuestaExclusion
    {
        [JsonPropertyName("id")]
        public string Id { get; init; } = "";

        [JsonPropertyName("equipo_hwid")]
        public string? EquipoHwid { get; init; }

        [JsonPropertyName("tipo")]
        public string Tipo { get; init; } = "";

        [JsonPropertyName("valor")]
        public string Valor { get; init; } = "";

        [JsonPropertyName("origen")]
        public string Origen { get; init; } = "";

        [JsonPropertyName("creado_por")]
        public string? CreadoPor { get; init; }

        [JsonPropertyName("creado_en")]
        public string CreadoEn { get; init; } = "";
    }

    /// <summary>
    /// Both fields default to "", so an error body missing either one reads as "" rather than null.
    /// </summary>
    private sealed class RespuestaError
    {
        [JsonPropertyName("mensaje")]
        public string Mensaje { get; init; } = "";

        /// <summary>
        /// Compared with "CONFIRMACION_REQUERIDA" to decide whether the exclusion notice must be
        /// shown.
        /// </summary>
        [JsonPropertyName("codigo")]
        public string Codigo { get; init; } = "";
    }

    private sealed class PeticionDesactivarProteccion
    {
        [JsonPropertyName("duracion_minutos")]
        public required int DuracionMinutos { get; init; }
    }

    private sealed class RespuestaDesactivarProteccion
    {
        [JsonPropertyName("hasta")]
        public string? Hasta { get; init; }
    }
}

/// <summary>
/// Textos y versiones de los avisos que se muestran antes de restaurar de la cuarentena, o de
/// excluir, algo que SysaDex ya detectó como amenaza en la cuenta.
/// </summary>
public static class ConfirmacionAmenaza
{
    /// <summary>
    /// Cuerpo sends this version next to confirmo_amenaza = true for restores; exclusions send
    /// AvisoExcluirVersion instead. Each version belongs to its notice text below.
    /// </summary>
    public const int AvisoVersion = 1;

    public const string Aviso = "SysaDex detectó este archivo como una amenaza y lo envió a cuarentena. Al restaurarlo vuelve a su lugar y SysaDex dejará de vigilarlo (se agrega a las exclusiones de tu cuenta). Si es un virus, puede dañar tu equipo y tus datos. Esta decisión queda registrada en el historial de tu cuenta, con tu usuario, la fecha y el equipo. Restáuralo solo si estás seguro de que es legítimo.";

    public const string TextoCasilla = "Entiendo que SysaDex lo detectó como amenaza y decido restaurarlo bajo mi responsabilidad.";

    // Restaurar varios a la vez: el mismo aviso en plural, para una sola casilla y una sola
    // pantalla que avalen toda la selección.
    public const string AvisoVarios = "SysaDex detectó estos archivos como amenazas y los envió a cuarentena. Al restaurarlos vuelven a su lugar y SysaDex dejará de vigilarlos (se agregan a las exclusiones de tu cuenta). Si alguno es un virus, puede dañar tu equipo y tus datos. Cada decisión queda registrada en el historial de tu cuenta, con tu usuario, la fecha y el equipo. Restáuralos solo si estás seguro de que son legítimos.";

    public const string TextoCasillaVarios = "Entiendo que SysaDex los detectó como amenazas y decido restaurarlos bajo mi responsabilidad.";

    // Añadir una exclusión cuya ruta o ámbito cubre archivos que ya son amenaza en la cuenta.
    public const int AvisoExcluirVersion = 1;

    /// <summary>
    /// Shown before repeating an exclusion with confirmado set; AvisoExcluirVersion travels with
    /// that retry.
    /// </summary>
    public const string AvisoExcluir = "SysaDex ya detectó como amenaza, en tu cuenta, al menos un archivo que esta exclusión cubre. Si la añades, dejará de vigilarlo y, si es un virus, puede dañar tu equipo y tus datos. Esta decisión queda registrada en el historial de tu cuenta, con tu usuario, la fecha y el equipo, y te avisaremos por correo. Añádela solo si estás seguro de que es legítimo.";

    public const string TextoCasillaExcluir = "Entiendo que SysaDex ya detectó como amenaza lo que esto cubre y decido excluirlo bajo mi responsabilidad.";

    /// <summary>
    /// El cuerpo JSON de la confirmación: que se aceptó el aviso y su versión.
    /// </summary>
    public static HttpContent Cuerpo() => JsonContent.Create(new { confirmo_amenaza = true, aviso_version = AvisoVersion });
}
