
namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Qué mostrar en la pantalla principal: nivel del escudo, título, descripción y qué acciones
/// ofrecer. Se calcula a partir de <c>EstadoCuentaActualizado</c> del backend y de
/// <c>EstadoAgenteActualizado</c> del agente local.
/// </summary>
public sealed record VistaInicio(
    NivelEscudo Nivel,
    string Titulo,
    string Subtitulo,
    bool MostrarRevisarDetecciones,
    bool MostrarVerCuarentena,
    bool PuedeEscanear,
    // Equipo sin identidad: lleva a protegerlo.
    // Servicio de protección eliminado: ofrece repararlo.
    bool MostrarProtegerEquipo = false,
    bool MostrarReparar = false);

/// <summary>
/// Both calculators are pure. The order of their checks is the priority of what the screen shows,
/// so moving a check changes which message wins.
/// </summary>
public static class EstadoInicio
{
    /// <summary>
    /// Estado de protección de un equipo a partir de su estado local del agente ya consultado
    /// (la llamada de red es asíncrona; el cálculo es puro para poder probarlo sin conectividad).
    /// </summary>
    /// <param name="porRevisar">Cuántas detecciones esperan decisión, si se conoce.</param>
    public static VistaInicio CalcularEstacion(
        EstadoAgenteActualizado agente, int? porRevisar = null, DateTime? ahoraLocal = null)
    {
        // Null is still handled even though the parameter is not nullable; it gives the neutral
        // "consulting" view.
        if (agente is null)
            return new VistaInicio(NivelEscudo.Desconocido, "Consultando el estado…", "",
                MostrarRevisarDetecciones: false, MostrarVerCuarentena: false, PuedeEscanear: false);

        // Se valora antes que "sin conexión": con el servicio eliminado no hay reconexión posible
        // hasta repararlo.
        if (!agente.Conectado && agente.ProteccionEliminada)
            return new VistaInicio(NivelEscudo.Atencion, "Este equipo no está protegido",
                "Falta el servicio de protección. Repáralo con un administrador de Windows o avisa al administrador de la red.",
                MostrarRevisarDetecciones: false, MostrarVerCuarentena: false, PuedeEscanear: false,
                MostrarReparar: true);

        if (!agente.Conectado)
            return new VistaInicio(NivelEscudo.Atencion, "Sin conexión con el agente",
                "SysaDex no puede confirmar la protección de este equipo. Comprueba que el servicio «SysaDex Agent» esté en marcha.",
                MostrarRevisarDetecciones: false, MostrarVerCuarentena: false, PuedeEscanear: false);

        if (agente.ProteccionDesactivada == true)
            return new VistaInicio(NivelEscudo.Atencion, "Protección desactivada temporalmente",
                "El administrador de la red apagó la protección en tiempo real de este equipo por un tiempo limitado.",
                MostrarRevisarDetecciones: false, MostrarVerCuarentena: false, PuedeEscanear: true);

        // A null count fails the pattern, so unknown detections count as none.
        if (porRevisar is > 0)
            return new VistaInicio(NivelEscudo.Atencion, "Hay detecciones por revisar",
                porRevisar == 1
                    ? "1 archivo espera tu decisión."
                    : $"{porRevisar} archivos esperan tu decisión.",
                MostrarRevisarDetecciones: true, MostrarVerCuarentena: false, PuedeEscanear: true);

        // A null MonitorActivo counts as not active. The same holds for a null
        // SesionActivaConBackend just below.
        if (agente.MonitorActivo != true)
            return new VistaInicio(NivelEscudo.Atencion, "Protección incompleta",
                "Este equipo todavía no tiene la vigilancia de archivos configurada.",
                MostrarRevisarDetecciones: false, MostrarVerCuarentena: false, PuedeEscanear: true);

        // Sin sesión con el servidor el equipo sigue protegido, pero no se muestra en verde.
        if (agente.SesionActivaConBackend != true)
            return new VistaInicio(NivelEscudo.Atencion, "Sin sesión con la red",
                "Este equipo no tiene sesión con el servidor ahora mismo; los avisos y las decisiones del administrador pueden tardar.",
                MostrarRevisarDetecciones: false, MostrarVerCuarentena: false, PuedeEscanear: true);

        string mensaje = "La protección en tiempo real de este equipo está activa.";
        // Without ahoraLocal, the relative time uses the machine clock.
        if (agente.UltimoEscaneo is { } ultimo)
            mensaje = $"Último escaneo {HaceCuanto(ultimo, ahoraLocal ?? DateTime.Now)}. {mensaje}";
        return new VistaInicio(NivelEscudo.Ok, "Estás protegido", mensaje,
            MostrarRevisarDetecciones: false, MostrarVerCuarentena: false, PuedeEscanear: true);
    }

