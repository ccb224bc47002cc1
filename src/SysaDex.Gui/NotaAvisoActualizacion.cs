/*
 * Stores two small text files in a given folder: a pending-notice marker that holds the version to
 * announce, and the last version seen. Writers create the folder first, catch only IO and access
 * errors, and pass a message to Registro.Escribir instead of throwing. Readers return null when
 * the file is missing or unreadable and refuse files over 64 bytes. Leer tells an absent marker
 * (null) apart from an oversized one (""), so a caller can still show the notice. Guardar, Leer
 * and Borrar share the path from Ruta, while the last-version pair builds its own file name.
 */
using System.IO;

namespace SysaDex.Gui;

// La marca que recuerda mostrar el aviso de "novedades" tras una actualización, y la última
// versión vista.
internal static class NotaAvisoActualizacion
{
    private static string Ruta(string carpeta) =>
        Path.Combine(carpeta, "aviso-actualizacion.pendiente");

    internal static void Guardar(string carpeta, string version)
    {
        try
        {
            // CreateDirectory does nothing if the folder already exists, and without it the write
            // would fail on a first run that has no folder yet.
            Directory.CreateDirectory(carpeta);
            File.WriteAllText(Ruta(carpeta), version);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Registro.Escribir($"AvisoActualizacion: no se pudo guardar la nota: {e.Message}");
        }
    }

    // null: no hay marca. "": marca ilegible (mejor avisar de más que de menos).
    internal static string? Leer(string carpeta)
    {
        try
        {
            var info = new FileInfo(Ruta(carpeta));
            if (!info.Exists) return null;
            // FileInfo.Length counts bytes: a 65-byte file returns "" without being read, so it
            // still counts as a marker, while a 64-byte file is read normally.
            if (info.Length > 64) return "";
            return File.ReadAllText(info.FullName);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null; // nada que avisar: una marca inalcanzable no debería molestar a diario
        }
    }

    internal static void Borrar(string carpeta)
    {
        // File.Delete does not throw for a missing file, so calling this with no marker does
        // nothing; a missing folder raises DirectoryNotFoundException, an IOException, which is
        // caught.
        try { File.Delete(Ruta(carpeta)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Registro.Escribir($"AvisoActualizacion: no se pudo borrar la nota: {e.Message}");
        }
    }

    internal static string? LeerUltimaVersion(string carpeta)
    {
        try
        {
            var info = new FileInfo(Path.Combine(carpeta, "ultima-version-vista.txt"));
            // Unlike Leer, an oversized file here gives null, the same as no recorded version;
            // Trim drops surrounding whitespace, so "2.1\n" comes back as "2.1".
            if (!info.Exists || info.Length > 64) return null;
            return File.ReadAllText(info.FullName).Trim();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static void GuardarUltimaVersion(string carpeta, string version)
    {
        // An empty version is never written, so any previously saved version stays as it was.
        if (version.Length == 0) return;
        try
        {
            Directory.CreateDirectory(carpeta);
            File.WriteAllText(Path.Combine(carpeta, "ultima-version-vista.txt"), version);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Registro.Escribir($"AvisoActualizacion: no se pudo guardar la última versión vista: {e.Message}");
        }
    }
}
