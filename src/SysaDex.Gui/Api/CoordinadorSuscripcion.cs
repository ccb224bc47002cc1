using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui.Api;

/// <summary>Puente entre la pantalla y las operaciones de la suscripción: consulta su estado, arranca una
/// prueba, comienza el proceso de pago, cambia el plan o el cobro automático y pide el enlace al portal de pagos,
/// todo contra el servidor de la cuenta. Las peticiones llegan y los resultados salen por el bus de eventos.</summary>
/// <remarks>Tras abrir el navegador para pagar o cambiar el plan, la cuenta se vuelve a consultar cada cierto tiempo
/// hasta que aparece activa o vence el plazo del sondeo.</remarks>
internal sealed class CoordinadorSuscripcion : IDisposable
{
    private readonly SuscripcionClient _cliente;
    private readonly IBusDeEventos _bus;
    private readonly Action<string> _abrirNavegador;
    private readonly Func<string, string, string> _pedirVerificacion;
    private readonly Func<string, bool> _confirmar;
    private readonly Func<TimeSpan, Task> _esperar;

    /// <summary>
    /// Both are static, so changing either affects every instance from the next IniciarSondeo. With
    /// the defaults, polling lasts up to 10 min at one query every 6 s, about 100 queries.
    /// </summary>
    internal static TimeSpan IntervaloSondeo { get; set; } = TimeSpan.FromSeconds(6);
    internal static TimeSpan DuracionSondeo { get; set; } = TimeSpan.FromMinutes(10);
    private readonly Func<string, string, bool> _confirmarCambio;
    private DispatcherTimer? _sondeo;
    private DateTime _sondeoHasta;
    internal const string TextoEsperandoConfirmacion = "Aplicando el cambio en tu cuenta…";

    /// <summary>La última cuenta que se recibió.</summary>
    public SuscripcionActualizada? Ultima { get; private set; }

    /// <summary>
    /// This fingerprint of the plan fields shows when a plan change has reached the account. With
    /// no account it is "|||".
    /// </summary>
    internal static string HuellaPlan(SuscripcionActualizada? s) => $"{s?.Plan}|{s?.LimiteEquipos}|{s?.PlanProgramado}|{s?.EquiposProgramados}";
    /// <summary>
    /// True only while the polling timer is running.
    /// </summary>
    public bool SondeandoPago => _sondeo is { IsEnabled: true };

    public CoordinadorSuscripcion(
        SuscripcionClient cliente,
        IBusDeEventos bus,
        Action<string> abrirNavegador,
        Func<string, string, string> pedirVerificacion,
        Func<string, bool> confirmar,
        Func<TimeSpan, Task>? esperar = null,
        Func<string, string, bool>? confirmarCambio = null)
    {
        _cliente = cliente;
        _bus = bus;
        _abrirNavegador = abrirNavegador;
        _pedirVerificacion = pedirVerificacion;
        _confirmar = confirmar;
        // Injectable so the waits can be shortened; it defaults to Task.Delay.
        _esperar = esperar ?? Task.Delay;
        // Without its own dialog, a plan change reuses confirmar and ignores the button text.
        _confirmarCambio = confirmarCambio ?? ((texto, _) => confirmar(texto));

        // Each handler starts its operation and returns without awaiting it, so requests can
        // overlap.
        _bus.Suscribir<SolicitarEstadoSuscripcion>(e => _ = ActualizarAsync());
        _bus.Suscribir<SolicitarEmpezarPrueba>(e => _ = EmpezarPruebaAsync());
        _bus.Suscribir<SolicitarPagarPlan>(e => _ = PagarAsync(e.PlanId, e.Periodo));
        _bus.Suscribir<SolicitarCobroAutomatico>(e => _ = CambiarCobroAsync(e.Activar));
        _bus.Suscribir<SolicitarPortalPagos>(e => _ = AbrirPortalAsync(e.Destino));
        _bus.Suscribir<SolicitarCambiarPlan>(e => _ = CambiarPlanAsync(e.PlanId, e.Periodo, e.Equipos));
    }

