namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Lo que la X de la ventana hace. La decide el usuario en Configuración → Ventana.
/// </summary>
public enum AlCerrarVentana { SeguirEnBandeja, Salir }
