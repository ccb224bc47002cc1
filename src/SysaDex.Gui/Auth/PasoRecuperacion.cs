namespace SysaDex.Gui.Auth;

/// <summary>Resultado de un paso de recuperación de cuenta.</summary>
public enum PasoRecuperacion
{
    /// <summary>
    /// Listo is zero, so an unassigned step reads as finished.
    /// </summary>
    Listo,
    Requiere2FA,
    SegundoFactorInvalido,
    CodigoInvalido,
    ContrasenaInvalida,
    ContrasenaReutilizada,
    DemasiadosIntentos,
    Error,
}
