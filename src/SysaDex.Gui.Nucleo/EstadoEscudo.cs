namespace SysaDex.Gui.Nucleo;

/// <summary>
/// El escudo de la ventana: qué ve quien usa el equipo de un vistazo.
/// </summary>
public enum EstadoEscudo { Ok, Advertencia, Amenaza, Desconocido }
