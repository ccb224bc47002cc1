using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui;

/// <summary>
/// Lanza `reparar-sysadex.ps1` con permisos del administrador (UAC) para volver
/// a instalar la protección de SysaDex en ESTE equipo. Va dentro del ejecutable
/// del panel, así que funciona sin internet y no depende del servidor. Es la salida
/// cuando se cayó el servicio o falta el agente.
/// </summary>
internal static class ReparadorSysaDex
{
    private const string ClaveServicio = @"SYSTEM\CurrentControlSet\Services\SysaDexService";
    private const int ErrorCanceladoPorLaPersona = 1223; // ERROR_CANCELLED: se negó el UAC

    internal static string CarpetaDelPrograma =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SysaDex");

    internal static string ScriptDeReparacion => Path.Combine(CarpetaDelPrograma, "reparar-sysadex.ps1");

    /// <summary>Se fabrica el lanzador en pruebas, nunca un UAC real.</summary>
    internal static Func<ProcessStartInfo, bool>? LanzadorDePrueba { get; set; }

    /// <summary>Y el estado del equipo en pruebas, sin tocar el registro real.</summary>
    internal static Func<(bool servicio, bool agente)>? DiagnosticoDePrueba { get; set; }

    // Solo la copia que corre desde la carpeta del programa mira el estado del equipo.
    private static bool EsLaInstalada()
    {
        // Both paths end in exactly one backslash, so "...\SysaDex\" does not match a sibling such
        // as "...\SysaDexOld\". The comparison ignores case, as Windows paths do.
        var donde = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\') + @"\";
        var programa = Path.GetFullPath(CarpetaDelPrograma).TrimEnd('\\') + @"\";
        return donde.StartsWith(programa, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>¿Ya no está la protección en este PC? Es el chequeo que prende la
    /// pantalla de reparación, y cuesta poco: es leer el registro y un archivo, sin red.</summary>
    internal static bool ProteccionEliminada()
    {
        try
        {
            // Pruebas fuera de esta carpeta: no tienen de dónde colgarse el servicio.
            if (DiagnosticoDePrueba is { } prueba)
            {
                var (servicio, agente) = prueba();
                return DiagnosticoInstalacion.ProteccionEliminada(servicio, agente);
            }
            // A copy running anywhere else never reports the protection as removed, so it never
            // shows the repair screen.
            if (!EsLaInstalada()) return false;

            // Only whether the key exists matters. OpenSubKey gives null when it is absent.
            using var clave = Registry.LocalMachine.OpenSubKey(ClaveServicio);
            return DiagnosticoInstalacion.ProteccionEliminada(
                clave is not null,
                File.Exists(Path.Combine(CarpetaDelPrograma, "sysadex-agente.exe")));
        }
        catch
        {
            // Any exception here, denied registry access included, counts as "not removed".
            return false; // sin permiso para mirar no me puedo adjudicar que no existe
        }
    }

    internal static ProcessStartInfo InfoDeInicio() => new()
    {
        FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
        Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + ScriptDeReparacion + "\" -Pausa",
        UseShellExecute = true, // el verbo runas solo funciona con este y pide elevación
        Verb = "runas"
    };

    /// <summary>Abre la consola de reparación con UAC. Devuelve si se lanzó; si la
    /// persona le dio "No" al aviso me quedo en silencio sin estropearle nada.</summary>
    internal static bool Pedir(Window? dueno)
    {
        // No hay cómo salir de esta pantalla si el archivo falta: no se deja al
        // usuario atorado en ella. (Las pruebas pasan por un lanzador que no mira archivos.)
        if (!File.Exists(ScriptDeReparacion) && LanzadorDePrueba is null)
        {
            DialogoSysaDex.Confirmar(dueno, "No se puede reparar desde aquí",
                "En este equipo falta el programa de reparación de SysaDex. Instala SysaDex otra vez con el instalador completo (SysaDexSetup.exe): conserva tu cuenta y tus datos.",
                "Entendido", "Cerrar", TipoDialogo.Aviso);
            return false;
        }

        if (!DialogoSysaDex.Confirmar(dueno,
                "Reparar SysaDex",
                "SysaDex volverá a instalar su protección en este equipo, sin necesitar internet. No borra tu cuenta, tus equipos ni la cuarentena. Windows te pedirá permiso de administrador.\n\n¿Reparar ahora?",
                "Reparar", "Cancelar", TipoDialogo.Pregunta))
            return false;

        try
        {
            var info = InfoDeInicio();
            // The test launcher receives the same start info, so tests can check the arguments and
            // verb without a real prompt.
            if (LanzadorDePrueba is { } lanzar)
                return lanzar(info);

            // Only the launch is reported, not the script's result. Disposing p releases the
            // handle but leaves PowerShell running.
            using var p = Process.Start(info);
            return p is not null;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCanceladoPorLaPersona)
        {
            return false; // le dio No al UAC: es su decisión, no un error
        }
        catch (Exception)
        {
            DialogoSysaDex.Confirmar(dueno, "No se puede reparar desde aquí",
                "En este equipo falta el programa de reparación de SysaDex. Instala SysaDex otra vez con el instalador completo (SysaDexSetup.exe): conserva tu cuenta y tus datos.",
                "Entendido", "Cerrar", TipoDialogo.Aviso);
            return false;
        }
    }
}
