namespace SysaDex.Gui;

/// <summary>Tipo de diálogo mostrado al usuario.</summary>
public enum TipoDialogo
{
    /// <summary>
    /// Pregunta is zero, so a default dialog type is a question.
    /// </summary>
    Pregunta,
    Aviso,
    Peligro,
    Exito,
}
