using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SysaDex.Gui.Nucleo;

/// <summary>
///     Los textos de la sección de actualizaciones y del aviso del arranque:
///     estado, último intento, novedades y progreso de la descarga.
/// </summary>
/// <remarks>
///     Sin WPF ni servicio, como <see cref="TextosAmsi" />.
/// </remarks>
public static class TextosActualizacion
{
    /// <summary>
    /// Buscar and ActualizarAhora are what the section's button does; Ninguna goes with a disabled
    /// button.
    /// </summary>
    public enum Accion
    {
        Ninguna = 0,
        Buscar = 1,
        ActualizarAhora = 2,
    }

    /// <summary>
    /// Tono is chosen in Vista and TonoUltima from the service state or the last attempt.
    /// </summary>
    public enum Tono
    {
        Neutro = 0,
        AlDia = 1,
        Novedad = 2,
        EnCurso = 3,
        Atencion = 4,
    }

    /// <summary>
    ///     Lo que enseña la sección de actualizaciones: tono, título, detalle,
    ///     paso del indicador (de 0 a 2; -1 si no hay ninguno) y el botón.
    /// </summary>
    public sealed record VistaActualizacion(
        Tono Tono,
        string Titulo,
        string Detalle,
        int PasoActual,
        string Boton,
        Accion Accion,
        bool BotonHabilitado);

    /// <summary>
    ///     El avance de la descarga: fracción, porcentaje, cantidad descargada,
    ///     velocidad y lo que queda.
    /// </summary>
    public sealed record ProgresoDescarga(
        double Fraccion,
        string Porcentaje,
        string Cantidad,
        string? Velocidad,
        string? Restante)
    {
        public string Linea => Porcentaje + " · " + Detalle;

        /// <summary>
        /// Null parts are dropped before joining, so a missing speed or remaining time leaves no
        /// doubled " · ".
        /// </summary>
        public string Detalle => string.Join(
            " · ", new[] { Cantidad, Velocidad, Restante is { } r ? "quedan " + r : null }.Where(s => s is not null));
    }

    /// <summary>
    /// A fixed culture, so decimals always use a comma ("1,5 MB") whatever the machine's culture.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>Lo que dura el mensaje de «al día» después de una búsqueda.</summary>
    public static readonly TimeSpan DuracionMensajeAlDia = TimeSpan.FromSeconds(3);

    /// <summary>Pasos del indicador de progreso.</summary>
    public static readonly IReadOnlyList<string> Pasos =
    [
        "Descargar y verificar",
        "Instalar",
        "Listo",
    ];

    /// <summary>El tope de espera de una búsqueda.</summary>
    public static readonly TimeSpan EsperaMaximaBusqueda = TimeSpan.FromSeconds(20);

    /// <summary>
    ///     Lo que dice esta sección del programa que hay en este equipo; sin
    ///     conexión con el servicio solo se cuenta eso.
    /// </summary>
    public static string Estado(ActualizacionProgramaActualizada e) => !e.Conectado
        ? "No se pudo hablar con el servicio de SysaDex en este equipo"
          + (string.IsNullOrEmpty(e.Error) ? "." : " (" + e.Error + ")")
        : e.Estado switch
        {
            "al_dia" => "SysaDex está al día.",
            "en_espera" =>
                $"La versión {e.VersionDisponible} se instalará sola después de que se actualice el equipo principal.",
            "disponible" => e.Automatica
                ? $"Hay una versión nueva ({e.VersionDisponible}). Se instalará sola en breve."
                : $"Hay una versión nueva ({e.VersionDisponible}). La actualización automática está desactivada: pulsa «Actualizar ahora».",
            "esperando" => $"La versión {e.VersionDisponible} se instalará en cuanto sea buen momento"
                           + (string.IsNullOrEmpty(e.Motivo) ? "." : " (" + e.Motivo + ")."),
            "descargando" => $"Descargando la versión {e.VersionDisponible}…",
            "aplicando" =>
                $"Instalando la versión {e.VersionDisponible}… la protección se reinicia unos segundos.",
            "requiere_reinstalar" =>
                $"La versión {e.VersionDisponible} no se puede instalar sola: hay que descargar el instalador nuevo desde la web de SysaDex.",
            "sin_llaves" =>
                "Este programa todavía no puede comprobar actualizaciones: no trae la llave de confianza. Instala el instalador oficial más reciente.",
            "error" => "No se pudo comprobar o descargar la actualización"
                       + (string.IsNullOrEmpty(e.Motivo) ? "." : ": " + e.Motivo),
            _ => "Todavía no se ha comprobado si hay actualizaciones.",
        };