    /// <summary>Estado en lenguaje humano de la protección → título + descripción (y en qué estado escala).</summary>
    public static VistaInicio Calcular(EstadoCuentaActualizado? cuenta, EstadoAgenteActualizado? agente,
        int? deteccionesPorRevisar, DateTime? ahoraLocal = null)
    {
        int incidentesActivos = cuenta?.IncidentesActivos ?? 0;
        bool hayIncidentes = incidentesActivos > 0;
        // Relevante también con la protección activa: el verde no significa "nada que decidir".
        int porRevisar = deteccionesPorRevisar ?? 0;       // sin número todavía, cuenta como ninguna
        bool hayPorRevisar = porRevisar > 0;
        // False when agente is null.
        bool agenteConectado = agente is { Conectado: true };

        // When only the agent is known, pending detections can still be shown before the method
        // falls to "consulting" further down.
        if (agente is null && cuenta is null)
            return new VistaInicio(NivelEscudo.Desconocido, "Consultando el estado…", "",
                MostrarRevisarDetecciones: false, MostrarVerCuarentena: false, PuedeEscanear: false);

        // Se valora antes que "sin conexión": con el servicio eliminado no hay reconexión posible
        // hasta repararlo.
        if (agente is not null && !agente.Conectado && agente.ProteccionEliminada)
            return new VistaInicio(NivelEscudo.Atencion, "Este equipo no está protegido",
                "Falta el servicio de protección. Repáralo desde aquí: Windows te pedirá permiso de administrador.",
                MostrarRevisarDetecciones: hayPorRevisar, MostrarVerCuarentena: hayIncidentes,
                PuedeEscanear: false, MostrarReparar: true);

        // El agente caído pesa sobre lo que diga la cuenta: este equipo no está protegido.
        if (agente is not null && !agente.Conectado)
            return new VistaInicio(NivelEscudo.Atencion, "Sin conexión con el agente",
                "SysaDex no puede confirmar la protección de este equipo. Comprueba que el servicio «SysaDex Agent» esté en marcha.",
                MostrarRevisarDetecciones: hayPorRevisar, MostrarVerCuarentena: hayIncidentes,
                PuedeEscanear: false);

        // agente is non-null and connected here, because the disconnected cases returned above.
        if (agente?.ProteccionDesactivada == true)
            return new VistaInicio(NivelEscudo.Atencion, "Protección desactivada",
                "La protección en tiempo real está apagada temporalmente en este equipo.",
                MostrarRevisarDetecciones: hayPorRevisar, MostrarVerCuarentena: hayIncidentes,
                PuedeEscanear: agenteConectado);

        // Equipo sin identidad: se ofrece protegerlo.
        if (agente?.SinIdentidad == true)
            return new VistaInicio(NivelEscudo.Atencion, "Este equipo aún no está protegido",
                "Protégelo para que sea el equipo principal de tu cuenta y puedas administrar desde él los demás equipos.",
                MostrarRevisarDetecciones: false,
                MostrarVerCuarentena: false,
                PuedeEscanear: true, MostrarProtegerEquipo: true);

        // Por encima del estado de la cuenta.
        if (hayPorRevisar)
            return new VistaInicio(NivelEscudo.Atencion, "Hay detecciones por revisar",
                porRevisar == 1
                    ? "1 archivo espera tu decisión."
                    : $"{porRevisar} archivos esperan tu decisión.",
                MostrarRevisarDetecciones: true, MostrarVerCuarentena: hayIncidentes,
                PuedeEscanear: agenteConectado);

        // With no account yet, scanning is still offered when the agent is connected.
        if (cuenta is null)
            return new VistaInicio(NivelEscudo.Desconocido, "Consultando el estado…", "",
                MostrarRevisarDetecciones: false, MostrarVerCuarentena: false, PuedeEscanear: agenteConectado);

        switch (cuenta.Estado)
        {
            case EstadoEscudo.Amenaza:
                return new VistaInicio(NivelEscudo.Amenaza, "Amenaza activa",
                    incidentesActivos == 1
                        ? "1 incidente crítico o de gravedad alta sigue en cuarentena."
                        : $"{incidentesActivos} incidentes críticos o de gravedad alta siguen en cuarentena.",
                    MostrarRevisarDetecciones: false, MostrarVerCuarentena: true, PuedeEscanear: agenteConectado);

            case EstadoEscudo.Advertencia:
                return new VistaInicio(NivelEscudo.Atencion, "Revisión pendiente",
                    incidentesActivos == 1
                        ? "1 incidente de gravedad baja o media sigue en cuarentena."
                        : $"{incidentesActivos} incidentes de gravedad baja o media siguen en cuarentena.",
                    MostrarRevisarDetecciones: false, MostrarVerCuarentena: true, PuedeEscanear: agenteConectado);

            case EstadoEscudo.Ok:
                // Reaching here with agenteConectado false means agente is null. Below, only an
                // explicit false session blocks green; unlike CalcularEstacion, a null session
                // state still shows "Estás protegido".
                if (!agenteConectado)
                    // La cuenta sola no deja decir "protegido" sin el agente que verifica el disco.
                    return new VistaInicio(NivelEscudo.Desconocido, "Consultando el estado…", "",
                        MostrarRevisarDetecciones: false, MostrarVerCuarentena: false, PuedeEscanear: false);
                // Sin sesión con el servidor el equipo sigue protegido, pero no se muestra en verde.
                if (agente?.SesionActivaConBackend == false)
                    return new VistaInicio(NivelEscudo.Atencion, "Sin sesión con el servidor",
                        "Este equipo no tiene sesión con el servidor ahora mismo; los avisos y los cambios de la cuenta pueden tardar.",
                        MostrarRevisarDetecciones: false, MostrarVerCuarentena: false, PuedeEscanear: true);
                // Zero or one device both use the singular sentence.
                string mensaje = cuenta.TotalEquipos > 1
                    ? $"Tus {cuenta.TotalEquipos} equipos no tienen ninguna amenaza activa."
                    : "Tu equipo no tiene ninguna amenaza activa.";
                if (agente?.UltimoEscaneo is { } ultimo)
                    mensaje = $"Último escaneo {HaceCuanto(ultimo, ahoraLocal ?? DateTime.Now)}. {mensaje}";
                return new VistaInicio(NivelEscudo.Ok, "Estás protegido", mensaje,
                    MostrarRevisarDetecciones: false, MostrarVerCuarentena: false, PuedeEscanear: true);

            // Covers Desconocido and any unlisted state; an empty account message falls back to a
            // generic retry text.
            default:
                return new VistaInicio(NivelEscudo.Desconocido, "No se pudo consultar el estado",
                    string.IsNullOrEmpty(cuenta.Mensaje) ? "Inténtalo de nuevo en un momento." : cuenta.Mensaje,
                    MostrarRevisarDetecciones: false, MostrarVerCuarentena: hayIncidentes, PuedeEscanear: agenteConectado);
        }
    }

