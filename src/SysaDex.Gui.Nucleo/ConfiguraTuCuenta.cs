namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Lista de configuración del inicio: los pasos que faltan para que alguien recién
/// instalado tenga vinculado el equipo, un primer análisis, un autenticador de segundo
/// factor y un plan. Se puede cerrar, y los pasos ya cumplidos se van marcando.
///
/// <see cref="EstadoPaso.Hecho"/> a <c>null</c> significa que esa señal no se ha traído
/// (sin nube, o todavía no ha contestado): el paso aparece "por comprobar" y
/// <see cref="Hechos"/> no lo cuenta, en vez de fingir un estado.
/// </summary>
public static class ConfiguraTuCuenta
{
    public const string Titulo = "Configura tu cuenta";
    public const string PestanaAutenticador = "Cuenta y seguridad";

    /// <summary>
    /// Lo que queda por hacer, en el orden en que tiene sentido y sin repetir nada:
    /// vincular y el primer análisis son de este equipo; el autenticador y el plan,
    /// de la cuenta.
    /// </summary>
    public static IReadOnlyList<EstadoPaso> Pasos(
        PerfilActualizado? perfil, SuscripcionActualizada? suscripcion, EstadoAgenteActualizado? agente)
    {
        // The authenticator state is known only when a profile arrived without an error. Otherwise
        // it stays null, so the step shows as "to check" and is not offered.
        bool? autenticador = perfil is { Error: null } ? perfil.MfaHabilitado : null;
        // Any non-empty status other than "sin_plan" counts as having a plan. An empty status or
        // an error leaves it null rather than false.
        bool? plan = suscripcion is { Error: null, Situacion.Length: > 0 }
            ? suscripcion.Situacion != "sin_plan" : null;
        // Linking is judged only while the agent is connected. A disconnected agent gives null,
        // not false, so "Proteger equipo" is not offered on stale data. When connected, the step
        // is done if the agent has an identity.
        bool? vinculado = agente?.Conectado == true ? !agente.SinIdentidad : null;

        // The list order is the order shown. Hechos, Progreso and Mostrar all read this same list,
        // so the counter and the list cannot disagree.
        return
        [
            new EstadoPaso(
                Paso.ProtegerEquipo,
                "Proteger este equipo",
                "Proteger equipo",
                "Vincula este equipo a tu cuenta: sin esto nada lo protege. Con una cuenta nueva, aquí empiezan también los 10 días de prueba.",
                Hecho: vinculado,
                SePuedeHacer: vinculado == false),
            new EstadoPaso(
                Paso.PrimerAnalisis,
                "Primer análisis rápido",
                "Análisis rápido",
                "Todavía no has hecho ningún análisis en este equipo. El análisis rápido revisa los lugares donde suele llegar lo malo y tarda pocos minutos; el completo lo puedes hacer cuando quieras desde Inicio. Lo que encuentre queda retenido para que tú decidas qué va a cuarentena y qué es un falso positivo; si no decides en 24 horas, pasa a cuarentena (se puede restaurar).",
                agente?.PrimerAnalisisHecho,
                PrimerAnalisis.Mostrar(agente, false)),
            new EstadoPaso(
                Paso.Autenticador,
                "Activar autenticador",
                "Autenticador",
                "Un código de tu móvil protege la cuenta aunque alguien sepa tu contraseña.",
                autenticador,
                autenticador == false),
            new EstadoPaso(
                Paso.Plan,
                "Elegir plan",
                "Elegir plan",
                "Empieza la prueba gratis o pásate a Plus.",
                plan,
                plan == false),
        ];
    }

    /// <summary>Los pasos ya comprobados. Un paso "por comprobar" no cuenta.</summary>
    public static int Hechos(IReadOnlyList<EstadoPaso> pasos) =>
        pasos.Count(p => p.Hecho == true);

    /// <summary>"2 de 4 listos". El contador sale del mismo recuento que la lista.</summary>
    public static string Progreso(IReadOnlyList<EstadoPaso> pasos) =>
        $"{Hechos(pasos)} de {pasos.Count} listos";

    /// <summary>
    /// Si la lista se muestra: el usuario no la cerró, no hay nada urgente y aún queda
    /// algún paso por hacer. Un paso marcado "por comprobar" no la deja abierta.
    /// </summary>
    public static bool Mostrar(IReadOnlyList<EstadoPaso> pasos, bool descartado, bool hayAlgoUrgente = false) =>
        !descartado && !hayAlgoUrgente && pasos.Any(p => p.Hecho == false);

    /// <summary>Paso de atención inmediata: lo que pone en riesgo este equipo ahora.</summary>
    public static bool HayAlgoUrgente(VistaInicio v) =>
        v.Nivel == NivelEscudo.Amenaza || v.MostrarRevisarDetecciones
        || v.MostrarProtegerEquipo || v.MostrarReparar;

    /// <summary>Un paso de configuración y si ya está hecho.</summary>
    public sealed record EstadoPaso(
        Paso Paso, string Titulo, string Etiqueta, string Ayuda, bool? Hecho,
        // Si la vista ofrece ahora la acción de este paso.
        bool SePuedeHacer);

    /// <summary>Identidad de cada paso de configuración.</summary>
    public enum Paso
    {
        ProtegerEquipo,
        PrimerAnalisis,
        Autenticador,
        Plan,
    }
}
