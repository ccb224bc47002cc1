namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Pide al programa en segundo plano completar la proteccion recomendada.
/// </summary>
public sealed record SolicitarProtegerEquipo();
