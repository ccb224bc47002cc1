using System;
using System.Collections.Generic;
using System.Globalization;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Modulo.MonitorRed;

internal sealed record DatoFicha(string Etiqueta, string Valor, TonoDato Tono = TonoDato.Normal, bool Mono = false, string? Tooltip = null);

internal sealed record GrupoFicha(string Titulo, IReadOnlyList<DatoFicha> Datos);

internal sealed record FichaEquipo(IReadOnlyList<DatoFicha> Resumen, IReadOnlyList<GrupoFicha> Grupos, string Cierre)
{
    /// <summary>El texto para un dato que el agente todavía no reporta.</summary>
    internal const string SinReporte = "sin reporte del agente todavía";

    /// <summary>El de firmas lee distinto cuando todavía no hay versión.</summary>
    internal const string FirmasNoDisponibles = "aún no disponible";

    internal const string NotaFirmas = "Aún no disponible: la versión de firmas (el agente todavía no la reporta).";

    /// <summary>
    /// La ficha completa de un equipo: lo que trae la lista junto con el detalle que
    /// reporta su agente. El detalle llega aparte: mientras falte, sus datos dicen "cargando…".
    /// </summary>
    internal static FichaEquipo Construir(EquipoRed equipo, DetalleEquipoActualizado? detalle, DateTime ahoraUtc)
    {
        // Un dato que reporta el agente: "cargando…" sin detalle, "sin reporte" si no vino.
        DatoFicha DelAgente(string etiqueta, Func<DetalleEquipoActualizado, string?> valor, bool mono = false)
        {
            // Placeholder texts never take the monospace flag; only a reported value does.
            if (detalle is null) return new DatoFicha(etiqueta, "cargando…");
            string? v = valor(detalle);
            return string.IsNullOrEmpty(v)
                ? new DatoFicha(etiqueta, Mayuscula(SinReporte))
                : new DatoFicha(etiqueta, v, Mono: mono);
        }

        // Arm order matters: an active flag wins over any date, and a pause date only shows while
        // it is still in the future. A past one falls through to plain "Desactivada". The last arm
        // catches a detalle whose flag is null.
        DatoFicha proteccion = detalle switch
        {
            null => new DatoFicha("Protección", "cargando…"),
            { ProteccionActiva: true } => new DatoFicha("Protección", "Activa", TonoDato.Bien),
            { ProteccionActiva: false, ProteccionDesactivadaHasta: DateTime hasta } when hasta > ahoraUtc
                => new DatoFicha("Protección", "Desactivada hasta el " + hasta.ToLocalTime().ToString("d MMM, HH:mm", Es), TonoDato.Aviso),
            { ProteccionActiva: false } => new DatoFicha("Protección", "Desactivada", TonoDato.Aviso),
            _ => new DatoFicha("Protección", Mayuscula(SinReporte)),
        };
        var agente = new DatoFicha("Versión del agente", TextoAgente(detalle),
            AgenteDesactualizado(detalle) ? TonoDato.Aviso : TonoDato.Normal);
        var contacto = new DatoFicha("Último contacto", ModuloMonitorRed.HaceCuanto(equipo.UltimaConexion, ahoraUtc));

        var resumen = new[]
        {
            proteccion,
            agente,
            contacto,
            new DatoFicha("Incidentes (30 días)", detalle is null
                ? "cargando…"
                : detalle.Incidentes30d.ToString(CultureInfo.InvariantCulture)),
        };

        // proteccion, agente and contacto are the same instances as in the summary, so both places
        // always show identical text and tone.
        var grupos = new[]
        {
            new GrupoFicha("Equipo", new[]
            {
                new DatoFicha("Nombre", equipo.NombrePc),
                new DatoFicha("Rol", equipo.Rol == "Principal" ? "Principal" : "Estación"),
                new DatoFicha("Sistema", string.IsNullOrEmpty(equipo.SoVersion) ? Mayuscula(SinReporte) : equipo.SoVersion),
                new DatoFicha("Identificador", Abreviar(equipo.Hwid), Mono: true, Tooltip: equipo.Hwid),
                new DatoFicha("Vinculado", detalle is null ? "cargando…"
                    : detalle.VinculadoEn is DateTime vinculado ? vinculado.ToLocalTime().ToString("d MMM yyyy", Es) : "—"),
            }),
            new GrupoFicha("Protección", new[]
            {
                proteccion,
                DelAgente("Último escaneo", d => d.UltimoEscaneo is DateTime e ? ModuloMonitorRed.HaceCuanto(e, ahoraUtc) : null),
                new DatoFicha("Firmas", TextoFirmas(detalle), detalle?.VersionFirmas == 0 ? TonoDato.Aviso : TonoDato.Normal),
                agente,
            }),
            new GrupoFicha("Red", new[]
            {
                DelAgente("IP local", d => d.IpLocal, mono: true),
                DelAgente("IP pública", d => d.IpPublica, mono: true),
                DelAgente("MAC", d => d.Mac, mono: true),
                contacto,
            }),
        };

        // El pie dice de cuándo son los datos del agente y por qué falta lo que falta.
        var cierre = new List<string>();
        if (detalle?.EstadoReportadoEn is DateTime reportado)
        {
            cierre.Add("Último reporte del agente: " + ModuloMonitorRed.HaceCuanto(reportado, ahoraUtc) + ".");
        }
        // This note pairs with the "Aún no disponible" text from TextoFirmas, so it uses the same
        // null test. Zero and a missing detalle add no note.
        if (detalle is not null && detalle.VersionFirmas is null)
        {
            cierre.Add(NotaFirmas);
        }
        // With nothing to report the footer is an empty string.
        return new FichaEquipo(resumen, grupos, string.Join(" ", cierre));
    }

