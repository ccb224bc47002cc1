/*
 * Walks the user through making this machine the primary one for their account, using injected
 * delegates for agent state, enrollment, status polling, the auth token, yes/no prompts, notices
 * and delays. After the agent reports it is ready but not configured and the user agrees, it
 * starts enrollment and polls the join phase once per second until it reaches "Configurada",
 * "Error" or the poll limit. A PLAN_REQUERIDO error, when a trial delegate exists, leads to one
 * trial offer; if the trial starts, enrollment begins again. Each outcome is returned as a
 * ResultadoProteger.
 */
using SysaDex.Gui.Ipc;

namespace SysaDex.Gui.Api;

public sealed class CoordinadorPrincipal
{
    private readonly Func<Task<ResultadoEstadoAgente>> _estado;
    private readonly Func<string, Task<ResultadoUnirse>> _inscribir;
    private readonly Func<Task<ResultadoUnion>> _consultar;
    private readonly Func<string> _token;
    private readonly Func<string, string, string, string, bool> _preguntar;
    private readonly Action<string, string, bool> _avisar;
    private readonly Func<TimeSpan, Task> _esperar;
    private readonly int _maxSondeos;
    private readonly Func<Task<(bool Ok, string Mensaje)>>? _empezarPrueba;
    /// <summary>
    /// True while ProponerAsync runs and cleared in its finally, so a call made during another's
    /// awaits returns NoAplica instead of starting a second enrollment.
    /// </summary>
    private bool _enCurso;

    /// <summary>
    /// Pause before the single retry that IniciarInscripcionAsync makes after DEMASIADOS_INTENTOS.
    /// </summary>
    internal static TimeSpan EsperaEntreIntentos { get; set; } = TimeSpan.FromSeconds(6);
    /// <summary>
    /// Invoked only on the Protegido path, after the success notice.
    /// </summary>
    public Action? AlProteger { get; set; }

    public CoordinadorPrincipal(
        Func<Task<ResultadoEstadoAgente>> estado,
        Func<string, Task<ResultadoUnirse>> inscribir,
        Func<Task<ResultadoUnion>> consultar,
        Func<string> token,
        Func<string, string, string, string, bool> preguntar,
        Action<string, string, bool> avisar,
        Func<TimeSpan, Task>? esperar = null,
        int maxSondeos = 90,
        Func<Task<(bool Ok, string Mensaje)>>? empezarPrueba = null)
    {
        _estado = estado;
        _inscribir = inscribir;
        _consultar = consultar;
        _token = token;
        _preguntar = preguntar;
        _avisar = avisar;
        // Without an injected delay the waits are real Task.Delay calls.
        _esperar = esperar ?? Task.Delay;
        // With the default of 90 and one-second waits, each enrollment attempt polls for about 90
        // seconds plus call time.
        _maxSondeos = maxSondeos;
        _empezarPrueba = empezarPrueba;
    }

