using System;
using System.Collections.Generic;
using System.Linq;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Agrupa las detecciones retenidas por su carpeta, para verlas como peldaños: cada grupo
/// abre su lista de archivos y esa lista se puede señalar.
/// </summary>
public static class AgrupadoDeRetenidas
{
    public sealed record Grupo(
        string Carpeta,
        IReadOnlyList<DeteccionRetenida> Items
    );

    // Carpetas conocidas: la carpeta mostrada llega hasta una de ellas y una más de destino.
    private static readonly string[] CarpetasConocidas = ["desktop", "downloads", "documents", "temp", "startup"];

    /// <summary>
    /// La carpeta que se muestra del archivo: una entrada por grupo, no una por archivo. Parte
    /// del principio de la ruta, como mucho tres niveles; un archivo en la raiz se presenta
    /// por su unidad (C:\).
    /// </summary>
    public static string Carpeta(string ruta)
    {
        // A null path is read as empty. Empty entries are dropped, so leading or doubled
        // separators add no level.
        var partes = (ruta ?? "").Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        // A bare file name or an empty path has no folder, so all of them share the "" group.
        if (partes.Length <= 1) return "";
        var carpetas = partes[..^1];
        var cuantas = Math.Min(carpetas.Length, 3);
        for (var i = 0; i < carpetas.Length; i++)
        {
            if (Array.IndexOf(CarpetasConocidas, carpetas[i].ToLowerInvariant()) >= 0)
            {
                // La carpeta conocida y una más de destino, pero jamás más niveles de los que hay.
                cuantas = Math.Min(carpetas.Length, i + 2);
                break;
            }
        }
        // Always joined with a backslash, so paths written with '/' land in the same group as
        // those with '\'.
        var corta = string.Join('\\', carpetas[..cuantas]);
        // Una unidad se lee "C:\", pero string.Join quita la barra final: "C:" sería la
        // unidad RELATIVA, otra cosa.
        return cuantas == 1 && carpetas[0].EndsWith(':') ? corta + '\\' : corta;
    }

    /// <summary>Tope por tirada al omitir detecciones.</summary>
    public const int MaxOmitirPorVez = 200;

    /// <summary>Grupos por carpeta (orden alfabético, sin distinguir mayúsculas).</summary>
    public static IReadOnlyList<Grupo> Agrupar(IEnumerable<DeteccionRetenida> items) =>
        items.GroupBy(i => Carpeta(i.Ruta), StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new Grupo(g.Key, g.OrderBy(i => i.Ruta, StringComparer.OrdinalIgnoreCase).ToList()))
            .ToList();
}
