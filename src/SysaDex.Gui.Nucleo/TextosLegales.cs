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
    public static string Titulo(string recurso) => recurso == Terminos ? "Términos de Servicio" : "Política de Privacidad";

    /// <summary>Lee el texto legal incrustado (SysaDex.Gui.Nucleo.Legal.terminos.md y similares).</summary>
    public static string Leer(string recurso)
    {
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
            var linea = crudo.Trim();
            if (linea.Length == 0 || linea == "---" || linea.StartsWith("# ", StringComparison.Ordinal)
                || linea.StartsWith("| :", StringComparison.Ordinal) || linea.StartsWith("| Tipo de dato", StringComparison.Ordinal)) continue;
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
            if (bloque.Tipo == TipoBloqueLegal.Seccion) secciones.Add((bloque.Texto, new List<BloqueLegal>()));
            else if (secciones.Count == 0) preambulo.Add(bloque);
            else secciones[^1].Bloques.Add(bloque);
        }
        var apartados = new List<ApartadoLegal>();
        foreach (var (titulo, contenido) in secciones)
        {
            var primera = contenido.FindIndex(b => b.Tipo == TipoBloqueLegal.Subseccion);
            if (primera < 0) { apartados.Add(new ApartadoLegal(null, titulo, contenido)); continue; }
            if (primera > 0) apartados.Add(new ApartadoLegal(titulo, titulo, contenido.Take(primera).ToList()));
            for (var i = primera; i < contenido.Count; i++)
            {
                if (contenido[i].Tipo != TipoBloqueLegal.Subseccion) continue;
                var trozo = new List<BloqueLegal>();
                for (var j = i + 1; j < contenido.Count && contenido[j].Tipo != TipoBloqueLegal.Subseccion; j++) trozo.Add(contenido[j]);
                apartados.Add(new ApartadoLegal(titulo, contenido[i].Texto, trozo));
            }
        }
        // Lo que precede a la primera sección se antepone a los bloques del primer apartado.
        if (apartados.Count > 0 && preambulo.Count > 0)
            apartados[0] = apartados[0] with { Bloques = preambulo.Concat(apartados[0].Bloques).ToList() };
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

/// <summary>
/// Explicación somera de qué está permitido añadir en cada tipo de exclusión:
/// hash, ruta y extensión.
/// </summary>
public static class TextosExclusion
{
    public static string Ayuda(string tipo) => tipo switch
    {
        "Hash" => "La huella SHA-256 (64 caracteres) de un archivo concreto. Es la única exclusión que silencia un virus conocido: úsala solo con un archivo del que estés seguro.",
        "Ruta" => "Una carpeta completa o un archivo exacto, con la letra de la unidad y al menos 3 carpetas (por ejemplo C:\\Programas\\MiApp\\datos). Sin comodines. No se pueden excluir Descargas, el Escritorio, AppData (con Temp y el menú Inicio), ProgramData, Windows ni la carpeta Público (ni las que las contienen), porque ahí llega el malware. Evita los falsos positivos, pero un virus conocido se detecta igual.",
        "Extension" => "Una extensión de datos (por ejemplo .log). No se admiten programas, scripts, instaladores ni documentos con macros. Un programa con esa extensión se sigue vigilando.",
        _ => ""
    };
}

/// <summary>
/// Etiquetas y explicación somera de los dos modos y los tres niveles de sensibilidad
/// de la protección.
/// </summary>
public static class TextosConfiguracion
{
    public static readonly (string Id, string Etiqueta)[] Modos =
    {
        ("Bloqueo Automatico", "Bloqueo automático"),
        ("Solo Alertas", "Solo alertas")
    };

    /// <summary>Niveles de sensibilidad, de menos a más estricto.</summary>
    public static readonly string[] Niveles = { "Bajo", "Medio", "Alto" };

    /// <summary>Etiqueta de un Id de modo ("" si no es uno de Modos).</summary>
    public static string EtiquetaModo(string valor) =>
        (Modos.FirstOrDefault(m => m.Id == valor).Etiqueta) ?? "";

    /// <summary>Texto explicativo de cada modo ("" si no es uno de Modos).</summary>
    public static string DescripcionModo(string valor) => valor switch
    {
        "Bloqueo Automatico" => "Lo que se detecta se envía a cuarentena de inmediato; tú decides después si restaurarlo.",
        "Solo Alertas" => "SysaDex te avisa de lo que detecta, pero no lo bloquea ni lo mueve de su sitio.",
        _ => ""
    };

    /// <summary>Explicación del nivel elegido. Cadena vacía si no es uno de Niveles.</summary>
    public static string DescripcionNivel(string valor) => valor switch
    {
        "Bajo" => "Detecta solo lo más claro; menos avisos falsos y menos señales dudosas.",
        "Medio" => "Equilibrio recomendado entre detección y falsos positivos.",
        "Alto" => "El más estricto: detecta más, pero puede marcar programas legítimos.",
        _ => ""
    };

    /// <summary>Oculta las letras del correo salvo la primera y el dominio: «t…@correo.es».</summary>
    public static string MascaraCorreo(string correo)
    {
        if (string.IsNullOrWhiteSpace(correo)) return "tu correo";
        var limpio = new string(correo.Where(c => !char.IsControl(c)).ToArray());
        var arroba = limpio.LastIndexOf('@');
        if (arroba < 1 || arroba == limpio.Length - 1) return "tu correo";
        return limpio[..1] + "…" + limpio[arroba..];
    }

    /// <summary>True si el modo y el nivel elegidos son válidos y difieren de los guardados.</summary>
    public static bool HayCambios(string modoGuardado, string nivelGuardado, string modoElegido, string nivelElegido) =>
        modoElegido is not null && nivelElegido is not null
        && Modos.Any(m => m.Id == modoElegido)
        && Array.Exists(Niveles, n => n == nivelElegido)
        && (modoElegido != modoGuardado || nivelElegido != nivelGuardado);
}
