
/*
 * Holds the labels, help texts and button captions for the three scan options, and maps a
 * TipoAnalisis to the matching help text and button caption.
 */
namespace SysaDex.Gui.Nucleo;

/// <summary>
///     Textos de las opciones para lanzar un análisis.
/// </summary>
public static class TextosAnalisis
{
    public const string Rapido = "Rápido";
    public const string Completo = "Completo";
    public const string Carpeta = "Carpeta";

    public const string BotonAnalizar = "Analizar ahora";

    public const string BotonCarpeta = "Elegir carpeta…";

    public const string AyudaRapido =
        "Las carpetas donde suelen entrar las amenazas. Unos minutos.";
    public const string AyudaCompleto =
        "Todos los discos, en segundo plano. Puede tardar horas.";
    public const string AyudaCarpeta =
        "La carpeta que elijas tú.";

    /// <summary>
    /// Any value other than Completo or Carpeta, even one outside the enum, falls back to the
    /// quick-scan help.
    /// </summary>
    public static string Descripcion(TipoAnalisis t) => t switch
    {
        TipoAnalisis.Completo => AyudaCompleto,
        TipoAnalisis.Carpeta => AyudaCarpeta,
        _ => AyudaRapido,
    };

    /// <summary>
    /// Only Carpeta gets the folder-picker caption; every other type gets the analyse-now caption.
    /// </summary>
    public static string Boton(TipoAnalisis t) =>
        t == TipoAnalisis.Carpeta ? BotonCarpeta : BotonAnalizar;
}
