/*
 * Registers class-wide command bindings on `Window`, so every window handles the system minimize,
 * maximize, restore and close commands. Whether each command is enabled depends on the window's
 * `ResizeMode` and `WindowState`.
 */
using System.Windows;
using System.Windows.Input;

namespace SysaDex.Gui;

internal static class ComandosDeVentana
{
    private static bool _registrado;

    internal static void Registrar()
    {
        // Each `RegisterClassCommandBinding` call adds another binding, so the flag keeps repeat
        // calls from doubling the handlers.
        if (_registrado) return;
        _registrado = true;
        Enlazar(SystemCommands.MinimizeWindowCommand, SystemCommands.MinimizeWindow, PuedeMinimizar);
        Enlazar(SystemCommands.MaximizeWindowCommand, SystemCommands.MaximizeWindow, PuedeMaximizar);
        Enlazar(SystemCommands.RestoreWindowCommand, SystemCommands.RestoreWindow, v => v.WindowState != WindowState.Normal);
        Enlazar(SystemCommands.CloseWindowCommand, SystemCommands.CloseWindow, _ => true);
    }

    internal static bool PuedeMinimizar(Window v)
        => v.ResizeMode is ResizeMode.CanMinimize or ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;

    /// <summary>
    /// Reads as (CanResize or CanResizeWithGrip) and not already maximized; `CanMinimize` gives
    /// false.
    /// </summary>
    internal static bool PuedeMaximizar(Window v)
        => v.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip && v.WindowState != WindowState.Maximized;

    private static void Enlazar(RoutedCommand comando, Action<Window> accion, Func<Window, bool> puede)
        => CommandManager.RegisterClassCommandBinding(typeof(Window),
            new CommandBinding(comando,
                (remitente, _) => { if (remitente is Window v) accion(v); },
                (remitente, e) => { e.CanExecute = remitente is Window v && puede(v); }));
}
