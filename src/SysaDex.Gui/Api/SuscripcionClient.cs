using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui.Api;

/// <summary>
/// Consulta y maneja la suscripción del usuario en el servidor de cuenta: el estado del plan
/// (GET /account/subscription), la prueba gratuita (POST /account/subscription {plan}), el pago,
/// el portal de pagos, el cobro automático y el cambio de plan. Habla sobre HTTPS con el token
/// JWT, igual que el resto de consultas al servidor.
/// </summary>
public sealed class SuscripcionClient : IDisposable
{
    private readonly HttpClient _http;

    public SuscripcionClient(Uri baseUrl, TokenAlmacenado token)
    {
        // The token is handed to the handler, so every request this client sends goes through it.
        // An exceeded 15-second timeout surfaces as TaskCanceledException, which every catch below
        // handles.
        _http = new HttpClient(new AutenticacionHandler(token))
        {
            BaseAddress = baseUrl,
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>
    /// True si el enlace que devuelve el servidor para pagar es seguro para abrir en el navegador:
    /// HTTPS, sin usuario/contraseña en la dirección, sin caracteres de control y con un equipo de
    /// lemonsqueezy.com (el comerciante usa Lemon Squeezy). Es una red de seguridad en el cliente por
    /// si el servidor se viera comprometido o entregara una dirección extraña.
    /// </summary>
    public static bool EnlaceDePagoSeguro(string enlace)
    {
        // Whitespace and control characters are rejected before parsing, so the parsed Uri cannot
        // differ from the text the browser is given. A null link also returns false here, so
        // callers may pass a null response field.
        if (string.IsNullOrEmpty(enlace) || enlace.Length > 2048 || enlace.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
        {
            return false;
        }

        if (!Uri.TryCreate(enlace, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) || uri.Port != 443)
        {
            return false;
        }

        // Una dirección con dominio internacionalizado podría contener caracteres que parecen los de
        // siempre pero son de otra "letra" (p. ej. una "а" cirílica en vez de "a"). Por eso se pide el
        // equipo en su forma de puntuación (ASCII) y se rechaza cualquier dirección que aún así lleve
        // caracteres fuera de lo normal: así solo se acepta lemonsqueezy.com escrito de verdad.
        var equipo = uri.IdnHost;
        // IdnHost is the ASCII form, so any character above 127 means the host could not be fully
        // converted.
        if (equipo.Any(c => c > 127))
        {
            return false;
        }

        // The leading dot in the suffix keeps look-alike hosts out. "app.lemonsqueezy.com" passes,
        // but "evillemonsqueezy.com" does not.
        return equipo.Equals("lemonsqueezy.com", StringComparison.OrdinalIgnoreCase)
            || equipo.EndsWith(".lemonsqueezy.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Obtiene la suscripción del usuario. Si la consulta falla devuelve un valor por defecto con el
    /// motivo, para que la pantalla lo enseñe sin caerse.
    /// </summary>
    public async Task<SuscripcionActualizada> ObtenerAsync(CancellationToken ct = default)
    {
        // Only network, cancellation/timeout and JSON errors are turned into Fallo. Any other
        // exception reaches the caller.
        try
        {
            using HttpResponseMessage respSus = await _http.GetAsync("/account/subscription", ct).ConfigureAwait(false);
            if (!respSus.IsSuccessStatusCode)
            {
                return Fallo(await MensajeAsync(respSus, "No se pudo consultar tu suscripción.", ct).ConfigureAwait(false));
            }

            RespuestaSuscripcion? sus = await respSus.Content.ReadFromJsonAsync<RespuestaSuscripcion>(ct).ConfigureAwait(false);
            // A missing field deserializes to the "" default, so an empty Situacion is treated the
            // same as no body at all.
            if (sus is null || sus.Situacion.Length == 0)
            {
                return Fallo("El servidor no devolvió tu suscripción.");
            }

            // El catálogo de planes con su precio es aparte; si no se consigue, la suscripción se
            // enseña igual, con el catálogo vacío.
            var planes = new List<PlanCatalogo>();
            var extrasALaVenta = false;
            // The catalog has its own try so that its failure is only logged. The subscription is
            // still returned, with an empty plan list and ExtrasALaVenta false.
            try
            {
                RespuestaCatalogo? catalogo = await _http.GetFromJsonAsync<RespuestaCatalogo>("/plans", ct).ConfigureAwait(false);
                extrasALaVenta = catalogo?.ExtrasALaVenta ?? false;
                foreach (RespuestaPlan p in catalogo?.Planes ?? [])
                {
                    // Plans without an id are dropped rather than rejecting the whole catalog.
                    if (p.Id.Length > 0)
                    {
                        // Server values are bounded before display. ExtrasMaximo is kept in
                        // -1..1000. Tiers are kept only if non-null with HastaExtra >= 0 and a
                        // price in [0, 10000), and at most the first 10 survive.
                        planes.Add(new PlanCatalogo(
                            p.Id, Limpiar(p.Nombre, 60), p.Disponible, p.DePago, p.LimiteEquipos,
                            p.PrecioMensual, p.PrecioAnual, Limpiar(p.Resumen, 240),
                            Math.Clamp(p.ExtrasMaximo, -1, 1000),
                            [.. p.TramosExtra
                                .Where(t => t is not null && t.HastaExtra >= 0 && t.PrecioMensual >= 0m && t.PrecioMensual < 10000m)
                                .Take(10)
                                .Select(t => new TramoExtraCatalogo(t.HastaExtra, t.PrecioMensual))]));
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
                Registro.Escribir("SuscripcionClient: no se pudo leer el catálogo de planes: " + ex.Message);
            }

            // Negative device counts become 0, scheduled devices are kept in 0..1000, and an
            // unrecognised period becomes "". The null argument is the error-message slot that
            // Fallo fills, so null here means success.
            return new SuscripcionActualizada(
                Limpiar(sus.Situacion, 40),
                Limpiar(sus.Plan, 40),
                sus.DiasRestantes,
                sus.ExpiraEn?.UtcDateTime,
                sus.RenovacionAutomatica,
                Math.Max(0, sus.LimiteEquipos),
                Math.Max(0, sus.EquiposVinculados),
                planes,
                null,
                Limpiar(sus.PlanProgramado, 40),
                Math.Clamp(sus.EquiposProgramados, 0, 1000),
                extrasALaVenta,
                TextosSuscripcion.PeriodoValido(sus.Periodo) ? sus.Periodo : "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir("SuscripcionClient: no se pudo consultar la suscripción: " + ex.Message);
            return Fallo("No se pudo consultar tu suscripción. Revisa tu conexión.");
        }
    }

    /// <summary>
    /// Indica al servidor de cuenta que arranque la prueba gratuita con el plan Freemium. Devuelve el
    /// éxito y un texto listo para mostrarle al usuario.
    /// </summary>
    /// <param name="ct">Cancelación.</param>
    public async Task<(bool Exito, string Mensaje)> EmpezarPruebaAsync(CancellationToken ct = default)
    {
        // JsonException is not caught here because the only JSON read on this path is in
        // MensajeAsync, which handles its own parse errors.
        try
        {
            using HttpResponseMessage resp = await _http.PostAsJsonAsync("/account/subscription", new PeticionPlan { Plan = "Freemium" }, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                return (true, "Listo: tu prueba gratuita está elegida. Empieza a contar cuando vincules tu primer equipo.");
            }

            return (false, await MensajeAsync(resp, "No se pudo elegir la prueba gratuita.", ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Registro.Escribir("SuscripcionClient: fallo de red al elegir la prueba: " + ex.Message);
            return (false, "No se pudo conectar con el servidor.");
        }
    }

    /// <summary>
    /// Pide al servidor el enlace de pago para un plan y periodo. El enlace se vuelve a comprobar aquí
    /// antes de abrirse: debe ser de lemonsqueezy.com, por HTTPS y sin trucos raros, por si el servidor
    /// se viera comprometido. Devuelve el enlace (o null) y el texto a mostrar.
    /// </summary>
    /// <param name="plan">Plan a pagar (p. ej. "Personal"…).</param>
    /// <param name="periodo">"mensual" o "anual".</param>
    /// <param name="ct">Cancelación.</param>
    public async Task<(string? Enlace, string Mensaje)> CrearEnlaceDePagoAsync(
        string plan, string periodo, CancellationToken ct = default)
    {
        // Unlike the change-plan calls, checkout needs a non-empty, valid period; "" is not
        // accepted here.
        if (plan.Length == 0 || !TextosSuscripcion.PeriodoValido(periodo))
        {
            return (null, "Elige un plan y un periodo válidos.");
        }

        try
        {
            using HttpResponseMessage resp = await _http
                .PostAsJsonAsync("/account/checkout", new PeticionCheckout { Plan = plan, Periodo = periodo }, ct)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return (null, await MensajeAsync(resp, "No se pudo preparar el pago.", ct).ConfigureAwait(false));
            }

            RespuestaCheckout? datos = await resp.Content.ReadFromJsonAsync<RespuestaCheckout>(ct).ConfigureAwait(false);
            // datos is null when the body is the JSON literal null. The link check then receives
            // null and returns false.
            if (!EnlaceDePagoSeguro(datos?.Url))
            {
                Registro.Escribir("SuscripcionClient: el servidor devolvió un enlace de pago que no se aceptó.");
                return (null, "El enlace de pago recibido no es seguro, así que no se abrió. Inténtalo de nuevo o escríbenos desde Ayuda → Soporte.");
            }

            // The check above only passes when datos and its Url are non-null.
            return (datos!.Url, "Se abrió la página de pago segura en tu navegador.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir("SuscripcionClient: fallo de red al pedir el enlace de pago: " + ex.Message);
            return (null, "No se pudo conectar con el servidor.");
        }
    }

    /// <summary>
    /// Activa o desactiva el cobro automático. La petición lleva el <paramref name="reauthToken"/> de
    /// una reautenticación reciente en la cabecera X-Reauth-Token. Devuelve el éxito y el texto.
    /// </summary>
    /// <param name="activo">True para dejar el cobro automático activado, false para desactivarlo.</param>
    /// <param name="reauthToken">Testigo de un instante de reautenticación por la contraseña.</param>
    /// <param name="ct">Cancelación.</param>
    public async Task<(bool Exito, string Mensaje)> CambiarCobroAutomaticoAsync(bool activo, string reauthToken, CancellationToken ct = default)
    {
        // JsonException is not caught, because the body is only read through MensajeAsync.
        try
        {
            using var peticion = new HttpRequestMessage(HttpMethod.Put, "/account/subscription/auto-renew")
            {
                Content = JsonContent.Create(new PeticionCobro { Activo = activo }),
            };
            // The reauth token travels as a header on this one request, not on the shared
            // HttpClient, so it is never sent with other calls.
            peticion.Headers.Add("X-Reauth-Token", reauthToken);
            using HttpResponseMessage resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                return (true, activo
                    ? "Pedido enviado: el cobro automático se está reactivando. Se verá reflejado en unos segundos."
                    : "Pedido enviado: el cobro automático se está desactivando. Se verá reflejado en unos segundos.");
            }

            return (false, await MensajeAsync(resp, "No se pudo cambiar el cobro automático.", ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Registro.Escribir("SuscripcionClient: fallo de red al cambiar el cobro automático: " + ex.Message);
            return (false, "No se pudo conectar con el servidor.");
        }
    }

    /// <summary>
    /// Pide al servidor los enlaces del portal de autogestión de suscripción: el portal completo y el
    /// atajo directo a cambiar la tarjeta. Cada enlace se vuelve a comprobar aquí antes de abrirse,
    /// por si el servidor se viera comprometido.
    /// </summary>
    /// <param name="reauthToken">Testigo de reautenticación que el servidor exige para enseñar el portal.</param>
    /// <param name="ct">Cancelación.</param>
    public async Task<(EnlacesPortal? Enlaces, string Mensaje)> ObtenerPortalAsync(
        string reauthToken, CancellationToken ct = default)
    {
        try
        {
            using var peticion = new HttpRequestMessage(HttpMethod.Post, "/account/subscription/portal")
            {
                Content = JsonContent.Create(new { }),
            };
            peticion.Headers.Add("X-Reauth-Token", reauthToken);
            using HttpResponseMessage resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return (null, await MensajeAsync(resp, "No se pudo abrir el portal de pagos.", ct).ConfigureAwait(false));
            }

            RespuestaPortal? datos = await resp.Content.ReadFromJsonAsync<RespuestaPortal>(ct).ConfigureAwait(false);
            // The full portal link is required. Without it, nothing is returned.
            if (datos is null || !EnlaceDePagoSeguro(datos.PortalUrl))
            {
                Registro.Escribir("SuscripcionClient: el servidor devolvió un enlace del portal que no se aceptó.");
                return (null, "El enlace recibido no es seguro, así que no se abrió. Inténtalo de nuevo o escríbenos desde Ayuda → Soporte.");
            }

            // The card-update shortcut is optional. If it fails the check, it becomes "" instead
            // of discarding the portal link.
            var actualizarPago = EnlaceDePagoSeguro(datos.ActualizarPagoUrl) ? datos.ActualizarPagoUrl : "";
            return (new EnlacesPortal(datos.PortalUrl, actualizarPago,
                TextosSuscripcion.Tarjeta(datos.TarjetaMarca, datos.TarjetaUltimos4)), "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir("SuscripcionClient: fallo de red al pedir el portal de pagos: " + ex.Message);
            return (null, "No se pudo conectar con el servidor.");
        }
    }

    /// <summary>
    /// Cambia el plan de la suscripción activa. Manda el plan, el periodo y los equipos a los que se
    /// quiere pasar; el servidor responde si el cambio quedó hecho o si hay que abrir el portal. Si
    /// procede el portal, se devuelve su enlace (solo si es seguro); si no, se devuelve el texto de
    /// confirmación.
    /// </summary>
    /// <param name="plan">Plan al que se pasa (p. ej. "Personal").</param>
    /// <param name="periodo">"mensual" o "anual". Vacío = mantener el periodo actual.</param>
    /// <param name="equipos">equipos totales a comprar. 0 = mantener los actuales.</param>
    /// <param name="reauthToken">Testigo de que el usuario acaba de confirmar la contraseña.</param>
    /// <param name="ct">Cancelación.</param>
    public async Task<(bool Exito, string? Url, string Mensaje)> CambiarPlanAsync(
        string plan, string periodo, int equipos, string reauthToken, CancellationToken ct = default)
    {
        // Arguments are checked before any network call, so an invalid request never reaches the
        // server.
        if (!PeticionCambioValida(plan, periodo, equipos))
        {
            return (false, null, "Elige un plan, un periodo y un número de equipos válidos.");
        }

        try
        {
            using var peticion = new HttpRequestMessage(HttpMethod.Post, "/account/subscription/change-plan")
            {
                Content = JsonContent.Create(new PeticionCambio { Plan = plan, Periodo = periodo, Equipos = equipos }),
            };
            peticion.Headers.Add("X-Reauth-Token", reauthToken);
            using HttpResponseMessage resp = await _http.SendAsync(peticion, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return (false, null, await MensajeAsync(resp, "No se pudo cambiar el plan.", ct).ConfigureAwait(false));
            }

            RespuestaCambio? datos = await resp.Content.ReadFromJsonAsync<RespuestaCambio>(ct).ConfigureAwait(false);
            // Only the exact, case-sensitive value "portal" returns a link. Anything else,
            // including a null body, counts as a change already made.
            if (datos?.Accion == "portal")
            {
                if (!EnlaceDePagoSeguro(datos.Url))
                {
                    Registro.Escribir("SuscripcionClient: el servidor devolvió un enlace del portal (cambio de plan) que no se aceptó.");
                    return (false, null, "El enlace recibido no es seguro, así que no se abrió. Inténtalo de nuevo o escríbenos desde Ayuda → Soporte.");
                }

                return (true, datos.Url, Limpiar(datos.Mensaje, 400));
            }

            // A 2xx status with an empty or null body still reports success, with the default
            // text.
            return (true, null, datos is { } && datos.Mensaje.Length > 0
                ? Limpiar(datos.Mensaje, 400)
                : "Pedido enviado. Tu plan se actualizará en unos segundos.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir("SuscripcionClient: fallo de red al cambiar el plan: " + ex.Message);
            // A network failure here may happen after the server received the change. That is why
            // the user is told to check before retrying instead of being shown the generic
            // connection text.
            return (false, null, "No se pudo confirmar el cambio. Revisa tu suscripción en unos minutos antes de intentarlo de nuevo.");
        }
    }

    /// <summary>
    /// Pregunta al servidor qué supondría un cambio de plan sin hacerlo: el tipo (subida, bajada,
    /// anular_bajada…), su texto, el cobro aproximado de hoy y si se termina en el portal (PayPal).
    /// Devuelve la vista, o null y el texto del fallo.
    /// </summary>
    /// <param name="plan">Plan al que se pasa. Vacío = mantener el actual.</param>
    /// <param name="periodo">"mensual" o "anual". Vacío = mantener el periodo actual.</param>
    /// <param name="equipos">equipos totales a comprar. 0 = mantener los actuales.</param>
    /// <param name="ct">Cancelación.</param>
    public async Task<(VistaCambioPlan? Vista, string Mensaje)> PrevisualizarCambioAsync(
        string plan, string periodo, int equipos, CancellationToken ct = default)
    {
        if (!PeticionCambioValida(plan, periodo, equipos))
        {
            return (null, "Elige un plan, un periodo y un número de equipos válidos.");
        }

        try
        {
            using HttpResponseMessage resp = await _http
                .PostAsJsonAsync("/account/subscription/change-plan/preview", new PeticionCambio { Plan = plan, Periodo = periodo, Equipos = equipos }, ct)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return (null, await MensajeAsync(resp, "No se pudo calcular el cambio de plan.", ct).ConfigureAwait(false));
            }

            RespuestaCambio? datos = await resp.Content.ReadFromJsonAsync<RespuestaCambio>(ct).ConfigureAwait(false);
            // An empty Tipo is treated as no answer, because the view is built around it.
            if (datos is null || datos.Tipo.Length == 0)
            {
                return (null, "El servidor no devolvió el cambio de plan.");
            }

            return (new VistaCambioPlan(Limpiar(datos.Tipo, 40), Limpiar(datos.Mensaje, 400), datos.EstimadoAhoraUsd, datos.PayPal), "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Registro.Escribir("SuscripcionClient: fallo de red al previsualizar el cambio de plan: " + ex.Message);
            return (null, "No se pudo conectar con el servidor.");
        }
    }

    /// <inheritdoc />
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Same shape as the ObtenerAsync result. Everything is empty or zero, and the message goes in
    /// the slot that success leaves null.
    /// </summary>
    private static SuscripcionActualizada Fallo(string mensaje)
        => new("", "", null, null, false, 0, 0, Array.Empty<PlanCatalogo>(), mensaje, "", 0, false, "");

    /// <summary>
    /// This reads the "mensaje" field of an error body, capped at 240 characters. A non-JSON body
    /// (NotSupportedException), malformed JSON or an empty field falls back to porDefecto.
    /// Cancellation is not caught here and reaches the caller's catch.
    /// </summary>
    private static async Task<string> MensajeAsync(HttpResponseMessage resp, string porDefecto, CancellationToken ct)
    {
        try
        {
            var error = await resp.Content.ReadFromJsonAsync<RespuestaError>(ct).ConfigureAwait(false);
            var mensaje = Limpiar(error?.Mensaje, 240);
            return mensaje.Length > 0 ? mensaje : porDefecto;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or HttpRequestException or NotSupportedException)
        {
            return porDefecto;
        }
    }

    /// <summary>
    /// Retira los caracteres de control y acota la longitud de un texto de una respuesta del
    /// servidor antes de enseñarlo al usuario.
    /// </summary>
    private static string Limpiar(string? s, int maximo)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }

        var limpio = new string(s.Where(c => !char.IsControl(c)).ToArray());
        // The cut keeps maximo - 1 characters plus the ellipsis, so the result is never longer
        // than maximo. For example, 50 characters with maximo 40 gives 39 characters plus "…",
        // which is 40.
        return limpio.Length <= maximo ? limpio : limpio[..(maximo - 1)] + "…";
    }

    /// <summary>
    /// True si una petición de cambio de plan es de fiar antes de mandarla: el plan tiene como mucho
    /// 40 letras ASCII, el periodo es vacío o válido y el número de equipos está entre 0 y 1000.
    /// </summary>
    internal static bool PeticionCambioValida(string plan, string periodo, int equipos)
    {
        // An empty plan passes, because All is true on an empty string; the docs above read it as
        // "keep current". Only ASCII letters are allowed, so digits, spaces and hyphens are
        // rejected.
        return plan.Length <= 40 && plan.All(char.IsAsciiLetter)
            && (periodo.Length == 0 || TextosSuscripcion.PeriodoValido(periodo))
            && equipos >= 0 && equipos <= 1000;
    }

    // Modelos de la respuesta. Cualquier cosa inesperada provoca una excepción de deserialización
    // que manejan las llamadas de arriba.
    private sealed class PeticionPlan
    {
        [JsonPropertyName("plan")]
        public required string Plan { get; init; }
    }

    private sealed class PeticionCheckout
    {
        [JsonPropertyName("plan")]
        public required string Plan { get; init; }

        [JsonPropertyName("periodo")]
        public required string Periodo { get; init; }
    }

    private sealed class PeticionCambio
    {
        [JsonPropertyName("plan")]
        public required string Plan { get; init; }

        [JsonPropertyName("periodo")]
        public required string Periodo { get; init; }

        /// <summary>
        /// Equipos is always sent; 0 is the "keep current" value.
        /// </summary>
        [JsonPropertyName("equipos")]
        public int Equipos { get; init; }
    }

    private sealed class PeticionCobro
    {
        [JsonPropertyName("activo")]
        public bool Activo { get; init; }
    }

    /// <summary>
    /// Response strings default to "", so a missing field reads as empty. The Length == 0 checks
    /// above rely on this.
    /// </summary>
    private sealed class RespuestaCheckout
    {
        [JsonPropertyName("url")]
        public string Url { get; init; } = "";
    }

    private sealed class RespuestaPortal
    {
        [JsonPropertyName("portal_url")]
        public string PortalUrl { get; init; } = "";

        [JsonPropertyName("actualizar_pago_url")]
        public string ActualizarPagoUrl { get; init; } = "";

        [JsonPropertyName("tarjeta_marca")]
        public string TarjetaMarca { get; init; } = "";

        [JsonPropertyName("tarjeta_ultimos4")]
        public string TarjetaUltimos4 { get; init; } = "";
    }

    private sealed class RespuestaError
    {
        [JsonPropertyName("mensaje")]
        public string Mensaje { get; init; } = "";
    }

    private sealed class RespuestaCambio
    {
        [JsonPropertyName("accion")]
        public string Accion { get; init; } = "";

        [JsonPropertyName("tipo")]
        public string Tipo { get; init; } = "";

        [JsonPropertyName("mensaje")]
        public string Mensaje { get; init; } = "";

        [JsonPropertyName("url")]
        public string Url { get; init; } = "";

        [JsonPropertyName("paypal")]
        public bool PayPal { get; init; }

        /// <summary>
        /// Nullable, so a missing estimate stays null instead of becoming 0.
        /// </summary>
        [JsonPropertyName("estimado_ahora_usd")]
        public decimal? EstimadoAhoraUsd { get; init; }
    }

    private sealed class RespuestaSuscripcion
    {
        [JsonPropertyName("situacion")]
        public string Situacion { get; init; } = "";

        [JsonPropertyName("plan")]
        public string Plan { get; init; } = "";

        // El periodo vigente ("mensual"/"anual"/"").
        [JsonPropertyName("periodo")]
        public string Periodo { get; init; } = "";

        /// <summary>
        /// Nullable; an absent value is passed through as null, not 0.
        /// </summary>
        [JsonPropertyName("dias_restantes")]
        public int? DiasRestantes { get; init; }

        [JsonPropertyName("expira_en")]
        public DateTimeOffset? ExpiraEn { get; init; }

        [JsonPropertyName("renovacion_automatica")]
        public bool RenovacionAutomatica { get; init; }

        [JsonPropertyName("limite_equipos")]
        public int LimiteEquipos { get; init; }

        [JsonPropertyName("equipos_vinculados")]
        public int EquiposVinculados { get; init; }

        [JsonPropertyName("plan_programado")]
        public string PlanProgramado { get; init; } = "";

        [JsonPropertyName("equipos_programados")]
        public int EquiposProgramados { get; init; }
    }

    private sealed class RespuestaCatalogo
    {
        [JsonPropertyName("extras_a_la_venta")]
        public bool ExtrasALaVenta { get; init; }

        [JsonPropertyName("planes")]
        public List<RespuestaPlan> Planes { get; init; } = new();
    }

    private sealed class RespuestaTramo
    {
        [JsonPropertyName("hasta_extra")]
        public int HastaExtra { get; init; }

        [JsonPropertyName("precio_mensual_usd")]
        public decimal PrecioMensual { get; init; }
    }

    private sealed class RespuestaPlan
    {
        [JsonPropertyName("id")]
        public string Id { get; init; } = "";

        [JsonPropertyName("nombre")]
        public string Nombre { get; init; } = "";

        [JsonPropertyName("disponible")]
        public bool Disponible { get; init; }

        [JsonPropertyName("de_pago")]
        public bool DePago { get; init; }

        [JsonPropertyName("limite_equipos")]
        public int LimiteEquipos { get; init; }

        [JsonPropertyName("precio_mensual_usd")]
        public decimal PrecioMensual { get; init; }

        [JsonPropertyName("precio_anual_usd")]
        public decimal PrecioAnual { get; init; }

        [JsonPropertyName("resumen")]
        public string Resumen { get; init; } = "";

        [JsonPropertyName("extras_maximo")]
        public int ExtrasMaximo { get; init; }

        [JsonPropertyName("tramos_extra")]
        public List<RespuestaTramo> TramosExtra { get; init; } = new();
    }
}
