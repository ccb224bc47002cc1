namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Pide al inicio las ultimas acciones personales.
/// </summary>
public sealed record SolicitarActividadReciente();
