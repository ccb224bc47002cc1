/*
 * Routes in-process events to handlers registered per exact type T, looked up by typeof(T).
 * Suscribir adds a handler under the lock and returns a disposable that removes it. Publicar
 * copies the handler list under that same lock and then calls the handlers outside it, so a
 * handler may subscribe or unsubscribe during delivery without disturbing the loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Bus de eventos en proceso: Publish/Subscribe por tipo de evento. Un `lock` simple protege la lista de
/// suscriptores; cada publicación entrega a una copia de la lista tomada bajo el candado.
/// </summary>
public sealed class BusDeEventos : IBusDeEventos
{
    private readonly object _candado = new();
    private readonly Dictionary<Type, List<Delegate>> _suscriptores = new();

    public event Action<Type, Exception>? ErrorEnSuscriptor;

    public IDisposable Suscribir<T>(Action<T> manejador)
    {
        ArgumentNullException.ThrowIfNull(manejador);
        lock (_candado)
        {
            if (!_suscriptores.TryGetValue(typeof(T), out var lista))
                _suscriptores[typeof(T)] = lista = new List<Delegate>();
            lista.Add(manejador);
        }

        return new Suscripcion(() =>
        {
            lock (_candado)
            {
                // List.Remove drops only one occurrence, so a handler subscribed twice stays until
                // both subscriptions are disposed.
                if (_suscriptores.TryGetValue(typeof(T), out var lista))
                    lista.Remove(manejador);
            }
        });
    }

    public void Publicar<T>(T evento)
    {
        Delegate[] copia;
        lock (_candado)
        {
            copia = _suscriptores.TryGetValue(typeof(T), out var lista)
                ? lista.ToArray()
                : Array.Empty<Delegate>();
        }

        foreach (var manejador in copia)
        {
            try
            {
                ((Action<T>)manejador)(evento);
            }
            catch (Exception error)
            {
                // A throwing handler is reported here, and the remaining handlers still receive
                // the event.
                ErrorEnSuscriptor?.Invoke(typeof(T), error);
            }
        }
    }

    private sealed class Suscripcion : IDisposable
    {
        private Action? _alCancelar;

        public Suscripcion(Action alCancelar) => _alCancelar = alCancelar;

        /// <summary>
        /// The exchange ensures the removal runs at most once, even on repeated or concurrent
        /// Dispose calls.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _alCancelar, null)?.Invoke();
    }
}