    /// <summary>
    ///     Cómo acabó el último intento de actualizar, o vacío si no hay nada
    ///     que contar.
    /// </summary>
    public static string Ultima(ActualizacionProgramaActualizada e)
    {
        // The leading space sits in the value, so an unknown version reads "versión instalada"
        // with no double space.
        var version = string.IsNullOrEmpty(e.UltimaVersion) ? "" : " " + e.UltimaVersion;
        return e.Ultima switch
        {
            "ok" => $"Última actualización: versión{version} instalada correctamente.",
            "revertida" => $"La versión{version} falló al arrancar y SysaDex volvió solo a la anterior. Tu protección sigue funcionando."
                           + (string.IsNullOrEmpty(e.UltimaMotivo) ? "" : " Motivo: " + e.UltimaMotivo),
            "error" => $"El último intento de actualizar a la versión{version} no se completó."
                       + (string.IsNullOrEmpty(e.UltimaMotivo) ? "" : " Motivo: " + e.UltimaMotivo),
            "fallo" => $"La actualización a la versión{version} falló y no se pudo dejar todo como estaba. Instala SysaDex de nuevo con el instalador más reciente."
                       + (string.IsNullOrEmpty(e.UltimaMotivo) ? "" : " Motivo: " + e.UltimaMotivo),
            _ => "",
        };
    }

    /// <summary>El aviso del arranque sobre las actualizaciones, o <see langword="null" /> si no hay nada que avisar.</summary>
    public static string? AvisoInicio(ActualizacionProgramaActualizada? e)
    {
        // The checks go in priority order and only the first match is shown. A pending manual
        // update hides an earlier "fallo" or "revertida" until it is gone.
        if (e == null || !e.Conectado)
        {
            return null;
        }

        if (e.Estado == "disponible" && !e.Automatica)
        {
            return $"Hay una actualización de SysaDex ({e.VersionDisponible}). Ve a Configuración › Actualizaciones.";
        }

        if (e.Estado == "requiere_reinstalar")
        {
            return $"La versión {e.VersionDisponible} necesita el instalador nuevo (Configuración › Actualizaciones).";
        }

        if (e.Ultima == "fallo")
        {
            return "Una actualización falló y la protección puede no estar completa: instala SysaDex de nuevo (Configuración › Actualizaciones).";
        }

        if (e.Ultima == "revertida")
        {
            return "Una actualización falló y SysaDex volvió a la versión anterior (Configuración › Actualizaciones).";
        }

        return e.Estado == "sin_llaves"
            ? "Este programa no puede comprobar actualizaciones: instala el instalador oficial más reciente."
            : null;
    }

    /// <summary>
    ///     Si «Actualizar ahora» tiene sentido: el servicio apunta una versión
    ///     nueva y todavía no se está instalando. Solo en ese hueco.
    /// </summary>
    public static bool PuedeActualizarAhora(ActualizacionProgramaActualizada? e) =>
        e is { Conectado: true, Estado: "disponible" };

