using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace SysaDex.Gui.Ipc;

/// <summary>
/// Comprueba quién atiende el canal del agente antes de mandarle nada: tiene que ser el proceso del servicio
/// SysaDex que Windows tiene en marcha, con la imagen que quedó registrada al instalarlo y, si se pide, corriendo
/// como LocalSystem. Un programa cualquiera que se adelantó con el nombre del canal no pasa.
/// </summary>
public static class VerificadorServidorPipe
{
    private const string ClaveServicio = @"SYSTEM\CurrentControlSet\Services\SysaDexService";

    /// <summary>
    /// La imagen del servicio tal como quedó registrada (<c>ImagePath</c> de
    /// <c>HKLM\SYSTEM\CurrentControlSet\Services\SysaDexService</c>), sin comillas ni argumentos.
    /// Vacía si el servicio no está registrado: entonces ningún proceso es el genuino.
    /// </summary>
    public static string ExeEsperadoPorDefecto()
    {
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var clave = Registry.LocalMachine.OpenSubKey(ClaveServicio);
            return clave?.GetValue("ImagePath") is string ruta ? RutaDeImagen(ruta) : "";
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return "";
        }
    }

    /// <summary>La ruta del ejecutable dentro de un <c>ImagePath</c>: entre comillas, o hasta el <c>.exe</c>.</summary>
    private static string RutaDeImagen(string imagePath)
    {
        var s = imagePath.Trim();
        if (s.StartsWith('"'))
        {
            var fin = s.IndexOf('"', 1);
            return fin > 1 ? s[1..fin] : "";
        }
        var exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? s[..(exe + 4)] : s;
    }

    /// <summary>
    /// ¿El proceso que atiende <paramref name="canal"/> (ya conectado) es el servicio <paramref name="nombreServicio"/>?
    /// Lo es si el administrador de servicios dice que ese servicio corre en ese mismo proceso, si la imagen del
    /// proceso es <paramref name="exeEsperado"/> y, con <paramref name="exigirSistema"/>, si el servicio corre
    /// como LocalSystem. Ante cualquier duda (un dato que no se puede leer) la respuesta es no.
    /// </summary>
    public static bool EsElServicio(SafePipeHandle canal, string exeEsperado, string nombreServicio, bool exigirSistema)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(exeEsperado)) return false;
        try
        {
            if (!GetNamedPipeServerProcessId(canal, out var pid)) return false;
            if (!ImagenDelProceso(pid, out var imagen) ||
                !string.Equals(Path.GetFullPath(imagen), Path.GetFullPath(exeEsperado), StringComparison.OrdinalIgnoreCase))
                return false;
            return ServicioEnProceso(nombreServicio, pid, exigirSistema);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>La ruta completa de la imagen del proceso <paramref name="pid"/>.</summary>
    private static bool ImagenDelProceso(uint pid, out string imagen)
    {
        imagen = "";
        using var proceso = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (proceso.IsInvalid) return false;
        var buffer = new StringBuilder(1024);
        var largo = (uint)buffer.Capacity;
        if (!QueryFullProcessImageName(proceso, 0, buffer, ref largo)) return false;
        imagen = buffer.ToString(0, (int)largo);
        return true;
    }

    /// <summary>
    /// Pregunta al administrador de servicios si <paramref name="nombreServicio"/> está en marcha en el proceso
    /// <paramref name="pid"/> y, con <paramref name="exigirSistema"/>, si su cuenta es LocalSystem.
    /// </summary>
    private static bool ServicioEnProceso(string nombreServicio, uint pid, bool exigirSistema)
    {
        var scm = OpenSCManager(null, null, ScManagerConnect);
        if (scm == IntPtr.Zero) return false;
        try
        {
            var servicio = OpenService(scm, nombreServicio, ServiceQueryStatus | ServiceQueryConfig);
            if (servicio == IntPtr.Zero) return false;
            try
            {
                if (!QueryServiceStatusEx(servicio, ScStatusProcessInfo, out var estado,
                        Marshal.SizeOf<ServiceStatusProcess>(), out _) ||
                    estado.dwCurrentState != ServiceRunning || estado.dwProcessId != pid)
                    return false;
                return !exigirSistema || CuentaDelServicio(servicio) is { } cuenta &&
                    string.Equals(cuenta, "LocalSystem", StringComparison.OrdinalIgnoreCase);
            }
            finally { CloseServiceHandle(servicio); }
        }
        finally { CloseServiceHandle(scm); }
    }

    /// <summary>La cuenta con la que está configurado el servicio (<c>lpServiceStartName</c>).</summary>
    private static string? CuentaDelServicio(IntPtr servicio)
    {
        QueryServiceConfig(servicio, IntPtr.Zero, 0, out var necesario);
        if (necesario <= 0) return null;
        var buffer = Marshal.AllocHGlobal(necesario);
        try
        {
            if (!QueryServiceConfig(servicio, buffer, necesario, out _)) return null;
            return Marshal.PtrToStringUni(Marshal.PtrToStructure<QueryServiceConfigW>(buffer).lpServiceStartName);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    // ---- Win32 -------------------------------------------------------------------------------

    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryConfig = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const int ScStatusProcessInfo = 0;
    private const uint ServiceRunning = 0x0004;

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode, dwServiceSpecificExitCode,
            dwCheckPoint, dwWaitHint, dwProcessId, dwServiceFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct QueryServiceConfigW
    {
        public uint dwServiceType, dwStartType, dwErrorControl;
        public IntPtr lpBinaryPathName, lpLoadOrderGroup;
        public uint dwTagId;
        public IntPtr lpDependencies, lpServiceStartName, lpDisplayName;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint acceso, [MarshalAs(UnmanagedType.Bool)] bool heredar, uint pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle proceso, uint flags, StringBuilder nombre, ref uint largo);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW")]
    private static extern IntPtr OpenSCManager(string? maquina, string? baseDeDatos, uint acceso);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW")]
    private static extern IntPtr OpenService(IntPtr scm, string nombre, uint acceso);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceStatusEx(IntPtr servicio, int nivel, out ServiceStatusProcess estado, int tamano, out int necesario);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryServiceConfigW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceConfig(IntPtr servicio, IntPtr buffer, int tamano, out int necesario);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
