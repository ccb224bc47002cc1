namespace SysaDex.Gui.Nucleo;

/// <summary>
/// El mando Inicio al arrancar Windows: lo que este equipo recuerda de la última vez que se
/// registró y si Windows lo deshabilitó en Administrador de tareas → Inicio.
/// </summary>
public interface IAlmacenInicioWindows
{
    /// <summary>Lo que este equipo recuerda de la última vez que se registró; <c>null</c> si aún no lo recuerda.</summary>
    string? LeerComando();

    /// <summary>Registra el comando de arranque.</summary>
    void EscribirComando(string comando);

    /// <summary>Borra el comando de arranque.</summary>
    void BorrarComando();

    /// <summary>¿Windows deshabilitó el arranque en Administrador de tareas → Inicio?</summary>
    bool WindowsLoDeshabilito();

    /// <summary>Quita la marca de deshabilitado que puso Windows.</summary>
    void QuitarDeshabilitado();
}