    /// <summary>
    /// Lista de eventos recientes para la ventana principal: los <paramref name="incidentes"/>
    /// recibidos más el último escaneo de este equipo (<paramref name="ultimoEscaneoUtc"/>). Lo
    /// más reciente primero, hasta <paramref name="maximo"/>.
    /// </summary>
    public static IReadOnlyList<ActividadReciente> ComponerActividad(
        IReadOnlyList<ActividadReciente> incidentes,
        DateTime? ultimoEscaneoUtc,
        int maximo = 5)
    {
        // A null incidentes counts as empty. The items are copied, so the caller's list is never
        // changed.
        var items = new List<ActividadReciente>(incidentes ?? Array.Empty<ActividadReciente>());
        if (ultimoEscaneoUtc is { } escaneo)
            items.Add(new ActividadReciente("Escaneo completado", escaneo, CategoriaEscaneo));
        // Sorting compares UTC instants. Local and Unspecified dates are converted with
        // ToUniversalTime, which treats Unspecified as local time. A maximo of zero or less yields
        // an empty list.
        return items
            .OrderByDescending(a => a.Fecha.Kind == DateTimeKind.Utc ? a.Fecha : a.Fecha.ToUniversalTime())
            .Take(maximo)
            .ToList();
    }

    /// <summary>
    /// Convierte un incidente del histórico del agente en una línea de actividad según la acción
    /// registrada: cuarentena, solo alerta, sin acción o cualquier otra acción (que se muestra ya
    /// limpia de caracteres de control y recortada).
    /// </summary>
    public static ActividadReciente ActividadDeIncidente(string ruta, string accion, DateTime fecha)
    {
        string archivo = NombreCorto(ruta);
        string limpia = LimpiarAccion(accion);

        // Matching uses the cleaned text, so control characters or surrounding spaces in the
        // stored action still match the constants.
        switch (limpia)
        {
            case AccionCuarentena:
                return new ActividadReciente($"{archivo} a cuarentena", fecha, CategoriaCuarentena);
            case AccionSoloAlerta:
                return new ActividadReciente($"Aviso: {archivo} (no se movió)", fecha, CategoriaAviso);
            // Null, blank and control-only actions all arrive here as the empty string.
            case "":
                return new ActividadReciente($"Incidente en {archivo}", fecha, CategoriaAviso);
            default:
                return new ActividadReciente($"{archivo}: {limpia}", fecha, CategoriaAviso);
        }
    }

