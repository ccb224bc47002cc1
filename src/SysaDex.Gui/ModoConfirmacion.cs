namespace SysaDex.Gui;

/// <summary>Acción que se pide confirmar.</summary>
public enum ModoConfirmacion
{
    /// <summary>
    /// Restaurar is zero, so a default mode asks to restore.
    /// </summary>
    Restaurar,
    Excluir,
}
