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
    /// <summary>
    /// This name is fixed here and is independent of the nombreServicio passed to EsElServicio.
    /// </summary>
    private const string ClaveServicio = @"SYSTEM\CurrentControlSet\Services\SysaDexService";

    /// <summary>
    /// La imagen del servicio tal como quedó registrada (<c>ImagePath</c> de
    /// <c>HKLM\SYSTEM\CurrentControlSet\Services\SysaDexService</c>), sin comillas ni argumentos.
    /// Vacía si el servicio no está registrado: entonces ningún proceso es el genuino.
    /// </summary>
    public static string ExeEsperadoPorDefecto()
    {
        // With no expected image, EsElServicio rejects every process, so off Windows nothing
        // passes.
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var clave = Registry.LocalMachine.OpenSubKey(ClaveServicio);
            // A missing key, a missing value or a non-string value all give empty. GetValue
            // expands environment variables in an expandable value by default.
            return clave?.GetValue("ImagePath") is string ruta ? RutaDeImagen(ruta) : "";
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // A registry read error counts as "not registered", which also rejects every process.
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
            // fin > 1 requires at least one character between the quotes. An unclosed quote gives
            // -1 and so empty. For example, "\"C:\\P\\a.exe\" -k" gives C:\P\a.exe.
            return fin > 1 ? s[1..fin] : "";
        }
        var exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // Without quotes, the path is cut right after the first ".exe" of any case: "C:\P\a.exe
        // -k" gives "C:\P\a.exe". With no ".exe", the whole trimmed string is kept.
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
        // Non-Windows, or no registered image: the answer is no before the pipe is touched.
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(exeEsperado)) return false;
        try
        {
            // This is the PID of the server end of this exact connection, not of whoever owns the
            // name now.
            if (!GetNamedPipeServerProcessId(canal, out var pid)) return false;
            // Both sides are compared in \Device\… form. RutaDeDispositivo returns empty on
            // failure and imagen is never empty here, so a failed conversion never matches.
            if (!ImagenDelProceso(pid, out var imagen) ||
                !string.Equals(imagen, RutaDeDispositivo(exeEsperado), StringComparison.OrdinalIgnoreCase))
                return false;
            // The image check comes first. The SCM is only asked once the process is already the
            // expected file.
            return ServicioEnProceso(nombreServicio, pid, exigirSistema);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            // Path.GetFullPath on a malformed expected path throws these types. Any of them means
            // "not the service".
            return false;
        }
    }

    /// <summary>
    /// La imagen del proceso <paramref name="pid"/> como ruta de dispositivo (<c>\Device\HarddiskVolume3\…</c>), leída
    /// de la lista de procesos del sistema: no abre el proceso, así que un usuario sin elevar también la lee para un
    /// servicio de LocalSystem.
    /// </summary>
    private static bool ImagenDelProceso(uint pid, out string imagen)
    {
        imagen = "";
        // 0xFFFE is the largest even value that fits the ushort MaximumLength, which counts bytes
        // of UTF-16.
        var buffer = Marshal.AllocHGlobal(TamanoNombreImagen);
        try
        {
            var info = new SystemProcessIdInformation
            {
                ProcessId = (IntPtr)pid, MaximumLength = TamanoNombreImagen, Buffer = buffer,
            };
            // Any non-zero NTSTATUS is failure, including a name too long for the buffer.
            if (NtQuerySystemInformation(SystemProcessIdInformationClase, ref info,
                    Marshal.SizeOf<SystemProcessIdInformation>(), IntPtr.Zero) != 0) return false;
            // Length counts bytes, so /2 gives UTF-16 characters. No terminating null is relied
            // on. PtrToStringUni copies the text before the buffer is freed.
            imagen = Marshal.PtrToStringUni(info.Buffer, info.Length / 2);
            return imagen.Length > 0;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// <paramref name="ruta"/> (<c>C:\…</c>) en la forma de <see cref="ImagenDelProceso"/>: la unidad cambiada por el
    /// dispositivo al que apunta. Vacía si no lleva letra de unidad o la unidad no se resuelve.
    /// </summary>
    private static string RutaDeDispositivo(string ruta)
    {
        var completa = Path.GetFullPath(ruta);
        // Only "X:\…" paths are converted. A UNC or relative result gives empty, which never
        // matches.
        if (completa.Length < 3 || completa[1] != ':' || completa[2] != '\\') return "";
        var dispositivo = new StringBuilder(1024);
        // Only "C:" is looked up. completa[2..] keeps the backslash, so C:\P\a.exe becomes <device
        // of C:>\P\a.exe. A return of 0 means the drive did not resolve.
        if (QueryDosDevice(completa[..2], dispositivo, dispositivo.Capacity) == 0) return "";
        return dispositivo.ToString() + completa[2..];
    }

    /// <summary>
    /// Pregunta al administrador de servicios si <paramref name="nombreServicio"/> está en marcha en el proceso
    /// <paramref name="pid"/> y, con <paramref name="exigirSistema"/>, si su cuenta es LocalSystem.
    /// </summary>
    private static bool ServicioEnProceso(string nombreServicio, uint pid, bool exigirSistema)
    {
        // Connect is the least access that lets OpenService run, so a non-elevated user can do
        // this check.
        var scm = OpenSCManager(null, null, ScManagerConnect);
        if (scm == IntPtr.Zero) return false;
        try
        {
            // Only query rights are asked for. Opening fails when the service does not exist.
            var servicio = OpenService(scm, nombreServicio, ServiceQueryStatus | ServiceQueryConfig);
            if (servicio == IntPtr.Zero) return false;
            try
            {
                // The service must be running and its PID must equal the pipe server's PID. A
                // stopped service, or one in another process, fails.
                if (!QueryServiceStatusEx(servicio, ScStatusProcessInfo, out var estado,
                        Marshal.SizeOf<ServiceStatusProcess>(), out _) ||
                    estado.dwCurrentState != ServiceRunning || estado.dwProcessId != pid)
                    return false;
                // The account is only read when LocalSystem is required. Only the exact name
                // "LocalSystem", in any case, counts; a null account fails.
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
        // The first call passes no buffer only to learn the size needed. Its false return is
        // expected and ignored.
        QueryServiceConfig(servicio, IntPtr.Zero, 0, out var necesario);
        if (necesario <= 0) return null;
        var buffer = Marshal.AllocHGlobal(necesario);
        try
        {
            if (!QueryServiceConfig(servicio, buffer, necesario, out _)) return null;
            // lpServiceStartName points inside this same buffer, so it must be read before the
            // finally frees it.
            return Marshal.PtrToStringUni(Marshal.PtrToStructure<QueryServiceConfigW>(buffer).lpServiceStartName);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    // ---- Win32 -------------------------------------------------------------------------------

    private const int SystemProcessIdInformationClase = 88;
    private const ushort TamanoNombreImagen = 0xFFFE;
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryConfig = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const int ScStatusProcessInfo = 0;
    private const uint ServiceRunning = 0x0004;

    /// <summary>
    /// Field order and sizes must match what NtQuerySystemInformation writes for this class: a PID,
    /// then a UNICODE_STRING (Length, MaximumLength in bytes, Buffer).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemProcessIdInformation
    {
        public IntPtr ProcessId;
        public ushort Length, MaximumLength;
        public IntPtr Buffer;
    }

    /// <summary>
    /// This mirrors SERVICE_STATUS_PROCESS: nine DWORDs in this exact order. Reordering them shifts
    /// dwProcessId and breaks the PID check.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode, dwServiceSpecificExitCode,
            dwCheckPoint, dwWaitHint, dwProcessId, dwServiceFlags;
    }

    /// <summary>
    /// This mirrors QUERY_SERVICE_CONFIGW. The pointer fields point into the buffer passed to
    /// QueryServiceConfig.
    /// </summary>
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

    /// <summary>
    /// ntdll reports failure through the returned NTSTATUS, not GetLastError, hence no
    /// SetLastError.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int clase, ref SystemProcessIdInformation info, int tamano, IntPtr necesario);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryDosDeviceW")]
    private static extern int QueryDosDevice(string unidad, StringBuilder destino, int tamano);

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
