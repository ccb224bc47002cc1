namespace SysaDex.Gui.Api;

/// <summary>Paso que sigue tras un intento de reautenticación.</summary>
public enum SiguientePasoReauth
{
    /// <summary>
    /// NingunoExitoso is zero, so a default value already counts as success.
    /// </summary>
    NingunoExitoso,
    PedirTotp,
    PedirCodigoCorreo,
    Error,
}
