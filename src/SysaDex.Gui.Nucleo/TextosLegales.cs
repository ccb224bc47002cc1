using System.IO;
using System.Linq;
using System.Reflection;

namespace SysaDex.Gui.Nucleo;

/// <summary>Un fragmento del documento legal ya estructurado.</summary>
public sealed record BloqueLegal(TipoBloqueLegal Tipo, string Texto);

/// <summary>
/// Un apartado del documento legal: una sección ## sin subsecciones, o cada subsección ###
/// junto con la sección a la que pertenece. Grupo es esa sección (null si la sección no
/// tiene subsecciones) y Titulo es la cabecera del apartado.
/// </summary>
public sealed record ApartadoLegal(string? Grupo, string Titulo, IReadOnlyList<BloqueLegal> Bloques);

/// <summary>
/// Textos legales de la aplicación (Términos de Servicio y Política de Privacidad) y su
/// reparto en bloques y apartados para mostrarlos.
/// </summary>
public static class TextosLegales
{
    /// <summary>Versión del texto legal que está en uso.</summary>
    public const string Version = "2026-11-12";

    /// <summary>Recurso de los Términos de Servicio dentro del ensamblado.</summary>
    public const string Terminos = "terminos";

    /// <summary>Recurso de la Política de Privacidad dentro del ensamblado.</summary>
    public const string Privacidad = "privacidad";

    public const string CasillaTerminos = "Acepto los Términos de Servicio.";
    public const string CasillaPrivacidad = "Autorizo el tratamiento de mis datos según la Política de Privacidad.";
    public const string FaltanTerminos = "Para continuar debes aceptar los Términos de Servicio.";
    public const string FaltaPrivacidad = "Para continuar debes autorizar el tratamiento de tus datos según la Política de Privacidad.";
    /// <summary>
    /// Any key other than Terminos gets the privacy title.
    /// </summary>
    public static string Titulo(string recurso) => recurso == Terminos ? "Términos de Servicio" : "Política de Privacidad";

    /// <summary>Lee el texto legal incrustado (SysaDex.Gui.Nucleo.Legal.terminos.md y similares).</summary>
    public static string Leer(string recurso)
    {
        // The resource name is built from the key. A key with no embedded .md under this name
        // throws below instead of returning empty text.
        var nombre = $"SysaDex.Gui.Nucleo.Legal.{recurso}.md";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(nombre)
            ?? throw new InvalidOperationException("Falta el texto legal " + recurso);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Reparte el markdown del documento legal en bloques, descartando el andamiaje que no
    /// se dice: el título, las líneas separadoras, la cabecera y las alineaciones de la tabla.
    /// </summary>
    public static IReadOnlyList<BloqueLegal> Bloques(string texto)
    {
        var bloques = new List<BloqueLegal>();
        foreach (var crudo in texto.Split('\n'))
        {
            // Trim also removes the '\r' left behind when CRLF text is split on '\n'.
            var linea = crudo.Trim();
            // Drops blank lines, rules, the top-level title and the table's alignment and header
            // rows. The header is recognised only by its exact "| Tipo de dato" start.
            if (linea.Length == 0 || linea == "---" || linea.StartsWith("# ", StringComparison.Ordinal)
                || linea.StartsWith("| :", StringComparison.Ordinal) || linea.StartsWith("| Tipo de dato", StringComparison.Ordinal)) continue;
            // Every kept line becomes one block. A table row "| a | b | c |" becomes the bullet
            // "a: b. c": the first cell, a colon, then the remaining cells joined by periods.
            // Leading '>' is stripped from quoted lines.
            if (linea.StartsWith("### ", StringComparison.Ordinal)) bloques.Add(new BloqueLegal(TipoBloqueLegal.Subseccion, Limpio(linea[4..])));
            else if (linea.StartsWith("## ", StringComparison.Ordinal)) bloques.Add(new BloqueLegal(TipoBloqueLegal.Seccion, Limpio(linea[3..])));
            else if (linea.StartsWith("* ", StringComparison.Ordinal) || linea.StartsWith("- ", StringComparison.Ordinal)) bloques.Add(new BloqueLegal(TipoBloqueLegal.Vineta, Limpio(linea[2..])));
            else if (linea.StartsWith('|')) bloques.Add(new BloqueLegal(TipoBloqueLegal.Vineta, Limpio(string.Join(": ", linea.Trim('|').Split('|', 2).Select(c => c.Trim())).Replace(" | ", ". "))));
            else bloques.Add(new BloqueLegal(TipoBloqueLegal.Parrafo, Limpio(linea.TrimStart('>', ' '))));
        }
        return bloques;
    }

    /// <summary>Agrupa los bloques en los apartados del documento legal.</summary>
    public static IReadOnlyList<ApartadoLegal> Apartados(IReadOnlyList<BloqueLegal> bloques)
    {
        var secciones = new List<(string Titulo, List<BloqueLegal> Bloques)>();
        var preambulo = new List<BloqueLegal>();
        foreach (var bloque in bloques)
        {
            // Each ## opens a new section. Blocks seen before the first one are held apart as
            // preamble.
            if (bloque.Tipo == TipoBloqueLegal.Seccion) secciones.Add((bloque.Texto, new List<BloqueLegal>()));
            else if (secciones.Count == 0) preambulo.Add(bloque);
            else secciones[^1].Bloques.Add(bloque);
        }
        var apartados = new List<ApartadoLegal>();
        foreach (var (titulo, contenido) in secciones)
        {
            // Example: "## A", p1, "### A1", p2, "### A2" gives (A, A, [p1]), (A, A1, [p2]) and
            // (A, A2, []). A section with no ### gives a single entry with Grupo null.
            var primera = contenido.FindIndex(b => b.Tipo == TipoBloqueLegal.Subseccion);
            if (primera < 0) { apartados.Add(new ApartadoLegal(null, titulo, contenido)); continue; }
            if (primera > 0) apartados.Add(new ApartadoLegal(titulo, titulo, contenido.Take(primera).ToList()));
            for (var i = primera; i < contenido.Count; i++)
            {
                if (contenido[i].Tipo != TipoBloqueLegal.Subseccion) continue;
                var trozo = new List<BloqueLegal>();
                // Each subsection takes the blocks up to the next ### or the end of its section.
                for (var j = i + 1; j < contenido.Count && contenido[j].Tipo != TipoBloqueLegal.Subseccion; j++) trozo.Add(contenido[j]);
                apartados.Add(new ApartadoLegal(titulo, contenido[i].Texto, trozo));
            }
        }
        // Lo que precede a la primera sección se antepone a los bloques del primer apartado.
        if (apartados.Count > 0 && preambulo.Count > 0)
            apartados[0] = apartados[0] with { Bloques = preambulo.Concat(apartados[0].Bloques).ToList() };
        // If the text has no ## at all, the result is empty and any preamble is left out.
        return apartados;
    }

    /// <summary>
    /// Quita los resaltados markdown en crudo (**negrita**, `código`, *cursiva*), que se
    /// verían tal cual al mostrar los bloques como texto plano.
    /// </summary>
    private static string Limpio(string texto) =>
        texto.Replace("**", "", StringComparison.Ordinal).Replace("`", "", StringComparison.Ordinal)
            .Replace("*", "", StringComparison.Ordinal);
}
