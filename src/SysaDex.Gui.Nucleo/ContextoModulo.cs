namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Lo que la capa que corre un módulo le ofrece a ese módulo.
/// </summary>
/// <param name="Manifiesto">El manifiesto del módulo.</param>
/// <param name="Bus">El bus de eventos.</param>
/// <param name="Estacion">Si la pieza se está corriendo en la estación.</param>
public sealed record ContextoModulo(
    ManifiestoModulo Manifiesto,
    IBusDeEventos Bus,
    bool Estacion = false);
