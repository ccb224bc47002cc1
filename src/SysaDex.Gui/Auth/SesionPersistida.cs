using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SysaDex.Gui.Auth;

/// <summary>
/// La sesión de «Recordarme en este equipo»: el refresh token guardado en el área del usuario
/// (%LOCALAPPDATA%\SysaDex\sesion.bin), protegido con DPAPI para el usuario de Windows: otro
/// usuario del equipo, o una copia del archivo en otro equipo, no lo puede leer.
/// </summary>
public static class SesionPersistida
{
    private const string NombreArchivo = "sesion.bin";

    // Entropía propia para que otro programa del mismo usuario no lo descifre por casualidad.
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("SysaDex.SesionPersistida");

    /// <summary>Guarda (o reemplaza) el refresh token.</summary>
    /// <param name="carpeta">Carpeta del archivo; null es la del usuario.</param>
    public static void Guardar(string refreshToken, string? carpeta = null)
    {
        try
        {
            var ruta = Ruta(carpeta);
            // CreateDirectory does nothing if the folder exists. GetDirectoryName is never null
            // here because Ruta always joins a folder with a file name.
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            // The CurrentUser scope and this exact entropy must both match in Leer. Changing
            // Entropia makes every saved file unreadable, and Leer then returns null.
            var protegido = ProtectedData.Protect(Encoding.UTF8.GetBytes(refreshToken), Entropia, DataProtectionScope.CurrentUser);
            // WriteAllBytes replaces any existing file completely, so only the latest refresh
            // token is kept.
            File.WriteAllBytes(ruta, protegido);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            Registro.Escribir("SesionPersistida: no se pudo guardar la sesión: " + ex.Message);
        }
    }

    /// <summary>El refresh token guardado, o null si no hay ninguno o no se puede descifrar.</summary>
    /// <param name="carpeta">Carpeta del archivo; null es la del usuario.</param>
    public static string? Leer(string? carpeta = null)
    {
        try
        {
            var ruta = Ruta(carpeta);
            if (!File.Exists(ruta))
            {
                return null;
            }
            // A file written by another user, on another machine or with other entropy throws
            // CryptographicException. Leer returns null, and the caller falls back to asking for
            // login.
            var claro = ProtectedData.Unprotect(File.ReadAllBytes(ruta), Entropia, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(claro);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            Registro.Escribir("SesionPersistida: no se pudo leer la sesión guardada: " + ex.Message);
            return null;
        }
    }

    /// <summary>Olvida la sesión guardada.</summary>
    /// <param name="carpeta">Carpeta del archivo; null es la del usuario.</param>
    public static void Borrar(string? carpeta = null)
    {
        try
        {
            // File.Delete does not throw when the file is missing, so forgetting a session that
            // was never saved is silent.
            File.Delete(Ruta(carpeta));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Registro.Escribir("SesionPersistida: no se pudo borrar la sesión guardada: " + ex.Message);
        }
    }

    private static string Ruta(string? carpeta) => Path.Combine(
        carpeta ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysaDex"),
        NombreArchivo);
}
