using Microsoft.Win32;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// En el registro: la clave de la orden de arranque y la pastilla con la que Windows lo activa o
/// no.
/// </summary>
public sealed class AlmacenInicioEnRegistro : IAlmacenInicioWindows
{
    private string _subclaveRun;
    private string _subclaveAprobado;
    private string _nombre;
    /// <summary>
    /// Donde se apunta la orden de arrancar: el registro del usuario.
    /// </summary>
    public const string RunPorDefecto = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

    /// <summary>
    /// Donde Windows apunta si la orden está deshabilitada.
    /// </summary>
    public const string AprobadoPorDefecto = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run";

    public AlmacenInicioEnRegistro(string subclaveRun = RunPorDefecto, string subclaveAprobado = AprobadoPorDefecto, string nombre = "SysaDex") => (_subclaveRun, _subclaveAprobado, _nombre) = (subclaveRun, subclaveAprobado, nombre);

    public string? LeerComando()
    {
        using var orden = Registry.CurrentUser.OpenSubKey(_subclaveRun);

        // A missing key, or a value that is not a string, reads as null and does not throw.
        return orden?.GetValue(_nombre) as string;
    }
    public void EscribirComando(string comando)
    {
        // CreateSubKey also opens an existing key, so writing works whether or not the Run key
        // exists yet.
        using var orden = Registry.CurrentUser.CreateSubKey(_subclaveRun);

        orden.SetValue(_nombre, comando, RegistryValueKind.String);
    }

    public void BorrarComando()
    {
        using var orden = Registry.CurrentUser.OpenSubKey(_subclaveRun, true);
        if (orden is null)
        {
            return;
        }

        // false: deleting a value that is not there is not an error.
        orden.DeleteValue(_nombre, false);
    }

    /// <remarks>
    /// El primer octeto es el que da la contestación; el tamaño del resto no se comprueba.
    /// </remarks>
    public bool WindowsLoDeshabilito()
    {
        using var pastilla = Registry.CurrentUser.OpenSubKey(_subclaveAprobado);

        // Only bit 0 of the first byte counts, so an odd first byte means disabled. A missing,
        // empty or non-binary value reads as enabled.
        return pastilla?.GetValue(_nombre) is byte[] datos && datos.Length > 0 && (datos[0] & 1) == 1;
    }

    public void QuitarDeshabilitado()
    {
        using var pastilla = Registry.CurrentUser.OpenSubKey(_subclaveAprobado, true);
        if (pastilla is null)
        {
            return;
        }

        // Removing the value clears the disabled mark, and WindowsLoDeshabilito then returns
        // false.
        pastilla.DeleteValue(_nombre, false);
    }
}
