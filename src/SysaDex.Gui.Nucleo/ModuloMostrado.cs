
namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Módulo de la pantalla principal al que el usuario pide ir (acceso rápido o pestaña de la
/// navegación), con la pestaña opcional dentro de ese módulo.
/// </summary>
public sealed record ModuloMostrado(string IdModulo, string? Pestana = null);
