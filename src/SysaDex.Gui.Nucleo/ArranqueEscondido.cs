using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Lo de arrancar con Windows: reconocer la orden de entrar escondido y la línea que se escribe en
/// el registro para el arranque.
/// </summary>
public static class ArranqueEscondido
{
    /// <summary>
    /// La señal de venir de la tarea programada.
    /// </summary>
    public const string ArgumentoDesdeTarea = "--desde-tarea";

    /// <summary>
    /// Lo que se escribe para pedir que pase lo de <see cref="InicioPorTarea.SalirEnSilencio"/>.
    /// </summary>
    public const string ArgumentoSoloSiEstacion = "--solo-si-estacion";

    /// <summary>
    /// Con qué se llega tras actualizar.
    /// </summary>
    /// <remarks>
    /// La nueva entra por aquí y se anuncia a sí misma.
    /// </remarks>
    public const string ArgumentoTrasActualizar = "--actualizado";

    /// <summary>El título del anuncio de tras actualizar.</summary>
    public const string TituloTrasActualizar = "SysaDex se actualizó";

    /// <summary>Si una línea de instrucciones pide entrar escondido.</summary>
    /// <remarks>
    /// Tiene que ser exactamente ese argumento y no cada trozo que lo lleva, así que se mira la
    /// instrucción ya partida y no la línea entera.
    /// </remarks>
    public static bool PedidoPor(IEnumerable<string>? argumentos) => argumentos is not null
        && argumentos.Any(a => string.Equals(a?.Trim(), InicioConWindows.Argumento, StringComparison.OrdinalIgnoreCase));

    /// <summary>Si una línea de instrucciones trae la señal de venir de la tarea.</summary>
    /// <remarks>
    /// Mismo cuidado que <see cref="PedidoPor"/>: buscar el trozo metido dentro de la línea da
    /// positivos por coincidencia.
    /// </remarks>
    public static bool DesdeTarea(IEnumerable<string>? argumentos) => Tiene(argumentos, ArgumentoDesdeTarea);

    /// <summary>Si una línea de instrucciones pide salir en silencio salvo que sea la estación.</summary>
    public static bool SoloSiEstacion(IEnumerable<string>? argumentos) => Tiene(argumentos, ArgumentoSoloSiEstacion);

    /// <summary>
    /// Each argument is trimmed and must match exactly, ignoring case. A null list or null entries
    /// never match.
    /// </summary>
    private static bool Tiene(IEnumerable<string>? argumentos, string argumento) => argumentos is not null
        && argumentos.Any(a => string.Equals(a?.Trim(), argumento, StringComparison.OrdinalIgnoreCase));
    /// <summary>La línea de arranque y las de instrucciones, para el registro.</summary>
    /// <remarks>
    /// Solo se apuntan los argumentos conocidos, no la línea entera, que trae la ruta de la casa
    /// del usuario.
    /// </remarks>
    public static string LineaDeArranque(Version? version, IEnumerable<string>? argumentos)
    {
        // Unlike Tiene, this filter is exact and case-sensitive, so "--Actualizado" is left out of
        // the line. Null entries become "" and are dropped.
        var dichas = (argumentos ?? Array.Empty<string>()).Select(a => a?.Trim() ?? "")
            .Where(a => a == InicioConWindows.Argumento || a == ArgumentoTrasActualizar || a == ArgumentoDesdeTarea || a == ArgumentoSoloSiEstacion)
            .ToList();

        // Build is -1 for a two-part version, so Math.Max shows 1.2 as "1.2.0".
        var desde = version is null
            ? "?"
            : $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";

        // For example, version 1.4.2 with --desde-tarea gives "arranque: versión 1.4.2,
        // --desde-tarea".
        return "arranque: versión " + desde + (dichas.Count > 0 ? ", " + string.Join(" ", dichas) : ", abierta a mano");
    }

    public static bool TrasActualizar(IEnumerable<string>? argumentos) => argumentos is not null
        && argumentos.Any(a => string.Equals(a?.Trim(), ArgumentoTrasActualizar, StringComparison.OrdinalIgnoreCase));

    /// <summary>La frase del anuncio, con la versión que se ha quedado.</summary>
    public static string TextoTrasActualizar(Version? version)
        => version is null
            ? "Tu protección sigue activa."
            : $"Ya tienes la versión {version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}. Tu protección sigue activa.";

    /// <summary>
    /// Repite un intento tras cada una de las esperas dadas, y deja de repetirlo en cuanto el
    /// resultado deja de ser transitorio.
    /// </summary>
    /// <remarks>
    /// La espera llega de fuera para que se pueda probar sin reloj de verdad.
    /// </remarks>
    public static async Task<T> Reintentar<T>(Func<Task<T>> intento, Func<T, bool> esTransitorio, IReadOnlyList<TimeSpan> esperas, Func<TimeSpan, Task> esperar)
    {
        // The first attempt runs before any wait, so with an empty list of waits it is the only
        // attempt.
        var resultado = await intento().ConfigureAwait(true);

        foreach (var espera in esperas)
        {
            if (!esTransitorio(resultado))
            {
                return resultado;
            }

            // ConfigureAwait(true) resumes on the caller's context, for example the UI thread.
            await esperar(espera).ConfigureAwait(true);

            resultado = await intento().ConfigureAwait(true);
        }

        // After the last wait the result is returned even if it is still transient. With
        // EsperasSinRed that means six attempts over 125 s of waiting.
        return resultado;
    }

    /// <summary>
    /// Las esperas antes de cada nuevo intento.
    /// </summary>
    /// <remarks>
    /// En total, algo más de dos minutos de reintentos.
    /// </remarks>
    public static readonly IReadOnlyList<TimeSpan> EsperasSinRed =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
    ];
}
