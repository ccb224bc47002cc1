using System.Globalization;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// The notification bell: the small inbox the user finds in the titlebar with the things
/// SysaDex wants to tell them. It is deliberately PASSIVE — no modal windows, no sounds,
/// no polling of its own: <see cref="Calcular"/> is a pure projection of state the GUI already
/// reads (subscription, update, registered stations), refreshed on the screens' own timers.
///
/// Read state lives in a plain text file in the user's data folder (one id per line): in a
/// single-admin tray app that is the honest equivalent of the web's per-account backend column,
/// and it keeps the agent untouched.
/// </summary>
public static class AvisosCampana
{
    /// <summary>The read-ids file, one id per line under the user data folder.</summary>
    public const string ArchivoLeidos = "avisos-leidos.txt";
    /// <summary>Cap on remembered ids; the live inbox is a handful of messages, history only dedupes.</summary>
    public const int MaxLeidosGuardados = 200;
    /// <summary>Beginning of the "your prueba ends" band (matches the subscription page's trial banner).</summary>
    public const int DiasAvisoPrueba = 3;
    /// <summary>Beginning of the "runs out soon" band for cancelled-but-paid plans (same 7-day card).</summary>
    public const int DiasAvisoVencimiento = 7;
    /// <summary>Hard cap of general messages one inbox presents (defense in depth: the agent already clips).</summary>
    public const int MaxGeneralesServidor = 10;
    /// <summary>Hard cap of account events one inbox presents.</summary>
    public const int MaxCuentaServidor = 10;
    /// <summary>Name of the file for the locally hidden promotional notices.</summary>
    public const string ArchivoPromocionesOcultas = "promociones-ocultas";

