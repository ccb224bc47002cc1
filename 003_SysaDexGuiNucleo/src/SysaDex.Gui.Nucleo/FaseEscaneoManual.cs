namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Las fases de un escaneo manual.
/// </summary>
public enum FaseEscaneoManual { Contando, Escaneando, Terminado, Cancelado }
