namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Lo que la X de la ventana hace, en código.
/// </summary>
public enum AccionAlCerrar
{
    /// <summary>No acaba: la ventana se esconde.</summary>
    Ocultar,

    /// <summary>Cierra de verdad.</summary>
    Cerrar
}
