using SysaDex.Gui.Ipc;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui;

// El modo de arranque de las ventanas del agente: administrador, estación o esperando rol o
// aprobación. Función pura sobre la respuesta del estado local.
public static class ModoDeArranque
{
    // El rol que identifica a una estación.
    public const string RolEstacion = "Estacion";

    /// <summary>
    /// Order matters: a missing state wins, then Configurado, then enrolment. Only the exact role
    /// "Estacion" opens a station.
    /// </summary>
    public static ModoArranque Decidir(ResultadoEstadoAgente r, bool marcaEstacion = false)
    {
        // With no answer from the local state, start as administrator.
        if (!r.Conectado || r.Estado is null)
        {
            return ModoArranque.Administrador;
        }
        var e = r.Estado;
        if (e.Configurado)
        {
            if (string.Equals(e.Rol, RolEstacion, StringComparison.Ordinal))
            {
                return ModoArranque.Estacion;
            }
            // Any other non-empty role, whatever its value, opens as administrator.
            if (e.Rol.Length > 0)
            {
                return ModoArranque.Administrador;
            }
            // Configurado sin rol reportado: decide la marca de estación; sin ella, se espera al rol.
            return marcaEstacion ? ModoArranque.Estacion : ModoArranque.EsperandoRol;
        }
        // Not configured: only an enrolment in "Uniendo" waits. Every other unconfigured state
        // falls through to administrator.
        if (string.Equals(e.Inscripcion, "Uniendo", StringComparison.Ordinal))
        {
            return ModoArranque.EsperandoAprobacion;
        }
        return ModoArranque.Administrador;
    }

    // Se ofrece volver a unirse cuando el backend está listo, el agente no está configurado
    // y no hay una inscripción en curso.
    public static bool OfrecerUnirse(ResultadoEstadoAgente r) =>
        r.Conectado
        && r.Estado is { Configurado: false, BackendListo: true } e
        && !string.Equals(e.Inscripcion, "Uniendo", StringComparison.Ordinal);
}