    /// <summary>
    /// The bell: notices the server broadcast (sanitized here again — two layers, same rule), never-seen
    /// account events, then updates, subscription, pairing requests and updating stations. Pure and
    /// deterministic, so the colour logic is testable without any UI.
    /// </summary>
    public static IReadOnlyList<AvisoCampana> Calcular(ActualizacionProgramaActualizada? actualizacion,
        SuscripcionActualizada? suscripcion,
        IReadOnlyList<string>? solicitudesPendientes,
        IReadOnlyList<EquipoRed>? equipos,
        DateTime ahoraUtc,
        AvisosServidorActualizados? servidor = null,
        bool mostrarPromociones = true)
    {
        // Insertion order is the order the inbox shows: server notices, account events, updates,
        // subscription, pairing requests, then outdated stations.
        var avisos = new List<AvisoCampana>();

        // The server broadcast is the very first wave: operator-authored notices and account events
        // the web already showed by email, now also persistent here. Titles/texts are clipped once
        // more at consumption (the agent clips too — defenses do not trust a single layer). Ids are
        // re-checked locally because the read-set file is user-writable (defense in depth).
        if (servidor != null && servidor.Error == null)
        {
            // The cap applies before filtering, so notices skipped below still use up one of the
            // ten slots.
            foreach (var g in servidor.Generales.Take(MaxGeneralesServidor))
            {
                // An unknown type (a newer agent already gates this client) is skipped, and
                // "promo" notices can be hidden locally — server-managed, never marked read.
                if (g.Tipo is not ("sistema" or "promocion")) continue;
                // The server id is validated before it is prefixed. Hidden promotions are skipped
                // here rather than marked read, so turning them back on shows them again.
                if (!IdValido(g.Id) || (g.Tipo == "promocion" && !mostrarPromociones)) continue;
                var titulo = TextoSeguro(g.Titulo, 80);
                var texto = TextoSeguro(g.Texto, 400);
                // This runs after sanitizing, so a title made only of control characters or spaces
                // collapses to empty and is dropped.
                if (titulo.Length < 3) continue;
                // Only the known action ids map; anything else gets no action.
                avisos.Add(new AvisoCampana("general-" + g.Id, titulo, texto, AccionDeServidor(g.Accion), g.Tipo == "sistema"));
            }
            // As with general notices, the cap counts events that are later skipped for a bad id
            // or an unknown type.
            foreach (var c in servidor.Cuenta.Take(MaxCuentaServidor))
            {
                if (!IdValido(c.Id)) continue;
                if (AvisoDeCuentaTexto(c) is { } aviso) avisos.Add(aviso);
            }
        }

        // Without a live connection nothing is reported about updates, even if an older state says
        // one is pending.
        if (actualizacion is { Conectado: true } u)
        {
            var version = u.VersionDisponible;
            switch (u.Estado)
            {
                case "disponible" when !u.Automatica:
                    avisos.Add(new AvisoCampana("version-" + version, $"SysaDex {version} disponible",
                        "La actualización automática está apagada: instálala cuando quieras desde Configuración › Actualizaciones.", AccionAviso.AbrirActualizaciones, true));
                    break;
                case "esperando":
                    avisos.Add(new AvisoCampana("esperando-" + version, $"SysaDex {version} se instalará pronto",
                        string.IsNullOrEmpty(u.Motivo) ? "Se instalará sola en cuanto sea buen momento."
                            : char.ToUpperInvariant(u.Motivo[0]) + u.Motivo[1..] + ".", AccionAviso.AbrirActualizaciones, false));
                    break;
                case "requiere_reinstalar":
                    avisos.Add(new AvisoCampana("reinstalar-" + version, $"SysaDex {version} necesita el instalador nuevo",
                        "Esta versión no se puede instalar sola: descarga el instalador más reciente desde la web de SysaDex.", AccionAviso.AbrirActualizaciones, true));
                    break;
            }
            // This is independent of Estado, so a rollback notice can sit alongside a newer
            // "available" or "waiting" notice.
            if (u.Ultima == "revertida")
            {
                avisos.Add(new AvisoCampana("revertida-" + u.UltimaVersion, "Una actualización falló",
                    $"La versión {u.UltimaVersion} no arrancó bien y SysaDex volvió sola a la anterior. Tu protección sigue funcionando.", AccionAviso.AbrirActualizaciones, true));
            }
        }

        if (suscripcion is { Error: null } s)
        {
            switch (s.Situacion)
            {
                // The id carries the day count, so prueba-3, prueba-2 and prueba-1 are separate
                // notices. Reading one does not silence the next day's.
                case "prueba_activa" when s.DiasRestantes is { } dias && dias <= DiasAvisoPrueba:
                    avisos.Add(new AvisoCampana($"prueba-{dias}", dias <= 1 ? "Tu prueba termina mañana" : $"A tu prueba le quedan {dias} días",
                        "Después SysaDex pasa a Modo Básico (solo escaneo manual). Elige un plan para seguir con la protección completa.", AccionAviso.VerPlan, true));
                    break;
                // The id is keyed on the expiry date, so a renewed plan with a new date re-opens
                // the notice. A date already past also passes the check.
                case "cancelada_vigente" when s.ExpiraEn is { } expira && (expira - ahoraUtc).TotalDays <= DiasAvisoVencimiento:
                    avisos.Add(new AvisoCampana($"vence-{expira:yyyyMMdd}", "Tu plan está por terminar",
                        $"La protección completa sigue hasta el {expira.ToLocalTime():d MMM}. Después SysaDex pasa a Modo Básico.", AccionAviso.VerPlan, true));
                    break;
                // Both states share the "plan-" + state id pattern, so each is dismissed on its
                // own.
                case "prueba_vencida" or "cancelada":
                    avisos.Add(new AvisoCampana("plan-" + s.Situacion, "Estás en Modo Básico",
                        "Sin plan activo SysaDex solo hace escaneos manuales. Elige un plan para recuperar la protección en tiempo real.", AccionAviso.VerPlan, true));
                    break;
                case "pago_suspendido":
                    avisos.Add(new AvisoCampana("plan-pago_suspendido", "No se pudo cobrar tu plan",
                        "Mientras tanto SysaDex sigue en Modo Básico. Se reactiva solo cuando el pago se recupere.", AccionAviso.VerPlan, true));
                    break;
            }
        }

        if (solicitudesPendientes is { Count: > 0 } pedidos)
        {
            avisos.Add(new AvisoCampana("solicitudes-" + Huella(pedidos),
                pedidos.Count == 1 ? "Un equipo pide vincularse" : $"{pedidos.Count} equipos piden vincularse",
                "Revisa la solicitud en Monitor de Red y apruébala solo si reconoces el equipo.", AccionAviso.VerSolicitudes, true));
        }

        // Version is part of each entry, so a station that upgrades but is still behind changes
        // the fingerprint and re-opens the notice.
        var viejos = equipos?.Where(e => e.Desactualizado && !e.EnEspera && e.Estado != "Bloqueado").Select(e => e.Hwid + "@" + e.VersionAgente).ToList();
        if (viejos is { Count: > 0 })
        {
            avisos.Add(new AvisoCampana("desactualizados-" + Huella(viejos),
                viejos.Count == 1 ? "Un equipo tiene una versión vieja" : $"{viejos.Count} equipos tienen una versión vieja",
                "Se actualizarán solos (las Estaciones, después del equipo Principal). Puedes ver cuáles en Monitor de Red.", AccionAviso.VerEquipos, false));
        }

        return avisos;
    }

