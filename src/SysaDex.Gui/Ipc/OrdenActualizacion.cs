namespace SysaDex.Gui.Ipc;

/// <summary>Órdenes relacionadas con las actualizaciones.</summary>
public enum OrdenActualizacion
{
    /// <summary>
    /// Buscar is zero, so a default order means a search.
    /// </summary>
    Buscar,
    ActualizarAhora,
    AutomaticaSi,
    AutomaticaNo,
}
