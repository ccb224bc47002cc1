namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Explicación somera de qué está permitido añadir en cada tipo de exclusión:
/// hash, ruta y extensión.
/// </summary>
public static class TextosExclusion
{
    /// <summary>
    /// The keys are exact, case-sensitive type names, with "Extension" unaccented. Any other value
    /// gives an empty help text.
    /// </summary>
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
    /// <summary>
    /// Id is the stored value that EtiquetaModo, DescripcionModo and HayCambios compare against.
    /// Etiqueta is only what is shown.
    /// </summary>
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
        // Null, empty or blank input shows the generic wording instead of a mask.
        if (string.IsNullOrWhiteSpace(correo)) return "tu correo";
        // Control characters are removed first, so the @ position below refers to the cleaned
        // text.
        var limpio = new string(correo.Where(c => !char.IsControl(c)).ToArray());
        var arroba = limpio.LastIndexOf('@');
        // Rejects a missing @, an @ at the start (nothing to keep before it) and an @ at the end
        // (no domain).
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
