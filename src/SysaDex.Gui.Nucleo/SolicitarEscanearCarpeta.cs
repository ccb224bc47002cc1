namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Pide iniciar un analisis de una carpeta seleccionada.
/// </summary>
/// <param name="Ruta">Carpeta que debe analizarse.</param>
public sealed record SolicitarEscanearCarpeta(string Ruta);
