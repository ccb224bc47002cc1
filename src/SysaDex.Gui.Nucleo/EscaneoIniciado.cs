namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Resultado de intentar iniciar un escaneo directo.
/// </summary>
/// <param name="Exito">Indica si el programa acepto iniciar el proceso.</param>
/// <param name="Mensaje">Describe el alcance iniciado o la causa del error.</param>
public sealed record EscaneoIniciado(bool Exito, string Mensaje);
