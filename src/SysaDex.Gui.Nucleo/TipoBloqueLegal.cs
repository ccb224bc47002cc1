namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Tipo de bloque del modelo del documento legal.
/// </summary>
public enum TipoBloqueLegal
{
    /// <summary>
    /// Subtítulo de sección.
    /// </summary>
    Seccion,

    /// <summary>
    /// Subtítulo de orden inferior, dentro de una sección.
    /// </summary>
    Subseccion,

    /// <summary>
    /// Párrafo de texto.
    /// </summary>
    Parrafo,

    /// <summary>
    /// Viñeta de una lista de apuntes.
    /// </summary>
    Vineta
}
