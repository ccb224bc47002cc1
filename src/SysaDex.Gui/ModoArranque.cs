namespace SysaDex.Gui;

/// <summary>Modo con el que se abre la ventana.</summary>
public enum ModoArranque
{
    /// <summary>Consola de administración.</summary>
    Administrador,

    /// <summary>Espera a que el admin apruebe el enrolamiento.</summary>
    EsperandoAprobacion,

    /// <summary>Usuario de estación normal.</summary>
    Estacion,

    /// <summary>Esperando un rol nuevo.</summary>
    EsperandoRol,
}
