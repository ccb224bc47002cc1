/*
 * Checks with the agent over IPC for suspended program groups that behave like ransomware, and
 * keeps one panel open for the group with the smallest `Segundos` value. `Notar` or the panel's
 * own timer calls `RevisarAsync`, which fetches the list and hands it to `Mostrar` on the window's
 * dispatcher. `Mostrar` closes the panel when the list is empty, updates it in place when the
 * chosen group is unchanged, or else replaces it with a new panel and a one-second timer. While
 * the window is hidden or minimized it also shows a tray balloon, at most once per group id.
 * `TerminarAsync` asks the agent to end a group, then checks again so the panel reflects the
 * result.
 */
using SysaDex.Gui.Ipc;
using SysaDex.Gui.Nucleo;
using System.Windows;
using System.Windows.Threading;

namespace SysaDex.Gui;

internal sealed class AvisoRansomware
{
    private readonly Window _ventana;
    private readonly AgenteIpcClient _agente;
    private readonly Func<bool> _hayCuadro;
    private readonly Action<FrameworkElement, Action> _mostrar;
    private readonly Action _cerrar;
    private readonly Func<IconoDeBandeja> _bandeja;
    private readonly Action? _antesDelGlobo;
    private readonly Func<GrupoSuspendido, Task>? _esMio;
    private readonly bool _estacion;

    /// <summary>
    /// Ids of groups already announced in a tray balloon; nothing removes them, so each id gets at
    /// most one balloon while this object lives.
    /// </summary>
    private readonly HashSet<long> _globos = [];
    private DispatcherTimer? _reloj;
    /// <summary>
    /// Drops a new check while one is still awaiting the agent, so timer ticks and `Notar` calls
    /// don't stack up requests.
    /// </summary>
    private bool _revisando;

    internal PanelRansomware? Panel { get; private set; }

    internal AvisoRansomware(
        Window ventana,
        AgenteIpcClient agente,
        Func<bool> hayCuadro,
        Action<FrameworkElement, Action> mostrar,
        Action cerrar,
        Func<IconoDeBandeja> bandeja,
        Func<GrupoSuspendido, Task>? esMio,
        bool estacion,
        Action? antesDelGlobo = null)
    {
        _ventana = ventana;
        _agente = agente;
        _hayCuadro = hayCuadro;
        _mostrar = mostrar;
        _cerrar = cerrar;
        _bandeja = bandeja;
        _esMio = esMio;
        _estacion = estacion;
        _antesDelGlobo = antesDelGlobo;
    }

    internal void Notar(int suspendidos)
    {
        // Still checks with zero suspended when a panel is open, so that the empty list reaches
        // `Mostrar` and closes it.
        if (suspendidos > 0 || Panel is not null)
            _ = RevisarAsync();
    }

    internal async Task RevisarAsync()
    {
        if (_revisando) return;
        _revisando = true;
        try
        {
            ResultadoRansomware r = await _agente.ListarRansomwareAsync();
            // When the agent is unreachable nothing changes, and an open panel stays as it is.
            if (!r.Conectado) return;
            // `Mostrar` creates and changes WPF elements, so it must run on the window's
            // dispatcher thread.
            _ventana.Dispatcher.Invoke(() => Mostrar(r.Grupos));
        }
        finally
        {
            _revisando = false;
        }
    }

    internal void Mostrar(IReadOnlyList<GrupoSuspendido> grupos)
    {
        if (grupos.Count == 0)
        {
            if (Panel is not null) _cerrar();
            return;
        }
        // Example: with groups whose `Segundos` are 12 and 4, the group with 4 is shown.
        GrupoSuspendido g = grupos.OrderBy(x => x.Segundos).First();
        if (!_ventana.IsVisible || _ventana.WindowState == WindowState.Minimized)
        {
            IconoDeBandeja? bandeja = _bandeja();
            // `HashSet.Add` returns false for an id already seen, which keeps a repeat check from
            // raising the same balloon again.
            if (bandeja is not null && bandeja.Activo && _globos.Add(g.Id))
            {
                _antesDelGlobo?.Invoke();
                bandeja.MostrarAviso(
                    "SysaDex detuvo un posible ransomware",
                    "Un programa se comportaba como un ransomware. Está detenido: ábrelo para decidir.");
            }
        }
        // Same group as before: only its data and the group count are refreshed, and the running
        // timer is kept.
        if (Panel is PanelRansomware ya && ya.Grupo.Id == g.Id)
        {
            ya.Actualizar(g, grupos.Count);
            return;
        }
        // Closes whatever dialog is showing, which may be an older panel for another group, before
        // the new one goes up.
        if (_hayCuadro()) _cerrar();
        var panel = new PanelRansomware(g, grupos.Count, _esMio is not null && !_estacion, _estacion);
        panel.TerminarPedido += grupo => _ = TerminarAsync(grupo);
        if (_esMio is not null) panel.EsMioPedido += grupo => _ = _esMio(grupo);
        var reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        Panel = panel;
        _reloj = reloj;
        // The close callback captures this panel and timer, so a late close of an older panel
        // cannot clear the newer `Panel` or `_reloj`.
        _mostrar(panel, () =>
        {
            reloj.Stop();
            if (Panel == panel) Panel = null;
            if (_reloj == reloj) _reloj = null;
        });
        var vueltas = 0;
        reloj.Tick += (_, _) =>
        {
            panel.Segundo();
            // Every fifth one-second tick, about every 5 s, checks again with the agent unless
            // `RevisionConAgente` is off.
            if (++vueltas % 5 == 0 && RevisionConAgente) _ = RevisarAsync();
        };
        reloj.Start();
    }

    /// <summary>
    /// Static, so turning it off affects the timers of every instance.
    /// </summary>
    internal static bool RevisionConAgente { get; set; } = true;

    private async Task TerminarAsync(GrupoSuspendido g)
    {
        Panel?.Ocupado("Cerrando el programa y poniéndolo en cuarentena…");
        ResultadoConfirmar r = await _agente.TerminarRansomwareAsync(g.Id);
        if (!r.Confirmado) Panel?.Error(r.Error ?? "No se pudo cerrar.");
        // Checks again whether or not the agent confirmed, so the panel closes or moves to the
        // next group.
        await RevisarAsync();
    }
}
