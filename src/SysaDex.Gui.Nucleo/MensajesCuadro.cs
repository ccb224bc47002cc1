using System.Windows;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// AlCerrar may be null. Any FrameworkElement can be shown, not only a MarcoCuadro.
/// </summary>
public sealed record SolicitarMostrarCuadro(FrameworkElement Cuadro, Action? AlCerrar);

public sealed record SolicitarCerrarCuadro();
