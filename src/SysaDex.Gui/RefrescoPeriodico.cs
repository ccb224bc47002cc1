namespace SysaDex.Gui;

/// <summary>
/// Repite <paramref name="accion"/> cada <paramref name="intervalo"/> hasta que
/// se tire. Nació por la cuarentena del agente: los detalles se ven en la pantalla
/// de errores, y un temporizador de refresco hubiera limpiado el mensaje a los
/// pocos segundos.
///
/// Disparo y mantenida son cosas distintas, y por eso no es un candado simple: si
/// <paramref name="accion"/> tarda más que el intervalo —ir al servidor puede— el
/// tic siguiente NO corre encima del anterior; simplemente se deja pasar. Así que
/// el rebote no se acumula en ningún sitio: o se salta en la puerta, o queda
/// esperando en el siguiente intervalo.
///
/// Va en un hilo de fondo a propósito, no en el despertador de la ventana
/// (System.Windows.Threading.DispatcherTimer), para no enredarse con los clics y
/// arrastres del usuario.
/// </summary>
internal sealed class RefrescoPeriodico : IDisposable
{
    private readonly CancellationTokenSource _parar = new();
    private readonly Func<Task> _accion;
    private int _enCurso; // 0 = libre; 1 = el rebote está ocupado rebotando (Interlocked)

    public RefrescoPeriodico(Func<Task> accion, TimeSpan intervalo)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(intervalo, TimeSpan.Zero);
        _accion = accion;
        // The loop runs on the thread pool, so the constructor returns at once and the action may
        // run on any thread, never the window's.
        _ = Task.Run(() => Bucle(intervalo));
    }

    private async Task Bucle(TimeSpan intervalo)
    {
        try
        {
            using var reloj = new PeriodicTimer(intervalo);
            while (await reloj.WaitForNextTickAsync(_parar.Token).ConfigureAwait(false))
                await Disparar().ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* se pararon a tiempo */ }
    }

    /// <summary>Un rebote a mano (al entrar a un panel); mismo freno que el despertador.</summary>
    public async Task<bool> Disparar()
    {
        if (_parar.IsCancellationRequested) return false;
        // Exchange sets 1 and returns the old value, so only a caller that saw 0 runs the action.
        // An overlapping tick or manual call gets false and is dropped, not queued.
        if (Interlocked.Exchange(ref _enCurso, 1) == 1) return false; // hay uno en curso: se deja pasar

        try
        {
            await _accion().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            // Un rebote que falla no rompe el panel: la pantalla queda como estaba y
            // el siguiente intervalo vuelve a jalar.
            Registro.Escribir($"RefrescoPeriodico: la acción falló y se reintenta en el próximo golpe: {ex.Message}");
            // True means the action ran, even if it failed. False only means stopped or already
            // busy.
            return true;
        }
        finally
        {
            // This reset is in finally so a throwing action can't leave the flag at 1 and block
            // every later tick.
            Volatile.Write(ref _enCurso, 0);
        }
    }

    public void Dispose() => _parar.Cancel();
}
