namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Las formas del escaneo de carpetas raíz.
/// </summary>
public enum TipoEscaneoRaices
{
    /// <summary>El rápido.</summary>
    Rapido,

    /// <summary>Barrido entero (todas las carpetas raíz).</summary>
    Completo
}
