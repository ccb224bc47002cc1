using System.IO;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Descubre módulos de la GUI en tiempo de ejecución. La app no sabe de ellos
/// al compilar, así que recorre una carpeta y trata todo lo que encuentra como
/// sospechoso hasta demostrar lo contrario.
///
/// Reglas duras, todas por la misma razón: nada de lo que hay en
/// <c>modulos/</c> debe poder convertirse en código de la app:
///
/// - la ruta del ensamblado del manifiesto se resuelve y se comprueba que no
///   sale de la propia carpeta del módulo;
/// - una carpeta, un manifiesto o un ensamblado que sea reparse point no se carga;
/// - el fichero de manifiesto mide como mucho 16384 bytes;
/// - un manifiesto roto deja al módulo como "Error" visible, pero nunca tiene
///   que tumbar el de al lado; un id repetido deja sin cargar al segundo.
///
/// Cada carga lleva un contexto de carga propio.
/// </summary>
public static class CargadorDeModulos
{
    /// <summary>Nombre del fichero de manifiesto dentro de cada carpeta.</summary>
    public const string NombreManifiesto = "manifiesto.json";

    public static IReadOnlyList<ModuloCargado> CargarTodos(string carpetaModulos)
    {
        var cargados = new List<ModuloCargado>();
        // A full path, so the later prefix checks compare absolute paths.
        var carpeta = Path.GetFullPath(carpetaModulos);
        if (!Directory.Exists(carpeta))
        {
            return cargados; // sin modulos/ : app base, sin mas
        }

        // Si la propia carpeta de modulos es un enlace, ninguna de sus cargas
        // es fiable. Se reporta una sola alerta y no se recorre el contenido.
        if (EsEnlace(carpeta))
        {
            cargados.Add(new ModuloCargado(
                carpeta,
                Manifiesto: null,
                Instancia: null,
                Error: "la carpeta de módulos es un enlace: no se carga nada"));
            return cargados;
        }

        // Ordinal comparison: ids differing only in case both load.
        var idsUsados = new HashSet<string>(StringComparer.Ordinal);

        // Orden estable (y el mismo en todos los sistemas): por nombre de carpeta.
        var carpetas = Directory.GetDirectories(carpeta)
            .Order(StringComparer.OrdinalIgnoreCase);

        foreach (var dir in carpetas)
        {
            var nombre = Path.GetFileName(dir);
            ModuloCargado cargado;
            try
            {
                cargado = CargarUno(dir, idsUsados);
            }
            catch (Exception ex)
            {
                // Una carpeta rara no tumba el cargador: se informa y se sigue.
                cargado = new ModuloCargado(nombre, null, null, $"{ex.GetType().Name}: {ex.Message}");
            }
            // Every folder yields exactly one entry, either loaded or carrying its error.
            cargados.Add(cargado);
        }
        return cargados;
    }

