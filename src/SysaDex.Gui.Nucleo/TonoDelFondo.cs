
namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Tono del fondo de la pantalla según el nivel del escudo.
/// </summary>
public sealed record TonoDelFondo(NivelEscudo Nivel);
