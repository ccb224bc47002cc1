namespace SysaDex.Gui.Nucleo;

/// <summary>
/// La secuencia de refresco del ciclo confirmar-y-sincronizar (la
/// fila recién decidida se quedaba <b>desaparecida</b>, no "Procesando", porque se
/// rehidrataba antes de que el agente vaciara la cola).
///
/// Puro: el acceso y el reloj entran como funciones inyectadas, así que se prueba fuera
/// de pantalla. Contrato de <c>contratos-gui</c> §7.1: <c>SincronizarAhoraAsync</c>
/// devuelve <c>false</c> <b>sin error duro</b> cuando el decidir llegó pero el sellado
/// de transición aún no ve la pasada estable; en ese caso hay que <b>esperar</b> y
/// reintentar una vez, no rehidratar a ciegas. Tras la sincronización (y su reintento,
/// si hizo falta) se rehidrata después de una breve espera para que salga la fila.
/// </summary>
public static class SincronizacionTrasDecision
{
    /// <summary>
    /// La espera antes de reintentar la sincronización, para dar al agente un ciclo de
    /// fondo en el que vaciar su cola.
    /// <para>Su validez depende de que el agente vacíe su cola en el ciclo de fondo.</para>
    /// </summary>
    public static readonly TimeSpan EsperaMinimaDelAgente = TimeSpan.FromSeconds(11);

    /// <summary>
    /// Lo justo para que el flanco de salida corra antes de rehidratar, para que la
    /// fila se desvanezca en su sitio y no desaparezca de golpe.
    /// </summary>
    public static readonly TimeSpan EsperaParaQueSalga = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Ejecuta la secuencia: sincroniza (con un reintento tras la espera mínima del
    /// agente si el sellado de transición no ve la pasada aún estable), espera a que
    /// salga la fila y rehidrata. Si la sincronización lanza un error duro, no se
    /// rehidrata.
    /// </summary>
    /// <param name="sincronizar">Pulsa «Sincronizar ahora»; cierto si el agente confirmó el envío (contratos-gui §7.1).</param>
    /// <param name="esperar">El paso del tiempo (en producción, una espera de vista); así se prueba sin tiempo real.</param>
    /// <param name="refrescar">Rehidrata la cola ya sincronizada y arma el flanco de desvanecimiento.</param>
    public static async Task EjecutarAsync(Func<Task<bool>> sincronizar, Func<TimeSpan, Task> esperar, Func<Task> refrescar)
    {
        // Checked before anything runs, so a missing delegate fails without syncing, waiting or
        // rehydrating.
        ArgumentNullException.ThrowIfNull(sincronizar);
        ArgumentNullException.ThrowIfNull(esperar);
        ArgumentNullException.ThrowIfNull(refrescar);

        // A hard error thrown by sincronizar propagates from here, so neither wait runs and the
        // queue is not rehydrated.
        if (!await sincronizar())
        {
            // Falso sin error duro: transición sellada o reenvío aún inestable. Se espera
            // a que el sellado vea la pasada estable y se reintenta una vez (§7.1); si
            // tampoco confirma, se sigue igualmente.
            await esperar(EsperaMinimaDelAgente);
            // The retry result is ignored: the sequence continues whether or not it confirmed, and
            // there is no third attempt.
            await sincronizar();
        }

        // Always reached when nothing threw. In the worst case the wait is 11 s plus 3 s, 14 s in
        // total, before the row is rehydrated.
        await esperar(EsperaParaQueSalga);
        await refrescar();
    }
}
