using System;
using System.Collections.Generic;
using System.Linq;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Los códigos <c>Categoria.Tipo</c> del catálogo, en lenguaje de persona: solo así una
/// amenaza dice qué es sin obligar a nadie a saberse qué es un dropper. Lo que no esté
/// aquí se dice tal cual llega: un código nuevo del catálogo no puede dejar la ventana
/// sin pintar, pero tampoco inventarse una traducción equivocada.
/// </summary>
public static class TiposAmenaza
{
    /// <summary>La familia EICAR, recortada del conteo "sin clasificar" de la Cuarentena.</summary>
    public const string FamiliaDePrueba = "Archivo de prueba";

    /// <summary>
    /// Every key here needs a twin in Plurales. Resumen reads Plurales only when a type appears
    /// more than once, so a missing plural would throw only then.
    /// </summary>
    private static readonly Dictionary<string, string> Textos = new(StringComparer.Ordinal)
    {
        ["Trojan"]     = "Troyano",
        ["Banker"]     = "Troyano bancario",
        ["Downloader"] = "Descargador",
        ["RAT"]        = "Acceso remoto",
        ["Stealer"]    = "Robo de credenciales",
        ["Ransomware"] = "Ransomware",
        ["Spyware"]    = "Spyware",
        ["Worm"]       = "Gusano",
        ["Rootkit"]    = "Rootkit",
        ["Adware"]     = "Adware",
        ["Fileless"]   = "Sin archivo",
        ["Miner"]      = "Minero",
        ["Otro"]       = "Otro",
    };

    /// <summary>En plural, en el mismo orden de leer: "1 troyano, 2 mineros".</summary>
    private static readonly Dictionary<string, string> Plurales = new(StringComparer.Ordinal)
    {
        ["Trojan"]     = "troyanos",
        ["Banker"]     = "troyanos bancarios",
        ["Downloader"] = "descargadores",
        ["RAT"]        = "accesos remotos",
        ["Stealer"]    = "robos de credenciales",
        ["Ransomware"] = "ransomware",
        ["Spyware"]    = "spyware",
        ["Worm"]       = "gusanos",
        ["Rootkit"]    = "rootkits",
        ["Adware"]     = "adware",
        ["Fileless"]   = "sin archivo",
        ["Miner"]      = "mineros",
        ["Otro"]       = "otros",
    };

    /// <summary>
    /// La leyenda de la Cuarentena: por qué dice "4 amenazas" y no los archivos que
    /// caben. "2 troyanos, 1 minero" si todas se entienden; si no, las que no, y al final
    /// una nunca vista como "sin clasificar", que es a lo que de verdad se parece: hasta
    /// ahora no llegaba ninguna sin tipo y, si llega, el "N archivos" de debajo ya cuenta
    /// de qué se trata. <c>null</c> si no hay ninguna que se entienda.
    /// </summary>
    public static string Resumen(IEnumerable<string> codigos)
    {
        // Null and unknown codes both become null so they are counted together as unclassified.
        // Matching is ordinal, so "trojan" counts as unknown.
        var tipos = codigos.Select(c => c is not null && Textos.ContainsKey(c) ? c : null).ToList();
        // Most frequent first, with ties ordered by the code rather than the Spanish text: {Miner,
        // Miner, Trojan} gives "2 mineros, 1 troyano".
        var partes = tipos.Where(c => c != null)
            .GroupBy(c => c!).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => $"{g.Count()} {(g.Count() == 1 ? Textos[g.Key].ToLowerInvariant() : Plurales[g.Key])}")
            .ToList();
        // Empty input, or input with only unknown codes, gives null rather than "3 sin
        // clasificar".
        if (partes.Count == 0) return null;
        var sinClasificar = tipos.Count(c => c == null);
        // Unclassified always goes last, whatever its count.
        if (sinClasificar > 0) partes.Add($"{sinClasificar} sin clasificar");
        return string.Join(", ", partes);
    }

    public static string Texto(string codigo)
        => codigo is not null && Textos.TryGetValue(codigo, out var t) ? t : null;

    /// <summary>
    /// Clasificación en una línea: "Troyano · Win32". Los códigos y familias de avast no
    /// le dicen nada a la persona, pero el equipo remoto sí pregunta por ellos, y el
    /// nombre viejo ("Win32") es el que usa soporte para acordar qué firma es. En la
    /// pestaña cada concepto va en su línea, así que aquí no se recortan las filas.
    /// </summary>
    public static string Clasificacion(string codigoTipo, string familia)
    {
        var fam = ConstructorFicha.Limpio(familia, 60);
        // The test family is returned even when the type code is unknown.
        if (fam is FamiliaDePrueba) return FamiliaDePrueba;
        var tipo = Texto(codigoTipo);
        // An unknown type hides the family as well.
        if (tipo is null) return null;
        return fam is null ? tipo : tipo + " · " + fam;
    }
}
