namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Resultado de una accion de actualizacion publicada por el programa en segundo plano.
/// </summary>
/// <param name="Exito">Indica si la tarea terminó correctamente.</param>
/// <param name="Mensaje">Describe el resultado visible de la tarea.</param>
public sealed record AccionActualizacionCompletada(bool Exito, string Mensaje);