    /// <summary>
    ///     Lo que enseña la sección según el estado de la actualización:
    ///     tono, textos, paso del indicador y botón.
    /// </summary>
    public static VistaActualizacion Vista(
        ActualizacionProgramaActualizada? e, DateTime? ahora = null
    )
    {
        // No state yet: the button stays disabled until the service answers.
        if (e == null)
        {
            return new VistaActualizacion(Tono.Neutro, "Consultando…", "", -1,
                "Buscar actualizaciones", Accion.Buscar, false);
        }

        if (!e.Conectado)
        {
            return new VistaActualizacion(Tono.Atencion, "Sin conexión con el servicio",
                "No se pudo hablar con el servicio de SysaDex en este equipo; comprueba " +
                "que «SysaDex Agent» esté en marcha.",
                -1, "Buscar actualizaciones", Accion.Buscar, false);
        }

        // The first letter of Motivo is upper-cased below; IsNullOrEmpty has already ruled out an
        // empty string, and a one-letter Motivo still works because [1..] gives "".
        var tieneVersion = e.Version.Length > 0;
        var yaTienes = tieneVersion ? "Tienes la versión " + e.Version : "No se sabe qué versión tienes";
        var disponible = e.VersionDisponible;

        return e.Estado switch
        {
            "al_dia" => new VistaActualizacion(Tono.AlDia, "SysaDex está al día",
                yaTienes + ", la más reciente."
                + (e.Comprobada > 0 ? $" Comprobado {Comprobacion(e.Comprobada, ahora ?? DateTime.Now)}." : ""),
                -1, "Buscar actualizaciones", Accion.Buscar, true),

            "disponible" => new VistaActualizacion(Tono.Novedad,
                $"Versión {disponible} disponible",
                yaTienes + (e.Automatica
                    ? ". Se instalará sola en breve, o ahora si lo prefieres."
                    : ". La actualización automática está apagada: instálala cuando quieras.")
                + (e.Total > 0 ? " " + Peso(e) : ""),
                -1, "Actualizar ahora", Accion.ActualizarAhora, true),

            "en_espera" => new VistaActualizacion(Tono.Neutro,
                $"Versión {disponible} en espera",
                yaTienes + ". Se instalará sola en cuanto se compruebe en el equipo principal; no hace falta que hagas nada.",
                -1, "Buscar actualizaciones", Accion.Buscar, true),

            "esperando" => new VistaActualizacion(Tono.Novedad, $"Versión {disponible} lista para instalar",
                (string.IsNullOrEmpty(e.Motivo) ? "Se instalará en cuanto sea buen momento" : char.ToUpperInvariant(e.Motivo[0]) + e.Motivo[1..])
                + ". No hace falta que hagas nada.",
                -1, "Esperando…", Accion.Ninguna, false),

            "descargando" => new VistaActualizacion(
                Tono.EnCurso,
                $"Descargando la versión {disponible}",
                "Antes de instalarla se comprueba que esté firmada por SysaDex.",
                0, "Actualizando…", Accion.Ninguna, false),

            "aplicando" => new VistaActualizacion(Tono.EnCurso, $"Instalando la versión {disponible}",
                "SysaDex se cerrará unos segundos y volverá a abrirse sola. Tu protección se reinicia en ese momento.",
                1, "Actualizando…", Accion.Ninguna, false),

            "requiere_reinstalar" => new VistaActualizacion(Tono.Atencion,
                $"La versión {disponible} necesita el instalador nuevo",
                "No se puede instalar sola: descarga el instalador más reciente desde la web de SysaDex.",
                -1, "Buscar actualizaciones", Accion.Buscar, true),

            "error" => new VistaActualizacion(Tono.Atencion,
                "No se pudo actualizar",
                (string.IsNullOrEmpty(e.Motivo)
                    ? "No se pudo comprobar o descargar la actualización."
                    : "Motivo: " + e.Motivo) + " Se volverá a intentar sola más tarde.",
                -1, "Buscar actualizaciones", Accion.Buscar, true),

            "sin_llaves" => new VistaActualizacion(Tono.Atencion,
                "No se pueden comprobar actualizaciones",
                "Este programa no trae la llave de confianza: instala el instalador oficial más reciente.",
                -1, "Buscar actualizaciones", Accion.Buscar, false),

            _ => new VistaActualizacion(Tono.Neutro, "Aún sin comprobar", yaTienes + ".",
                -1, "Buscar actualizaciones", Accion.Buscar, true),
        };
    }

    /// <summary>
    ///     Los detalles de la actualización en curso o de la que espera instalarse.
    /// </summary>
    public static string? Novedades(ActualizacionProgramaActualizada? e) =>
        e is { Conectado: true, Estado: "disponible" or "esperando" or "descargando" or "aplicando" } &&
        e.Notas.Length > 0
            ? e.Notas
            : null;

    /// <summary>
    /// Only "ok" counts as good; any unknown value stays neutral rather than alarming.
    /// </summary>
    public static Tono TonoUltima(ActualizacionProgramaActualizada e) => e.Ultima switch
    {
        "ok" => Tono.AlDia,
        "revertida" or "fallo" or "error" => Tono.Atencion,
        _ => Tono.Neutro,
    };

    /// <summary>Si la actualización se está descargando o instalando.</summary>
    public static bool Ocupado(ActualizacionProgramaActualizada? e) =>
        e is { Estado: "descargando" or "aplicando" };

    public static ProgresoDescarga? Progreso(ActualizacionProgramaActualizada? e)
    {
        if (e is not { Conectado: true, Estado: "descargando" } || e.Total <= 0)
        {
            return null;
        }

        // Total is above zero here, so the division is safe; the clamp keeps the fraction within 0
        // to 1 and the remaining bytes never negative, even if the service reports more downloaded
        // than the total.
        var descargados = Math.Clamp(e.Descargados, 0, e.Total);
        var fraccion = (double)descargados / e.Total;
        string? velocidad = null;
        string? restante = null;
        // Speed and time left only appear after a full second with some bytes in, so seconds is at
        // least 1 and the rate is never zero or taken from a first burst.
        if (e.MsDescarga >= 1000 && descargados > 0)
        {
            var segundos = e.MsDescarga / 1000.0;
            var bytesPorSegundo = descargados / segundos;
            velocidad = Velocidad(bytesPorSegundo);
            // At 100 % nothing is left, so no remaining time is shown.
            if (descargados < e.Total)
            {
                restante = Restante((e.Total - descargados) / bytesPorSegundo);
            }
        }

        // Floor, not round, so 999 of 1000 bytes reads "99 %" and "100 %" only appears when
        // everything is downloaded.
        return new ProgresoDescarga(
            fraccion, Math.Floor(fraccion * 100).ToString(Es) + " %",
            Tamano(descargados) + " de " + Tamano(e.Total), velocidad, restante);
    }