    /// <summary>Acción que registra el agente al mover un archivo a cuarentena.</summary>
    private const string AccionCuarentena = "Enviado a Cuarentena";

    /// <summary>Acción que registra el agente cuando solo avisa.</summary>
    private const string AccionSoloAlerta = "Solo Alerta";

    private static string LimpiarAccion(string accion)
    {
        if (string.IsNullOrWhiteSpace(accion))
            return "";

        string limpia = new(accion.Where(c => !char.IsControl(c)).ToArray());
        // An action with 45 visible characters keeps its first 30. The constants above are shorter
        // than 30, so they survive the cut.
        return limpia.Trim().Length > 30 ? limpia.Trim()[..30] : limpia.Trim();
    }

    /// <summary>Categoría de cada línea de actividad.</summary>
    private const string CategoriaCuarentena = "cuarentena";
    private const string CategoriaEscaneo    = "escaneo";
    private const string CategoriaAviso      = "aviso";

    /// <summary>
    /// Nombre corto para mostrar la ruta de un archivo: sólo el nombre, no la ruta entera, sin
    /// caracteres de control ni espacios de relleno, y recortado a <paramref name="maximo"/>
    /// caracteres con puntos suspensivos.
    /// </summary>
    public static string NombreCorto(string ruta, int maximo = 40)
    {
        if (string.IsNullOrWhiteSpace(ruta))
            return "un archivo";

        // Trailing separators are dropped, so "C:\dir\" yields "dir" instead of an empty name.
        string sinSeparadorFinal = ruta.TrimEnd('\\', '/');
        int ultimoSeparador = Math.Max(sinSeparadorFinal.LastIndexOf('\\'), sinSeparadorFinal.LastIndexOf('/'));
        string nombre = ultimoSeparador >= 0 ? sinSeparadorFinal[(ultimoSeparador + 1)..] : sinSeparadorFinal;

        string limpio = new string(nombre.Where(c => !char.IsControl(c)).ToArray()).Trim();

        // A name made only of control characters or spaces falls back to "un archivo".
        if (limpio.Length == 0)
            return "un archivo";

        // maximo must be at least 1. With 40, a longer name keeps 39 characters plus "…", 40 in
        // total.
        return limpio.Length <= maximo ? limpio : limpio[..(maximo - 1)] + "…";
    }

