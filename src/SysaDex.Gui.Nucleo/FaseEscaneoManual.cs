namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Las fases de un escaneo manual.
/// </summary>
public enum FaseEscaneoManual { Ninguno, Contando, Escaneando, Terminado, Cancelado }
