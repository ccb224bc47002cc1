namespace SysaDex.Gui.Nucleo;

/// <summary>
/// La identidad de cada comando de la bandeja —abrir, estado, los atajos, seguir en bandeja,
/// salir—.
/// </summary>
public enum IdMenuBandeja
{
    Abrir,
    Estado,

    /// <summary>"Analizar una carpeta…".</summary>
    EscanearCarpeta,

    AbrirCuarentena,

    /// <summary>
    /// Same name as the AlCerrarVentana choice, offered from the tray.
    /// </summary>
    SeguirEnBandeja,

    Salir
}
