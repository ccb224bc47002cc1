using System.Windows;

namespace SysaDex.Gui.Nucleo;

public sealed record SolicitarMostrarCuadro(FrameworkElement Cuadro, System.Action? AlCerrar);

public sealed record SolicitarCerrarCuadro();