    /// <summary>The registry accepts only the calls-to-action a known client can route; anything else gets no action.</summary>
    public static AccionAviso AccionDeServidor(string? accion) => accion switch
    {
        "abrir_actualizaciones" => AccionAviso.AbrirActualizaciones,
        "ver_plan" => AccionAviso.VerPlan,
        "ver_equipos" => AccionAviso.VerEquipos,
        _ => AccionAviso.Ninguna,
    };

    /// <summary>Display sanitization, defense in depth after the agent's own pass: control runes are
    /// dropped, whitespace runs collapsed, clipped to <paramref name="max"/> runes.</summary>
    public static string TextoSeguro(string? s, int max)
    {
        // Control characters become spaces first, so tabs and newlines fold into the whitespace
        // collapse on the next line.
        var texto = new string((s ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        texto = string.Join(' ', texto.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // One character is kept back for the ellipsis, so the result never exceeds max. For
        // example, max 80 on a 100-character text gives 79 characters plus "…".
        return texto.Length > max ? texto[..(max - 1)] + "…" : texto;
    }

    /// <summary>Ids are server data but the read-state file is user-writable: same grammar the server guarantees (^[A-Za-z0-9\-]{1,64}$).</summary>
    private static bool IdValido(string id) => id.Length is > 0 and <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    /// <summary>Each closed account event becomes a persistent notice (icon and id prefix included); unknown types are skipped — a newer server never breaks an older inbox.</summary>
    private static AvisoCampana? AvisoDeCuentaTexto(AvisoDeCuenta c)
    {
        // Dots are removed in case the es-ES abbreviated month carries one.
        var cuando = c.Fecha.ToLocalTime().ToString("d MMM, HH:mm", CultureInfo.GetCultureInfo("es-ES")).Replace(".", "", StringComparison.Ordinal);
        var datos = c.Tipo switch
        {
            "login_nuevo" => ("Nuevo inicio de sesión en tu cuenta", $"El {cuando}. Si no fuiste tú, cambia tu contraseña de inmediato.", AccionAviso.VerSeguridad, true),
            "mfa_desactivado" => ("Se desactivó el autenticador de tu cuenta", $"El {cuando}. Si no fuiste tú, cambia tu contraseña de inmediato.", AccionAviso.VerSeguridad, true),
            "password_cambiada" => ("Se cambió la contraseña de tu cuenta", $"El {cuando}. Si no fuiste tú, escribe de inmediato a soporte@ayuda.example.", AccionAviso.VerSeguridad, true),
            "mfa_reset_completado" => ("Se restableció el autenticador de tu cuenta", $"El {cuando}. Si no fuiste tú, cambia tu contraseña de inmediato.", AccionAviso.VerSeguridad, true),
            "equipo_vinculado" => ("Se vinculó un equipo nuevo", $"El {cuando}. Puedes verlo en Monitor de Red.", AccionAviso.VerEquipos, false),
            "equipo_revocado" => ("Se revocó el acceso de un equipo", $"El {cuando}. Puedes verlo en Monitor de Red.", AccionAviso.VerEquipos, false),
            "equipo_desvinculado" => ("Se desvinculó un equipo", $"El {cuando}.", AccionAviso.VerEquipos, false),
            _ => default((string, string, AccionAviso, bool)?),
        };
        // Unknown types land on the null tuple, which fails this pattern, so no notice is built.
        if (datos is not var (titulo, texto, accion, urgente)) return null;
        return new AvisoCampana("cuenta-" + c.Id, titulo, texto, accion, urgente);
    }

    /// <summary>Unread count for the badge: everything persistent that the read-state file does not remember.</summary>
    public static int NoLeidos(IReadOnlyList<AvisoCampana> avisos, IReadOnlySet<string> leidos) =>
        avisos.Count(a => !leidos.Contains(a.Id));

    /// <summary>
    /// Parses the read-state file: one id per line, the first <see cref="MaxLeidosGuardados"/> kept, anything
    /// that does not look like an id (our ids are short ASCII) is dropped — the file is user-writable.
    /// </summary>
    public static HashSet<string> LeerLeidos(string contenido)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Lines are capped before validation, so blank or rejected lines still count toward the
        // 200.
        foreach (var linea in (contenido ?? "").Split('\n').Take(MaxLeidosGuardados))
        {
            // Trim also strips the '\r' of CRLF files, so lines saved with Windows line endings
            // still match.
            var limpio = linea.Trim();
            // This is looser than IdValido on purpose: local ids add a prefix to a server id of up
            // to 64 characters, for example "general-" plus 64 gives 72.
            if (limpio.Length is > 0 and <= 120 && !limpio.Any(char.IsControl)) ids.Add(limpio);
        }
        return ids;
    }

    /// <summary>Serializes the read ids for disk: only ids still present in <paramref name="vigentes"/>, order preserved from <paramref name="leidos"/>, capped.</summary>
    public static string GuardarLeidos(IEnumerable<string> leidos, IReadOnlyList<AvisoCampana> vigentes)
    {
        var visibles = vigentes.Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
        // Read ids of notices no longer shown are dropped. If that condition comes back, it shows
        // as unread again. Distinct keeps the first occurrence.
        return string.Join("\n", leidos.Where(visibles.Contains).Distinct(StringComparer.Ordinal).Take(MaxLeidosGuardados));
    }

    /// <summary>Short deterministic hash so per-condition notices are dismissible as a set (a changed set re-opens the notice).</summary>
    private static string Huella(IEnumerable<string> partes)
    {
        const uint fnvOffset = 2166136261u;
        const uint fnvPrime = 16777619u;
        var hash = fnvOffset;
        // Sorting makes the fingerprint independent of input order. "|" keeps ["ab","c"] apart
        // from ["a","bc"].
        foreach (var caracter in string.Join("|", partes.Order(StringComparer.Ordinal)))
        {
            // This is FNV-1a style: XOR first, then multiply. It runs on UTF-16 chars, and uint
            // arithmetic wraps silently.
            hash ^= caracter;
            hash *= fnvPrime;
        }
        // "x8" always yields exactly 8 hex digits, zero-padded.
        return hash.ToString("x8", CultureInfo.InvariantCulture);
    }
}