    /// <summary>
    /// Fecha y hora de un incidente en formato corto ("g") con la <paramref name="cultura"/>
    /// indicada. Si llega en UTC se convierte a <paramref name="zona"/> (por defecto, la zona
    /// horaria del equipo).
    /// </summary>
    public static string FechaYHoraLocal(DateTime fecha, IFormatProvider cultura, TimeZoneInfo? zona = null)
    {
        // Local and Unspecified dates are formatted as they are, with no zone conversion.
        var local = fecha.Kind == DateTimeKind.Utc ? TimeZoneInfo.ConvertTimeFromUtc(fecha, zona ?? TimeZoneInfo.Local) : fecha;
        return local.ToString("g", cultura);
    }

    /// <summary>
    /// Fecha corta de un evento en español: <c>Hoy, 14:30</c>, <c>Ayer, 22:15</c> o, para
    /// cualquier otro día, <c>5 mar, 09:00</c>.
    /// </summary>
    public static string FechaCorta(DateTime fecha, DateTime ahoraLocal)
    {
        // UTC dates convert with the machine zone, while the day comparison uses ahoraLocal as
        // given.
        var local = fecha.Kind == DateTimeKind.Utc ? fecha.ToLocalTime() : fecha;
        // Invariant culture keeps the hour as two-digit HH:mm whatever the current culture.
        string hora = local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        if (local.Date == ahoraLocal.Date)
            return $"Hoy, {hora}";
        if (local.Date == ahoraLocal.Date.AddDays(-1))
            return $"Ayer, {hora}";
        string[] meses = ["ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic"];
        return $"{local.Day} {meses[local.Month - 1]}, {hora}";
    }

    /// <summary>"hace 2 minutos" / "hace un momento" / "hace 3 horas" / "hace 5 días", etc. (en español; <paramref name="ahoraLocal"/> para poder probarlo sin depender del reloj).</summary>
    public static string HaceCuanto(DateTime fecha, DateTime ahoraLocal)
    {
        // A future date gives a negative delta, which falls into "hace un momento".
        var local = fecha.Kind == DateTimeKind.Utc ? fecha.ToLocalTime() : fecha;
        var delta = ahoraLocal - local;

        if (delta < TimeSpan.FromSeconds(10)) return "hace un momento";
        if (delta < TimeSpan.FromMinutes(1)) return "hace unos segundos";
        // Values truncate: 119 seconds is "hace 1 minuto" and 119 minutes is "hace 1 hora".
        if (delta < TimeSpan.FromHours(1)) { int m = (int)delta.TotalMinutes;   return m == 1 ? "hace 1 minuto"  : $"hace {m} minutos"; }
        if (delta < TimeSpan.FromDays(1))  { int h = (int)delta.TotalHours;     return h == 1 ? "hace 1 hora"    : $"hace {h} horas"; }
        int d = (int)delta.TotalDays;
        return d == 1 ? "hace 1 día" : $"hace {d} días";
    }
}
