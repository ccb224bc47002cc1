namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Pide leer las preferencias locales para configurar aplicaciones nuevas.
/// </summary>
public sealed record SolicitarPreferenciasAplicacion();
