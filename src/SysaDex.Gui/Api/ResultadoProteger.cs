namespace SysaDex.Gui.Api;

/// <summary>Resultado de una petición de protección.</summary>
public enum ResultadoProteger
{
    /// <summary>
    /// NoAplica is zero, so an unset or default result reads as this value.
    /// </summary>
    NoAplica,
    Rechazado,
    Protegido,
    Fallo,
}
