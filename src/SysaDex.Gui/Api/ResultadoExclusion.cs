namespace SysaDex.Gui.Api;

/// <summary>
/// Resultado de pedir la exclusión o borrado de la cuenta. Indica si hace falta confirmar la operación.
/// </summary>
public sealed record ResultadoExclusion(bool Exito, string Mensaje, bool RequiereConfirmacion);
