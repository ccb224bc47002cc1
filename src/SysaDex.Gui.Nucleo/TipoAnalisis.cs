namespace SysaDex.Gui.Nucleo;

/// <summary>
/// El modo del análisis: rápido, completo o de una carpeta que elige el usuario.
/// </summary>
public enum TipoAnalisis { Rapido, Completo, Carpeta }
