using System;
using System.Linq;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// El interruptor de arrancar el programa cuando el usuario inicia su sesión.
/// </summary>
public sealed class InicioConWindows
{
    private IAlmacenInicioWindows _almacen;
    private string _rutaDelPrograma;
    /// <summary>
    /// Lo que se le añade a la orden de arranque, y lo que la app reconoce cuando entra por ahí.
    /// </summary>
    public const string Argumento = "--minimizado";
    public InicioConWindows(IAlmacenInicioWindows almacen, string rutaDelPrograma)
    {
        _almacen = almacen;
        _rutaDelPrograma = rutaDelPrograma;
    }

    /// <summary>
    /// La línea de arranque: la ruta del programa entre comillas y el argumento.
    /// </summary>
    public static string Comando(string rutaDelPrograma)
    {
        // The path goes inside quotes, so a quote or control character within it would break the
        // command line.
        if (string.IsNullOrWhiteSpace(rutaDelPrograma) || rutaDelPrograma.Contains('"') || rutaDelPrograma.Any(char.IsControl))
        {
            throw new ArgumentException("La ruta del programa no sirve para el arranque con Windows.", nameof(rutaDelPrograma));
        }

        // C:\App\x.exe gives "C:\App\x.exe" --minimizado, with the quotes included.
        return $"\"{rutaDelPrograma}\" {Argumento}";
    }

    /// <summary>Se lee de verdad, no se da por supuesto.</summary>
    /// <remarks>
    /// Solo está activo si la orden guardada es la de este programa y Windows no la ha
    /// deshabilitado.
    /// </remarks>
    public bool Activo
    {
        get
        {
            string comando = _almacen.LeerComando();

            // The comparison ignores case. If the program has moved, the stored command no longer
            // matches and this reads false. An invalid path throws here.
            return comando is not null && string.Equals(comando, Comando(_rutaDelPrograma), StringComparison.OrdinalIgnoreCase) && !_almacen.WindowsLoDeshabilito();
        }
    }

    public void Activar()
    {
        _almacen.EscribirComando(Comando(_rutaDelPrograma));
        // Turning it on also clears a disable made from Task Manager. Otherwise the command would
        // be written but never run.
        _almacen.QuitarDeshabilitado();
    }

    public void Desactivar()
    {
        _almacen.BorrarComando();
        // The mark is cleared on disable too, so a later Activar does not inherit an old one.
        _almacen.QuitarDeshabilitado();
    }
}
