using System.Threading;

namespace SysaDex.Gui;

/// <summary>
/// Un único SysaDex corriendo, y una forma de que el segundo se lo haga saber.
///
/// El candado y los eventos son objetos con nombre en <c>Local\</c>, es decir, uno por sesión.
/// </summary>
internal sealed class InstanciaUnica : IDisposable
{
    readonly Mutex _candado;
    readonly EventWaitHandle _pedido;
    readonly EventWaitHandle _respuesta;
    readonly CancellationTokenSource _cierre = new();
    Thread? _oyente;
    bool _dueno;

    /// <summary>Si nadie más nos lo ha ganado.</summary>
    public bool EsLaPrimera { get; }

    /// <summary>Si este proceso ha pasado a atender <see cref="PedirALaPrimera"/>.</summary>
    public bool Escuchando => _oyente is not null;

    public InstanciaUnica(string nombre)
    {
        // The name goes after the Local\ prefix, so a backslash would change the namespace.
        if (string.IsNullOrWhiteSpace(nombre) || nombre.Contains('\\'))
            throw new ArgumentException("nombre no válido", nameof(nombre));
        // Only whoever creates the mutex owns it. A later launch gets the existing one without
        // owning it and ends up with EsLaPrimera false.
        _candado = new Mutex(initiallyOwned: true, "Local\\" + nombre + ".candado", out var yoLoTengo);
        _dueno = yoLoTengo;
        EsLaPrimera = yoLoTengo;
        _pedido = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\" + nombre + ".pedido");
        _respuesta = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\" + nombre + ".respuesta");
    }

    /// <summary>
    /// El segundo lanzamiento: le pide a la primera que se ponga delante y espera un momento
    /// la contestación. Devuelve si contestó a tiempo.
    /// </summary>
    public bool PedirALaPrimera(TimeSpan espera)
    {
        // Clears an answer left over from an earlier request, so WaitOne does not succeed straight
        // away.
        _respuesta.Reset();
        _pedido.Set();
        return _respuesta.WaitOne(espera);
    }

    /// <summary>Atiende los pedidos del resto desde un hilo aparte. <paramref name="alPedir"/> corre ahí y tiene que despachar al dueño de la interfaz.</summary>
    public void EscucharPedidos(Action alPedir)
    {
        if (!EsLaPrimera || _oyente is not null)
            return;
        _oyente = new Thread(() =>
        {
            var esperados = new[] { _pedido, _cierre.Token.WaitHandle };
            // Index 0 is a request; 1 is cancellation from Dispose, which ends the loop.
            while (WaitHandle.WaitAny(esperados) == 0)
            {
                try { alPedir(); }
                catch (Exception e)
                {
                    // La primera sigue viva pero no pudo traer su ventana al frente: la respuesta
                    // se envía igual y el lanzador no se entera.
                    Registro.Escribir($"InstanciaUnica: no se pudo traer la ventana al frente: {e.Message}");
                }
                // Sent even if alPedir failed, so the second launch stops waiting.
                _respuesta.Set();
            }
        })
        { IsBackground = true, Name = "SysaDex instancia unica" };
        _oyente.Start();
    }

    public void Dispose()
    {
        if (!_cierre.IsCancellationRequested) _cierre.Cancel();
        // Waits at most 2 s for a handler that is taking too long.
        _oyente?.Join(TimeSpan.FromSeconds(2));
        if (_dueno)
        {
            _dueno = false;
            // Sólo lo libera quien lo tiene; si falla por ser otro hilo, se ignora.
            try { _candado.ReleaseMutex(); } catch (ApplicationException) { }
        }
        _candado.Dispose();
        _pedido.Dispose();
        _respuesta.Dispose();
        _cierre.Dispose();
    }
}
