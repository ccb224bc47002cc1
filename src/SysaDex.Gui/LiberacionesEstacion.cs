using System.Globalization;
using System.Text;

namespace SysaDex.Gui;

/// <summary>
/// Las peticiones de «creo que es seguro» de la Estación que esperan a que su archivo llegue
/// a la cuarentena para pedirle la revisión al administrador. Se guardan en un archivo de
/// texto, una por línea: la fecha UTC en que se pidió, un tabulador y la ruta del archivo.
/// </summary>
internal static class LiberacionesEstacion
{
    /// <summary>
    /// Lo que vive una petición sin encontrar su archivo, y lo que puede llevar un archivo en
    /// la cuarentena detectado antes de pedirla: lo que dura una retención.
    /// </summary>
    internal static readonly TimeSpan Plazo = TimeSpan.FromHours(24);

    /// <summary>Un archivo que el usuario cree seguro, con la fecha UTC en que lo dijo.</summary>
    internal sealed record Pendiente(string Ruta, DateTime PedidaUtc);

    /// <summary>Un archivo de la cuarentena de este equipo, con su fecha de detección en UTC.</summary>
    internal sealed record EnCuarentena(string Id, string Ruta, DateTime FechaUtc);

    /// <summary>Las peticiones guardadas; las líneas que no se entienden se saltan.</summary>
    internal static IEnumerable<Pendiente> Leer(string texto)
    {
        // Splitting on '\n' and trimming '\r' reads both LF and CRLF files. The empty line after
        // the final '\n' has no tab and is skipped.
        foreach (var linea in texto.Split('\n'))
        {
            // Only the first tab separates the fields, so any later tab stays part of the path.
            var partes = linea.TrimEnd('\r').Split('\t', 2);
            // An entry with an empty path is dropped, as is any line without a tab.
            if (partes.Length != 2 || partes[1].Length == 0) continue;
            // A date without an offset is taken as UTC, and the result always comes back with Kind
            // Utc.
            if (!DateTime.TryParse(partes[0], CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var pedida)) continue;
            yield return new Pendiente(partes[1], pedida);
        }
    }

    /// <summary>El texto del archivo: lo que <see cref="Leer"/> vuelve a leer igual.</summary>
    internal static string Serializar(List<Pendiente> pendientes)
    {
        // Each entry is written as "date<TAB>path\n", the exact form Leer accepts.
        var texto = new StringBuilder();
        // The "o" format after ToUniversalTime ends in Z and keeps full precision, so Leer gets
        // back the same instant.
        foreach (var p in pendientes)
            texto.Append(p.PedidaUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)).Append('\t').Append(p.Ruta).Append('\n');
        return texto.ToString();
    }

    /// <summary>Si la petición lleva más del <see cref="Plazo"/> sin encontrar su archivo.</summary>
    internal static bool Caducada(Pendiente pendiente, DateTime ahoraUtc) => ahoraUtc - pendiente.PedidaUtc > Plazo;

    /// <summary>
    /// El id del archivo de la cuarentena que es el de la petición: la misma ruta (sin
    /// distinguir mayúsculas, como Windows) y detectado como mucho un <see cref="Plazo"/> antes
    /// de pedirla; si hay varios, el más reciente. <c>null</c> si aún no ha llegado.
    /// </summary>
    internal static string? Emparejar(List<EnCuarentena> enCuarentena, Pendiente pendiente) => enCuarentena
        .Where(c => string.Equals(c.Ruta, pendiente.Ruta, StringComparison.OrdinalIgnoreCase)
                    && c.FechaUtc >= pendiente.PedidaUtc - Plazo)
        .OrderByDescending(c => c.FechaUtc)
        .FirstOrDefault()?.Id;
}
