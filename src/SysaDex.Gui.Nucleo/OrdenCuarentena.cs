namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Los dos criterios de orden de la lista de cuarentena: por gravedad y el más reciente arriba.
/// </summary>
public enum OrdenCuarentena { GravedadDescendente, FechaDescendente }