    /// <remarks>
    ///     <c>KB</c> y no <c>KiB</c>, aunque se cuente de 1024 en 1024.
    /// </remarks>
    public static string Tamano(long bytes) => bytes < 1_048_576
        ? Math.Ceiling(bytes / 1024.0).ToString("0", Es) + " KB"
        : (bytes / 1_048_576.0).ToString("0.0", Es) + " MB";

    /// <summary>
    /// Math.Max keeps a slow but nonzero rate from showing "0 KB/s": 300 B/s rounds to 0 and is
    /// shown as "1 KB/s".
    /// </summary>
    public static string Velocidad(double bytesPorSegundo) => bytesPorSegundo < 1_048_576
        ? Math.Max(1, Math.Round(bytesPorSegundo / 1024)).ToString("0", Es) + " KB/s"
        : (bytesPorSegundo / 1_048_576.0).ToString("0.0", Es) + " MB/s";

    /// <summary>
    /// NaN and infinity come from a zero rate. Under a minute it rounds up to steps of 5 s: 42 s
    /// gives "unos 45 s". Past that it rounds up to whole minutes: 61 s gives "unos 2 min".
    /// </summary>
    public static string Restante(double segundos) =>
        double.IsNaN(segundos) || double.IsInfinity(segundos) || segundos >= 3600
            ? "más de una hora"
            : segundos < 5
                ? "menos de 5 s"
                : segundos < 60
                    ? $"unos {Math.Ceiling(segundos / 5.0) * 5:0} s"
                    : $"unos {Math.Ceiling(segundos / 60.0):0} min";

    /// <summary>Lo que pesa la versión nueva, o vacío si no se sabe.</summary>
    public static string Peso(ActualizacionProgramaActualizada? e) =>
        e == null || e.Total <= 0
            ? ""
            : "Pesa " + Tamano(e.Total) + ".";

    /// <summary>
    ///     Si una búsqueda pedida en <paramref name="pedidaUtc" /> ya tiene
    ///     respuesta: sin servicio, con un estado definitivo o con una
    ///     comprobación sellada a partir de entonces (con dos segundos de margen).
    /// </summary>
    public static bool BusquedaTerminada(
        ActualizacionProgramaActualizada? e, DateTime pedidaUtc
    ) =>
        e != null && (
            !e.Conectado || e.Estado is "disponible" or "descargando" or "aplicando" or "error" or "requiere_reinstalar" or "sin_llaves"
            || (e.Comprobada > 0 && e.Comprobada >= new DateTimeOffset(
                DateTime.SpecifyKind(pedidaUtc, DateTimeKind.Utc)).ToUnixTimeSeconds() - 2));

    /// <summary>
    ///     El mensaje tras una búsqueda cuando el programa ya está al día.
    /// </summary>
    public static string? MensajeBusqueda(
        ActualizacionProgramaActualizada? e
    ) =>
        e is { Conectado: true, Estado: "al_dia" }
            ? "Ya tienes la última versión de SysaDex."
            : null;

    /// <summary>
    ///     «hoy a las 19:42», «ayer a las 18:02», «el 8/5 a las 9:41» según
    ///     sea la fecha, en hora LOCAL y con el formato de <c>es-ES</c>.
    /// </summary>
    public static string Comprobacion(long unix, DateTime ahoraLocal)
    {
        // The stored time is UTC; it is turned to local time so it can be compared with
        // ahoraLocal, which must also be local.
        var cuando = DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().DateTime;

        string Hora() => cuando.ToString("H:mm", Es);

        // Days are compared by calendar date, not by 24-hour spans, so 23:50 yesterday is "ayer"
        // even when it was ten minutes ago.
        if (cuando.Date == ahoraLocal.Date)
        {
            return "hoy a las " + Hora();
        }

        return cuando.Date == ahoraLocal.Date.AddDays(-1)
            ? "ayer a las " + Hora()
            : "el " + cuando.ToString("d/M", Es) + " a las " + Hora();
    }
}
