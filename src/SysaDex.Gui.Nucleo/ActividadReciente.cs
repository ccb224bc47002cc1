namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Representa una accion reciente que el usuario realizo.
/// </summary>
/// <param name="Texto">Describe que se hizo.</param>
/// <param name="Fecha">Indica cuando se hizo.</param>
/// <param name="Tipo">Agrupa la accion por color y lectura rapida.</param>
public sealed record ActividadReciente(
    string Texto,
    DateTime Fecha,
    string Tipo);
