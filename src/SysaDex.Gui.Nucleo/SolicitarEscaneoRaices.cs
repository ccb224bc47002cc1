namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Pide un escaneo directo de inicio, usb, red o equipo completo.
/// </summary>
/// <param name="Tipo">Alcance seleccionado en la interfaz.</param>
public sealed record SolicitarEscaneoRaices(TipoEscaneoRaices Tipo);
