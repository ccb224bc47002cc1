namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Pide a la ventana principal navegar hasta un modulo y pestana concretos.
/// </summary>
/// <param name="IdModulo">Identificador conocido por el puente de acciones.</param>
/// <param name="Pestana">Pestana o seccion opcional dentro del modulo.</param>
public sealed record SolicitarIrAModulo(string IdModulo, string? Pestana = null);
