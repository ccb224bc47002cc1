using System.IO;

namespace SysaDex.Gui;

/// <summary>
/// Bitácora de diagnóstico de la GUI en el área de la app (%LOCALAPPDATA%\SysaDex\gui.log),
/// para poder averiguar por qué la ventana no abre. Best-effort: nunca puede romper la app.
/// </summary>
internal static class Registro
{
    private static readonly object Candado = new();

    /// <summary>
    /// Best-effort append of one timestamped line. Only IO and permission errors are swallowed; any
    /// other exception still reaches the caller.
    /// </summary>
    public static void Escribir(string mensaje)
    {
        try
        {
            var carpeta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysaDex");
            // CreateDirectory does nothing when the folder already exists, so it is safe to call
            // on every write.
            Directory.CreateDirectory(carpeta);

            // The lock keeps lines written from different threads in this process from
            // interleaving in the file.
            lock (Candado)
                File.AppendAllText(Path.Combine(carpeta, "gui.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {mensaje}{Environment.NewLine}");
        }
        // Solo lo de escritorio: si no se puede escribir la bitácora, la app no cae.
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