    /// <summary>Consulta el estado y lo publica. Si la consulta falla, publica el error y vuelve a poner al día la
    /// última cuenta conocida frente al reloj del equipo. Con la cuenta activa se detiene el sondeo.</summary>
    public async Task ActualizarAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, which is the dispatcher when
        // called from the UI, where the timer, the dialogs and the browser callbacks run.
        var estado = await _cliente.ObtenerAsync().ConfigureAwait(true);
        if (estado.Error is null)
        {
            Ultima = TextosSuscripcion.AlDia(estado, DateTime.UtcNow);
            _bus.Publicar(Ultima);
        }
        else
        {
            _bus.Publicar(estado);
            // On failure, the last known account is published again only when AlDia returns
            // something different from it.
            if (Ultima is { } u)
            {
                var al = TextosSuscripcion.AlDia(u, DateTime.UtcNow);
                if (al != u) { Ultima = al; _bus.Publicar(al); }
            }
        }

        // Only a successful "activa" stops polling; errors keep it running until the deadline.
        if (estado.Error is null && estado.Situacion == "activa") DetenerSondeo();
    }

    /// <summary>Arranca la prueba y luego vuelve a preguntar el estado.</summary>
    public async Task EmpezarPruebaAsync()
    {
        var (exito, mensaje) = await _cliente.EmpezarPruebaAsync().ConfigureAwait(true);
        _bus.Publicar(new AccionSuscripcionCompletada(exito, mensaje));
        await ActualizarAsync().ConfigureAwait(true);
    }

    /// <summary>Pide el enlace de pago de un plan del catálogo, lo abre en el navegador y empieza a sondear la cuenta.</summary>
    public async Task PagarAsync(string planId, string periodo)
    {
        // Paying needs a received catalog, so with no Ultima every plan is refused.
        var plan = Ultima?.Planes.FirstOrDefault(p => p.Id == planId && p.DePago && p.Disponible);
        if (plan is null || !TextosSuscripcion.PeriodoValido(periodo))
        {
            _bus.Publicar(new AccionSuscripcionCompletada(false, "Ese plan no se puede contratar ahora."));
            return;
        }

        var (url, mensaje) = await _cliente.CrearEnlaceDePagoAsync(plan.Id, periodo).ConfigureAwait(true);
        if (url is null)
        {
            _bus.Publicar(new AccionSuscripcionCompletada(false, mensaje));
            return;
        }

        try
        {
            // Only these exception types are turned into a message; others are not caught here.
            _abrirNavegador(url);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            Registro.Escribir($"CoordinadorSuscripcion: no se pudo abrir el navegador para el pago: {ex.Message}");
            _bus.Publicar(new AccionSuscripcionCompletada(false, "No se pudo abrir el navegador. Revisa que tengas uno instalado."));
            return;
        }

        _bus.Publicar(new AccionSuscripcionCompletada(true, mensaje + " Cuando termines de pagar, esta pantalla se actualiza sola."));
        // Polling starts only after the browser has opened.
        IniciarSondeo();
    }

    /// <summary>Activa o desactiva el cobro automático. Desactivarlo pide confirmación; en ambos casos se pide
    /// verificación y, si el cambio se aceptó, se espera a que la cuenta lo refleje.</summary>
    public async Task CambiarCobroAsync(bool activar)
    {
        if (Ultima is null || !TextosSuscripcion.Cobro(Ultima).Visible)
        {
            _bus.Publicar(new AccionSuscripcionCompletada(false, "El cobro automático no se puede cambiar en este momento."));
            await ActualizarAsync().ConfigureAwait(true);
            return;
        }

        // Only deactivating asks for confirmation. The order is confirm, then verify, then send.
        if (!activar && !_confirmar(
                "Tu plan no se renovará: conservas la protección completa hasta el final del periodo ya pagado y " +
                "después SysaDex pasa a Modo Básico (escaneo manual). Puedes volver a activarlo antes de esa fecha. " +
                "¿Desactivar el cobro automático?"))
        {
            _bus.Publicar(new AccionSuscripcionCompletada(false, "Cancelado."));
            await ActualizarAsync().ConfigureAwait(true);
            return;
        }

        var verificacion = _pedirVerificacion("cambiar_cobro_automatico", activar
            ? "Vas a reactivar el cobro automático de tu plan."
            : "Vas a desactivar el cobro automático de tu plan.");
        // A null from the verification prompt means the user backed out.
        if (verificacion is null)
        {
            _bus.Publicar(new AccionSuscripcionCompletada(false, "Cancelado."));
            await ActualizarAsync().ConfigureAwait(true);
            return;
        }

        var (exito, resultado) = await _cliente.CambiarCobroAutomaticoAsync(activar, verificacion).ConfigureAwait(true);
        _bus.Publicar(new AccionSuscripcionCompletada(exito, resultado));
        await ActualizarAsync().ConfigureAwait(true);
        // The wait runs only when the server accepted the change.
        if (!exito) return;

        await EsperarConfirmacionAsync(() =>
        {
            var s = Ultima;
            return s is not null && s.RenovacionAutomatica == activar;
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns at once if the change is already visible. Otherwise it queries again after 4, 6 and
    /// 8 s (18 s of waiting at most) and stops early once the change arrives. The finally always
    /// clears the in-progress state, even if a query throws.
    /// </summary>
    private async Task EsperarConfirmacionAsync(Func<bool> llego)
    {
        if (llego()) return;
        _bus.Publicar(new SuscripcionEnProceso(true, TextoEsperandoConfirmacion));
        try
        {
            foreach (var espera in new[] { 4, 6, 8 })
            {
                await _esperar(TimeSpan.FromSeconds(espera)).ConfigureAwait(true);
                await ActualizarAsync().ConfigureAwait(true);
                if (llego()) break;
            }
        }
        finally
        {
            _bus.Publicar(new SuscripcionEnProceso(false, ""));
        }
    }

    /// <summary>Pide verificación, obtiene el enlace al portal de pagos y lo abre: el del portal entero o el de
    /// cambiar el método de pago, según el destino.</summary>
    public async Task AbrirPortalAsync(string destino)
    {
        if (!TextosSuscripcion.DestinoValido(destino) || Ultima is not { } s || !TextosSuscripcion.TienePortal(s))
        {
            _bus.Publicar(new AccionSuscripcionCompletada(false, "No hay un portal de pagos que abrir para esta cuenta."));
            return;
        }

        var verificacion = _pedirVerificacion("abrir_portal_pagos", "Vas a abrir el portal de pagos para ver tus facturas o cambiar tu método de pago.");
        if (verificacion is null)
        {
            _bus.Publicar(new AccionSuscripcionCompletada(false, "Cancelado."));
            return;
        }

        var (enlaces, mensaje) = await _cliente.ObtenerPortalAsync(verificacion).ConfigureAwait(true);
        if (enlaces is null)
        {
            _bus.Publicar(new AccionSuscripcionCompletada(false, mensaje));
            return;
        }

        // "actualizar" opens the payment-method link when the server sent one, and the whole
        // portal otherwise.
        var url = destino == "actualizar" && enlaces.ActualizarPago.Length > 0 ? enlaces.ActualizarPago : enlaces.Portal;
        try
        {
            _abrirNavegador(url);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            Registro.Escribir($"CoordinadorSuscripcion: no se pudo abrir el navegador para el portal: {ex.Message}");
            _bus.Publicar(new AccionSuscripcionCompletada(false, "No se pudo abrir el navegador. Revisa que tengas uno instalado."));
            return;
        }

        var tarjeta = enlaces.Tarjeta.Length > 0 ? " Tu tarjeta registrada: " + enlaces.Tarjeta + "." : "";
        _bus.Publicar(new AccionSuscripcionCompletada(true, "Se abrió el portal de pagos en tu navegador." + tarjeta));
    }

    /// <summary>Cambia el plan, el periodo o los equipos adicionales. Primero se previsualiza el cambio y se pide
    /// confirmación con su importe, después verificación. Si el servidor devuelve un enlace, se abre en el navegador
    /// y se sondea la cuenta; si no, se espera a que la cuenta refleje el cambio.</summary>
    public async Task CambiarPlanAsync(string planId, string periodo, int equipos = 0)
    {
        var u = Ultima;
        // An empty planId keeps the current plan, and the current plan is accepted even when it is
        // no longer Disponible.
        var planValido = planId.Length == 0 || (u is not null && u.Planes.Any(p => p.Id == planId && p.DePago && (p.Disponible || p.Id == u.Plan)));
        // 0 means no change in extra equipment; any other value must be from 1 to 1000, and only
        // when extras are on sale.
        var equiposValidos = equipos == 0 || (u is not null && u.ExtrasALaVenta && equipos > 0 && equipos <= 1000);
        // An empty periodo keeps the current one. Changes are allowed only on an active account.
        if (u is null || u.Situacion != "activa" || !planValido || !equiposValidos || (periodo.Length > 0 && !TextosSuscripcion.PeriodoValido(periodo)))
        {
            _bus.Publicar(new AccionSuscripcionCompletada(false, "Ese cambio de plan no se puede hacer ahora."));
            return;
        }

        var (vista, mensajeVista) = await _cliente.PrevisualizarCambioAsync(planId, periodo, equipos).ConfigureAwait(true);
        if (vista is null) { _bus.Publicar(new AccionSuscripcionCompletada(false, mensajeVista)); return; }
        if (!_confirmarCambio(TextosSuscripcion.ConfirmacionCambio(vista.Tipo, vista.Mensaje, vista.EstimadoUsd, vista.PayPal, Ultima?.ExpiraEn), TextosSuscripcion.BotonCambio(vista.Tipo)))
        {
            _bus.Publicar(new AccionSuscripcionCompletada(false, "Cancelado."));
            return;
        }

        var verificacion = _pedirVerificacion("cambiar_plan", "Vas a cambiar tu plan de SysaDex.");
        if (verificacion is null)
        {
            _bus.Publicar(new AccionSuscripcionCompletada(false, "Cancelado."));
            return;
        }

        var (exito, url, resultado) = await _cliente.CambiarPlanAsync(planId, periodo, equipos, verificacion).ConfigureAwait(true);
        if (exito && url is not null)
        {
            try
            {
                _abrirNavegador(url);
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
            {
                Registro.Escribir($"CoordinadorSuscripcion: no se pudo abrir el navegador para cambiar el plan: {ex.Message}");
                _bus.Publicar(new AccionSuscripcionCompletada(false, "No se pudo abrir el navegador. Revisa que tengas uno instalado."));
                return;
            }
            _bus.Publicar(new AccionSuscripcionCompletada(true, resultado + " Cuando termines, esta pantalla se actualiza sola."));
            IniciarSondeo();
            return;
        }
        _bus.Publicar(new AccionSuscripcionCompletada(exito, TextosSuscripcion.FechaEnHoraLocal(resultado, Ultima?.ExpiraEn)));
        // The fingerprint is taken before the refresh, so a refresh that already shows the change
        // ends the wait at once.
        var antes = HuellaPlan(Ultima);
        await ActualizarAsync().ConfigureAwait(true);
        if (!exito) return;
        await EsperarConfirmacionAsync(() => Ultima is not null && HuellaPlan(Ultima) != antes).ConfigureAwait(true);
    }

    /// <summary>Consulta la cuenta a intervalos de IntervaloSondeo hasta que pase DuracionSondeo o la cuenta aparezca
    /// activa.</summary>
    private void IniciarSondeo()
    {
        // Calling this again extends the deadline. The timer and its Tick handler are created only
        // once, so handlers never pile up.
        _sondeoHasta = DateTime.UtcNow + DuracionSondeo;
        if (_sondeo is null)
        {
            _sondeo = new DispatcherTimer();
            _sondeo.Tick += (_, _) =>
            {
                // The deadline is checked before each query, and a tick does not wait for the
                // previous query to finish.
                if (DateTime.UtcNow > _sondeoHasta) { DetenerSondeo(); return; }
                _ = ActualizarAsync();
            };
        }
        // Read on every start, so a new IntervaloSondeo applies from the next start.
        _sondeo.Interval = IntervaloSondeo;
        _sondeo.Start();
    }

    private void DetenerSondeo() => _sondeo?.Stop();

    public void Dispose() => DetenerSondeo();
}