    public async Task<ResultadoProteger> ProponerAsync()
    {
        if (_enCurso)
        {
            return ResultadoProteger.NoAplica;
        }

        _enCurso = true;
        try
        {
            var estado = await _estado().ConfigureAwait(true);
            // A null Estado fails the property pattern, so the proposal requires a connected agent
            // that reports BackendListo true and Configurado false.
            if (!estado.Conectado || estado.Estado is not { Configurado: false, BackendListo: true })
            {
                return ResultadoProteger.NoAplica;
            }

            // An enrollment already in the "Uniendo" phase is left to finish, and the user is not
            // asked.
            if (string.Equals(estado.Estado.Inscripcion, "Uniendo", StringComparison.Ordinal))
            {
                return ResultadoProteger.NoAplica;
            }

            if (!_preguntar(
                    "Proteger este equipo",
                    "Este equipo todavía no está protegido por tu cuenta. Si lo proteges ahora, será el equipo principal: desde él administras los demás equipos y apruebas los que se unan después.",
                    "Proteger este equipo",
                    "Ahora no"))
            {
                return ResultadoProteger.Rechazado;
            }

            // Ensures the trial is offered at most once; once set, it also allows the second
            // enrollment attempt to retry after DEMASIADOS_INTENTOS.
            var pruebaOfrecida = false;
            while (true)
            {
                var inicio = await IniciarInscripcionAsync(pruebaOfrecida).ConfigureAwait(true);
                if (!inicio.Iniciado)
                {
                    _avisar("No se pudo proteger este equipo", inicio.Mensaje, false);
                    return ResultadoProteger.Fallo;
                }

                var faltaPlan = false;
                for (var i = 0; i < _maxSondeos && !faltaPlan; i++)
                {
                    await _esperar(TimeSpan.FromSeconds(1)).ConfigureAwait(true);
                    var sondeo = await _consultar().ConfigureAwait(true);
                    if (!sondeo.Conectado)
                    {
                        // A disconnected poll still uses up one of the _maxSondeos iterations.
                        continue;
                    }

                    if (sondeo.Fase == "Configurada")
                    {
                        _avisar("Equipo protegido", "Este equipo ya está protegido y es el principal de tu cuenta.", true);
                        AlProteger?.Invoke();
                        return ResultadoProteger.Protegido;
                    }

                    if (sondeo.Fase == "Error")
                    {
                        // Any other error code, or a repeated PLAN_REQUERIDO after the trial, ends
                        // in Fallo with a message built from the code.
                        if (sondeo.Codigo == "PLAN_REQUERIDO" && _empezarPrueba is not null && !pruebaOfrecida)
                        {
                            pruebaOfrecida = true;
                            faltaPlan = true;
                        }
                        else
                        {
                            _avisar("No se pudo proteger este equipo",
                                AgenteIpcClient.MensajeDePrincipalFallido(sondeo.Codigo), false);
                            return ResultadoProteger.Fallo;
                        }
                    }
                }

                // Reaching here without faltaPlan means every poll ran without a final phase.
                if (!faltaPlan)
                {
                    _avisar("No se pudo proteger este equipo",
                        "Se agotó el tiempo de espera. Revisa tu conexión e inténtalo de nuevo.", false);
                    return ResultadoProteger.Fallo;
                }

                // A null result means the trial started, so the outer loop starts enrollment
                // again.
                var prueba = await OfrecerPruebaAsync().ConfigureAwait(true);
                if (prueba is not null)
                {
                    return prueba.Value;
                }
            }
        }
        finally
        {
            _enCurso = false;
        }
    }

    private async Task<ResultadoUnirse> IniciarInscripcionAsync(bool reintentoPermitido)
    {
        var inicio = await _inscribir(_token()).ConfigureAwait(true);
        // At most one retry; the second result is returned whether or not it succeeded.
        if (!inicio.Iniciado && reintentoPermitido && inicio.Codigo == "DEMASIADOS_INTENTOS")
        {
            await _esperar(EsperaEntreIntentos).ConfigureAwait(true);
            inicio = await _inscribir(_token()).ConfigureAwait(true);
        }

        return inicio;
    }

    private async Task<ResultadoProteger?> OfrecerPruebaAsync()
    {
        var acepta = _preguntar(
            "Primero, tu prueba gratuita",
            "Para proteger este equipo hay que elegir un plan. Empieza tu prueba gratuita de 10 días: no cuesta nada ni pide tarjeta, y los días empiezan a contar al proteger este equipo. ¿La empiezo y sigo?",
            "Empezar prueba y proteger",
            "Ahora no");
        if (!acepta)
        {
            return ResultadoProteger.Rechazado;
        }

        // Only reached after faltaPlan was set, which required _empezarPrueba to be non-null.
        var (ok, mensaje) = await _empezarPrueba!().ConfigureAwait(true);
        if (!ok)
        {
            _avisar("No se pudo empezar la prueba", mensaje, false);
            return ResultadoProteger.Fallo;
        }

        return null;
    }
}
