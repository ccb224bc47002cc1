namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Restaurar o eliminar de una tacada lo que hay en cuarentena, en vez de decidirlo
/// uno por uno. El resultado resume lo hecho y cuenta lo que ya no estaba
/// (<c>omitidos</c>).
/// </summary>
public static class CuarentenaEnLote
{
    /// <summary>Tope de elementos de un lote.</summary>
    public const int Maximo = 200;

    // Nombres de las acciones de lote.
    public const string AccionRestaurar = "restaurar_cuarentena_lote";
    public const string AccionEliminar = "eliminar_cuarentena_lote";

    // Los miles van con punto, sea cual sea la cultura del proceso.
    private static string N(int n) =>
        n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
         .Replace(',', '.');

    /// <summary>"1 archivo" / "2.604 archivos": cuenta siempre en plural salvo en uno.</summary>
    public static string Archivos(int n) => n == 1 ? "1 archivo" : $"{N(n)} archivos";

    /// <summary>
    /// Los tres primeros nombres y al cabo cuántos más, sin repetir la lista entera
    /// en una frase.
    /// </summary>
    public static string Muestra(IReadOnlyList<string> rutas)
    {
        var primeros = rutas.Take(3)
            .Select(r => EstadoInicio.NombreCorto(r, 40)).ToList();
        var dice = string.Join(", ", primeros);
        // For example, five paths give "a, b, c y 2 más". Three or fewer give just the names, and
        // an empty list gives an empty string.
        return rutas.Count <= primeros.Count ? dice : $"{dice} y {N(rutas.Count - primeros.Count)} más";
    }

    /// <summary>
    /// Frase de resultado: cuántos archivos se restauraron o eliminaron y, si los hay,
    /// cuántos ya no estaban en la cuarentena.
    /// </summary>
    public static string Resultado(bool restaurar, int hechos, int omitidos)
    {
        var resultado = restaurar
            ? (hechos == 1 ? "Se restauró 1 archivo" : $"Se restauraron {N(hechos)} archivos")
            : (hechos == 1 ? "Se eliminó 1 archivo" : $"Se eliminaron {N(hechos)} archivos");

        // This replaces the plural form, which would otherwise read "Se restauraron 0 archivos".
        if (hechos == 0)
        {
            resultado = restaurar ? "No se restauró ningún archivo" : "No se eliminó ningún archivo";
        }

        // A negative omitted count is treated as zero.
        if (omitidos <= 0)
        {
            return resultado + ".";
        }

        // For example, Resultado(false, 3, 1) gives "Se eliminaron 3 archivos; 1 ya no estaba en
        // la cuarentena."
        return resultado + (omitidos == 1
            ? "; 1 ya no estaba en la cuarentena."
            : $"; {N(omitidos)} ya no estaban en la cuarentena.");
    }
}
