namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Los cuatro niveles del escudo.
/// </summary>
public enum NivelEscudo { Desconocido, Ok, Atencion, Amenaza }
