using System.IO;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Las dos preferencias de la app que no le pertenecen a ningún Protector ni a la política: qué pasa al
/// cerrar la ventana y si ya se le explicó al usuario qué hace la bandeja.
///
/// Viven en archivitos de pocos bytes dentro de la carpeta indicada.
///
/// Si un archivo no se puede leer o escribir, se sigue sin error: al cerrar vale seguir en la bandeja.
/// </summary>
public sealed class PreferenciasBandeja
{
    private const string ArchivoAlCerrar = "al-cerrar.txt";
    private const string ArchivoAviso = "bandeja-avisada.txt";
    private string carpeta;

    public PreferenciasBandeja(string carpeta) => this.carpeta = carpeta;

    public AlCerrarVentana AlCerrar
    {
        get
        {
            // A missing file throws FileNotFoundException, which is an IOException, so it lands in
            // the catch. Only the exact text "salir" selects Salir.
            try { return File.ReadAllText(Path.Combine(carpeta, ArchivoAlCerrar)).Trim() == "salir" ? AlCerrarVentana.Salir : AlCerrarVentana.SeguirEnBandeja; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return AlCerrarVentana.SeguirEnBandeja; }
        }
        set => Escribir(ArchivoAlCerrar, value == AlCerrarVentana.Salir ? "salir" : "bandeja");
    }

    public bool AvisoMostrado
    {
        // Only existence matters; the content is never read.
        get => File.Exists(Path.Combine(carpeta, ArchivoAviso));
        // Setting false does nothing and the file is never deleted, so once the notice is shown it
        // stays marked as shown.
        set { if (value) Escribir(ArchivoAviso, "1"); }
    }

    private void Escribir(string archivo, string texto)
    {
        try
        {
            // The folder may not exist yet on first use. Without this, the first write would fail
            // silently.
            Directory.CreateDirectory(carpeta);
            File.WriteAllText(Path.Combine(carpeta, archivo), texto);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
