namespace SysaDex.Gui.Nucleo;

/// <summary>
/// "La instalación se actualizó sola": tras relanzarse, la ventana nueva lo avisa al
/// arrancar, con un botón para cerrarlo.
/// </summary>
public static class AvisoActualizacion
{
    public const string NombreArchivo = "aviso-actualizacion.pendiente";

    /// <summary>
    /// Archivo con la última versión VISTA: el aviso sale una sola vez por versión.
    /// </summary>
    public const string ArchivoUltimaVersion = "ultima-version-vista.txt";

    public const string Titulo = "SysaDex se actualizó";
    public const string Boton = "Entendido";

    public static string Texto(string version) =>
        $"Ya tienes la versión {version}. La protección se reinició en unos segundos al instalarla y ya está activa de nuevo.";

    /// <summary>
    /// La versión en tres partes (Mayor.Menor.Build): la cuarta no cuenta para decir si hubo
    /// actualización.
    /// </summary>
    public static string VersionCorta(Version v)
        => v == null
            ? ""
            : $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";

    /// <summary>
    /// El aviso se muestra SOLO si la nota declara la versión cuya instalación acaba de
    /// relanzarse: un relanzamiento con otra versión no lo hereda.
    /// </summary>
    public static bool Mostrar(string versionDeLaNota, string versionActual) =>
        !string.IsNullOrWhiteSpace(versionDeLaNota) && versionActual.Length > 0
        && string.Equals(versionDeLaNota.Trim(), versionActual, StringComparison.Ordinal);

    /// <summary>
    /// ¿HUBO actualización de verdad? Solo si la versión actual es MAYOR que la última vista;
    /// una versión ilegible en cualquiera de las dos no cuenta como actualización.
    /// </summary>
    public static bool HuboActualizacion(string ultimaVista, string actual)
        => Partes(ultimaVista) is { } vista
           && Partes(actual) is { } ahora
           && ahora.CompareTo(vista) > 0;

    /// <summary>
    /// Mayor.Menor.Build exactos, solo dígitos y con cultura invariante: cualquier otra forma
    /// no es una versión.
    /// </summary>
    private static (int, int, int)? Partes(string v)
    {
        var p = (v ?? "").Trim().Split('.');
        if (p.Length != 3)
            return null;
        // NumberStyles.None rejects signs, spaces and separators, so " 1", "-1" or "+1" make the
        // whole string unreadable.
        if (!int.TryParse(p[0], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var a)
            || !int.TryParse(p[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var b)
            || !int.TryParse(p[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var c))
            return null;
        // Tuples compare part by part, so 1.10.0 is greater than 1.9.5.
        return (a, b, c);
    }
}
