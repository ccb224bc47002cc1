namespace SysaDex.Gui.Ipc;

/// <summary>
/// Lo que la interfaz revisa antes de mandarle al agente un dato de la Estación: el código de unión que teclea
/// la persona y el identificador de un incidente de la cuarentena.
/// </summary>
public static class ValidacionEstacion
{
    /// <summary>
    /// El código de unión: 4 caracteres, un guion y 8 más, letras y cifras (por ejemplo <c>ABCD-EFGH2345</c>).
    /// Se quitan los espacios de los extremos y se pasa a mayúsculas antes de mirarlo.
    /// </summary>
    public static bool TryNormalizarCodigo(string escrito, out string codigo)
    {
        // A null input becomes empty and then fails the length check, so null never reaches the
        // caller.
        codigo = (escrito ?? "").Trim().ToUpperInvariant();
        // 13 is 4 + hyphen + 8. Remove(4, 1) drops the hyphen, and the other 12 must be ASCII A–Z
        // or 0–9. Lower case was already raised, and accented letters fail.
        var valido = codigo.Length == 13 && codigo[4] == '-' &&
                     codigo.Remove(4, 1).All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9');
        // On failure the out value is empty, never the half-normalised text.
        if (!valido) codigo = "";
        return valido;
    }

    /// <summary>Un identificador de incidente: un UUID en su forma de 36 caracteres con guiones.</summary>
    public static bool UuidValido(string id) => Guid.TryParseExact(id, "D", out _);
}
