namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Pide abrir el recorrido guiado de SysaDex.
/// </summary>
public sealed record SolicitarRecorrido();