    /// <summary>
    /// La versión de firmas, con la de reglas al lado cuando el agente la reporta.
    /// </summary>
    internal static string TextoFirmas(DetalleEquipoActualizado? d)
    {
        if (d is null) return "cargando…";
        // Null reads as not yet available. Zero is handled below as "none installed" and also gets
        // the warning tone in the card.
        if (d.VersionFirmas is not int firmas) return Mayuscula(FirmasNoDisponibles);

        // 0 no es "ninguna... todavía", o sea que no le copio el "aún no disponible" que lleva
        // lo otro: es "no hay", y además definitiva hasta que alguien ponga firmas.
        string texto = firmas == 0
            ? "Ninguna instalada"
            : "v" + firmas.ToString(CultureInfo.InvariantCulture);
        // The rules version is only appended after a signatures version. Without one it is never
        // shown.
        if (d.VersionReglas is int reglas)
        {
            texto += reglas == 0
                ? " · reglas: ninguna"
                : " · reglas v" + reglas.ToString(CultureInfo.InvariantCulture);
        }
        return texto;
    }

    /// <summary>
    /// La versión del agente, con la vigente al lado cuando quedó atrás.
    /// </summary>
    internal static string TextoAgente(DetalleEquipoActualizado? d)
    {
        if (d is null) return "cargando…";
        string? v = d.VersionAgente;
        // An empty version counts as not reported.
        if (string.IsNullOrEmpty(v)) return Mayuscula(SinReporte);
        if (!AgenteDesactualizado(d)) return "v" + v;
        // Reached only when AgenteDesactualizado held, which needs VersionVigente present and
        // parseable.
        return $"v{v} (hay una más nueva: v{d.VersionVigente})";
    }

    /// <summary>
    /// Solo si las DOS versiones son numéricas se pueden llamar "más nueva" o "más vieja".
    /// Con una que no se parse no está desactualizado.
    /// </summary>
    internal static bool AgenteDesactualizado(DetalleEquipoActualizado? d)
    {
        if (d?.VersionAgente is not { } v) return false;
        if (d.VersionVigente is not { } vigente) return false;
        static (int A, int B, int C)? Partes(string x)
        {
            var p = x.Split('.');
            return p.Length == 3
                && int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out int a)
                && int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out int b)
                && int.TryParse(p[2], NumberStyles.None, CultureInfo.InvariantCulture, out int c)
                ? (a, b, c) : null;
        }
        (int A, int B, int C)? partesAgente = Partes(v), partesVigente = Partes(vigente);
        // Tuples compare field by field, A first, so 1.10.0 counts as newer than 1.9.3, where a
        // string comparison would call it older. An equal or higher agent version is not outdated.
        return partesAgente is not null && partesVigente is not null && partesAgente.Value.CompareTo(partesVigente.Value) < 0;
    }

    /// <summary>
    /// Una identificación larga se acorta a sus 8 primeros y 4 últimos caracteres.
    /// </summary>
    internal static string Abreviar(string id)
        => id.Length <= 16 ? id : id[..8] + "…" + id[^4..];

    /// <summary>La inicial en mayúscula, según la cultura española.</summary>
    private static string Mayuscula(string s)
        => s.Length == 0 ? s
            : char.ToUpper(s[0], Es) + s[1..];

    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-CO");
}
