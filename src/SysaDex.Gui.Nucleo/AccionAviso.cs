namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Lo que el botón de un aviso hace.
/// </summary>
public enum AccionAviso
{
    /// <summary>El panel se abre en Actualizaciones.</summary>
    AbrirActualizaciones,

    /// <summary>El panel se abre en el plan.</summary>
    VerPlan,

    /// <summary>El panel se abre en Solicitudes.</summary>
    VerSolicitudes,

    /// <summary>El panel se abre en Equipos.</summary>
    VerEquipos,

    /// <summary>El panel se abre en Seguridad.</summary>
    VerSeguridad,

    /// <summary>Sin botón.</summary>
    Ninguna
}
