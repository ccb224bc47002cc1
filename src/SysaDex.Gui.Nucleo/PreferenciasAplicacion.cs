namespace SysaDex.Gui.Nucleo;

// Preferencias de la aplicación: qué hacer al cerrar la ventana, si se inicia con
// Windows y el error producido al aplicarlas, si lo hubo.
public sealed record PreferenciasAplicacionActualizadas(AlCerrarVentana AlCerrar, bool InicioConWindows, string? Error);

/// <summary>
/// Each preference has its own request message, so one can change without resending the other.
/// </summary>
public sealed record SolicitarCambiarAlCerrar(AlCerrarVentana Valor);

public sealed record SolicitarCambiarInicioConWindows(bool Activar);