    private static ModuloCargado CargarUno(string carpeta, HashSet<string> idsUsados)
    {
        // Una carpeta de módulo que sea un enlace nunca es fiable.
        var nombre = Path.GetFileName(carpeta);
        if (EsEnlace(carpeta))
        {
            return new ModuloCargado(nombre, null, null, "la carpeta del módulo es un enlace");
        }

        var rutaManifiesto = Path.Combine(carpeta, NombreManifiesto);
        var info = new FileInfo(rutaManifiesto);
        if (!info.Exists)
        {
            return new ModuloCargado(nombre, null, null, "falta manifiesto.json");
        }

        // Un manifiesto-enlace no es un fichero normal: no se lee.
        if (EsEnlace(rutaManifiesto))
        {
            return new ModuloCargado(nombre, null, null, "manifiesto.json es un enlace");
        }

        // Tope de tamaño antes de leer nada en memoria.
        if (info.Length > 16384)
        {
            return new ModuloCargado(nombre, null, null, "manifiesto.json demasiado grande");
        }

        ManifiestoModulo manifiesto;
        try
        {
            var json = File.ReadAllBytes(rutaManifiesto);
            // Only ManifiestoInvalidoException is caught here; any other error reaches the
            // per-folder catch in CargarTodos.
            manifiesto = LectorManifiesto.Leer(json);
        }
        catch (ManifiestoInvalidoException ex)
        {
            return new ModuloCargado(nombre, null, null, $"manifiesto inválido: {ex.Message}");
        }

        // Checked before any assembly loads, so the first folder in name order keeps the id. The
        // id stays taken even if a later check fails for that module.
        if (!idsUsados.Add(manifiesto.Id))
        {
            return new ModuloCargado(nombre, null, null,
                $"id repetido '{manifiesto.Id}': ya lo usa otro módulo");
        }

        // La ruta del ensamblado no puede salir de la carpeta del módulo ni
        // ser un enlace.
        var raiz = Path.GetFullPath(carpeta) + Path.DirectorySeparatorChar;
        // GetFullPath resolves "..", so a path like "../x.dll" fails the prefix check below.
        var rutaEnsamblado = Path.GetFullPath(Path.Combine(carpeta, manifiesto.Ensamblado));
        // The trailing separator in raiz keeps a sibling folder such as "mod-extra" from matching
        // the prefix "mod".
        if (!rutaEnsamblado.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
        {
            return new ModuloCargado(nombre, manifiesto, null,
                "el ensamblado apunta fuera de la carpeta del módulo");
        }
        if (!File.Exists(rutaEnsamblado))
        {
            return new ModuloCargado(nombre, manifiesto, null,
                $"no existe {manifiesto.Ensamblado}");
        }
        if (EsEnlace(rutaEnsamblado))
        {
            return new ModuloCargado(nombre, manifiesto, null,
                $"{manifiesto.Ensamblado} es un enlace");
        }

        // Un contexto por carga, que resuelve las dependencias desde la
        // carpeta del módulo.
        var contexto = new ContextoDeCargaModulo(rutaEnsamblado, manifiesto.Id);
        // From here on, module code is loaded, and an exception while loading lands in the
        // CargarTodos catch.
        var assembly = contexto.LoadFromAssemblyPath(rutaEnsamblado);
        var tipoModulo = assembly.GetType(manifiesto.Tipo, throwOnError: false);
        if (tipoModulo is null)
        {
            return new ModuloCargado(nombre, manifiesto, null,
                $"no existe el tipo {manifiesto.Tipo}");
        }
        if (!typeof(IModulo).IsAssignableFrom(tipoModulo) || tipoModulo.IsAbstract
            || tipoModulo.IsInterface || !tipoModulo.IsClass)
        {
            return new ModuloCargado(nombre, manifiesto, null,
                $"{manifiesto.Tipo} no implementa IModulo");
        }
        if (tipoModulo.GetConstructor(Type.EmptyTypes) is null)
        {
            return new ModuloCargado(nombre, manifiesto, null,
                $"{manifiesto.Tipo} no tiene constructor sin parámetros");
        }

        // The constructor runs module code; if it throws, the caller records the error for this
        // folder.
        return new ModuloCargado(nombre, manifiesto, (IModulo)Activator.CreateInstance(tipoModulo)!, null);
    }

    /// <summary>
    /// Devuelve de un listado completo solo lo que toca mostrar: los módulos con
    /// manifiesto cuyo requisito (<c>RequiereModuloActivo</c>), si lo tienen, está
    /// entre los módulos activos. El filtrado es sin estado: no guarda nada.
    /// </summary>
    public static IReadOnlyList<ModuloCargado> Visibles(
        IEnumerable<ModuloCargado> modulos, IReadOnlySet<string> modulosActivos) =>
        [.. modulos.Where(r => r.Manifiesto is not null
            && (r.Manifiesto.RequiereModuloActivo is null
                || modulosActivos.Contains(r.Manifiesto.RequiereModuloActivo)))];

    /// <summary>
    /// If the path vanishes between checks, GetAttributes throws.
    /// </summary>
    private static bool EsEnlace(string ruta) =>
        (File.GetAttributes(ruta) & FileAttributes.ReparsePoint) != 0;

}
