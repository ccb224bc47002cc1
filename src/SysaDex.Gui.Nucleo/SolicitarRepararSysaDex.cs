namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Pide al programa en segundo plano devolver a SysaDex su configuracion recomendada.
/// </summary>
public sealed record SolicitarRepararSysaDex();
