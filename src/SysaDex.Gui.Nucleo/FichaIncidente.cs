namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Todo lo que el panel de detalle y la tarjeta del historial necesitan para mostrar un
/// incidente, ya en su forma final.
/// </summary>
public sealed record FichaIncidente(
    string Nombre,
    string Gravedad,
    string Metodo,
    IReadOnlyList<GrupoFicha> Grupos,
    IReadOnlyList<FilaFicha> Identificadores,
    IReadOnlyList<EventoHistorial> Historial,
    string? Nota
);

/// <summary>
/// Ordena un incidente cualquiera: el mismo armado sale de escuchar al vigilante y de abrir una
/// fila de la cuarentena, así que no hay dos formas de contar lo mismo.
/// </summary>
public static class ConstructorFicha
{
    private const int MaximoTexto = 300;

    /// <summary>
    /// Texto que viene de fuera y va a terminar en pantalla. Se le saca lo que no se ve, se
    /// recorta y, si no queda nada, no hay dato → el panel lo omite y lo dice.
    /// </summary>
    public static string? Limpio(string? texto, int maximo = MaximoTexto)
    {
        // Null, empty or whitespace-only input returns null, so the caller leaves the row out and
        // can report the field as missing.
        if (string.IsNullOrWhiteSpace(texto)) return null;
        // The capacity is capped at maximo + 1 so that a very long input does not reserve its
        // whole length.
        var sb = new System.Text.StringBuilder(Math.Min(texto.Length, maximo + 1));
        foreach (var c in texto)
        {
            if (!char.IsControl(c)) sb.Append(c);
            // Stop once one character past the limit is kept, which is enough to know it must be
            // cut. Skipped control characters do not count toward the limit.
            if (sb.Length > maximo) break;
        }
        // Trimming happens after the control characters are removed, so text made only of control
        // characters and spaces also ends up as null.
        var limpio = sb.ToString().Trim();
        if (limpio.Length == 0) return null;
        // Over the limit, keep maximo - 1 characters plus the ellipsis so the result is exactly
        // maximo long. With maximo 60, any longer text becomes 59 characters and "…".
        return limpio.Length <= maximo ? limpio : limpio[..(maximo - 1)] + "…";
    }

    /// <summary>Separador de miles con punto y cultura fija, para que la ficha no cambie de aspecto según el idioma de Windows.</summary>
    private static string Miles(long n) => n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture).Replace(',', '.');

    /// <summary>"N,N KB (N bytes)", o solo los bytes por debajo de 1 KB.</summary>
    public static string TamanoLegible(long bytes)
    {
        // Below 1 KB only bytes are shown, with the singular for exactly 1. Callers here pass only
        // sizes above 0.
        if (bytes < 1024) return bytes == 1 ? "1 byte" : $"{Miles(bytes)} bytes";
        // GB is the largest unit, so anything bigger is still shown in GB. For example, 1536 gives
        // 1.5 KB.
        var (valor, unidad) = bytes < 1_048_576 ? (bytes / 1024.0, "KB")
            : bytes < 1_073_741_824 ? (bytes / 1048576.0, "MB")
            : (bytes / 1073741824.0, "GB");
        // Decimal comma and dot for thousands: 1536 reads "1,5 KB (1.536 bytes)".
        return $"{valor.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',')} {unidad} ({Miles(bytes)} bytes)";
    }

    /// <summary>
    /// Two decimals over a maximum of 8: 7.5 reads "7,50 de 8".
    /// </summary>
    public static string EntropiaTexto(double entropia)
        => entropia.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + " de 8";

    /// <summary>Un dominio defanged: cada punto pasa a "[.]" para que no se pueda abrir como link.</summary>
    public static string DesarmarDominio(string dominio) => dominio.Replace(".", "[.]");

    /// <summary>
    /// Una dirección defanged: "http" pasa a "hxxp" y se desarman los puntos del host; la ruta
    /// queda como está.
    /// </summary>
    public static string DesarmarUrl(string url)
    {
        // The scheme is recognised only by "://". Without it, the whole string is treated as host
        // and path.
        var fin = url.IndexOf("://", StringComparison.Ordinal);
        var prefijo = fin >= 0 ? url[..(fin + 3)] : "";
        var resto = fin >= 0 ? url[(fin + 3)..] : url;

        if (prefijo.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            prefijo = "hxxp" + prefijo[4..].ToLowerInvariant();
        // The host ends at the first '/', '?' or '#'. Dots in the path, query or fragment are left
        // as they are.
        var barra = resto.IndexOfAny(['/', '?', '#']);
        var visible = barra < 0 ? resto : resto[..barra];
        var ruta = barra < 0 ? "" : resto[barra..];
        return prefijo + visible.Replace(".", "[.]") + ruta;
    }

    /// <summary>Une las partes con comas y una "y" antes de la última.</summary>
    public static string UnirConY(IReadOnlyList<string> partes) => partes.Count switch
    {
        0 => "",
        1 => partes[0],
        _ => string.Join(", ", partes.Take(partes.Count - 1)) + " y " + partes[^1],
    };

    /// <summary>
    /// <paramref name="gravedad"/> ya llega resuelta (Alta, Media o Baja) por quien arma el
    /// evento: acá solo se muestra.
    /// </summary>
    public static FichaIncidente Construir(
        string? ruta, string gravedad, string? metodo, string? accion, string? referencia,
        DateTime fechaDeteccion, string nombreEquipo, DatosFicha? datos)
    {
        // With no data, an empty DatosFicha makes every optional row drop out instead of failing.
        datos ??= new DatosFicha();
        var metodoLimpio = Limpio(metodo, 60) ?? "Método desconocido";
        // An explicit action takes priority over the one carried in datos.
        var accionLimpia = Limpio(accion ?? datos.Accion, 60);

        // Lo único que llega de la máquina del equipo: recortado siempre, y fuera los caracteres
        // de control (la cuenta la elige el usuario y la ruta un proceso).
        var rutaLimpia = Limpio(ruta, 500);
        var equipoLimpio = Limpio(nombreEquipo, 60);
        var padreLimpio = Limpio(datos.ProcesoPadre, 120);
        var usuarioLimpio = Limpio(datos.UsuarioWindows, 120);
        var origenIp = Limpio(datos.IpOrigen, 64);
        var origenDominio = Limpio(datos.DominioOrigen, 253);
        var origenUrl = Limpio(datos.UrlDescarga, 500);
        var sha256Limpio = Limpio(datos.Sha256, 64);
        var referenciaLimpia = Limpio(referencia, 40);
        // A single "now" is taken so that every relative date on the card is measured against the
        // same moment.
        var ahora = DateTime.Now;

        var deteccion = new List<FilaFicha>();
        var tipo = TiposAmenaza.Clasificacion(datos.TipoAmenaza, datos.Familia);
        if (tipo is not null) deteccion.Add(new FilaFicha("Tipo de amenaza", tipo, false));
        deteccion.Add(new FilaFicha("Gravedad", FiltroCuarentena.NombreGravedad(gravedad), false));
        deteccion.Add(new FilaFicha("Método de detección", metodoLimpio, false));
        if (accionLimpia is not null)
            deteccion.Add(new FilaFicha("Acción tomada", accionLimpia, false));
        if (referenciaLimpia is not null)
            deteccion.Add(new FilaFicha("Referencia de soporte", referenciaLimpia, true));

        var archivo = new List<FilaFicha>();
        if (equipoLimpio is not null)
            archivo.Add(new FilaFicha("Equipo", equipoLimpio, false));
        if (rutaLimpia is not null)
            archivo.Add(new FilaFicha("Ruta original", rutaLimpia, false));
        // A size of zero or null counts as missing and feeds the "Sin dato" note.
        var hayTamano = datos.TamanoBytes is > 0;
        // Solo lo que se puede usar: fuera de 0..8 no se muestra.
        var hayEntropia = datos.Entropia is >= 0 and <= 8;
        if (hayTamano) archivo.Add(new FilaFicha("Tamaño", TamanoLegible(datos.TamanoBytes!.Value), false));
        if (hayEntropia) archivo.Add(new FilaFicha("Entropía", EntropiaTexto(datos.Entropia!.Value), false));
        // Detection time is always added, so the ARCHIVO group is never empty.
        archivo.Add(new FilaFicha("Detectado", EstadoInicio.FechaCorta(fechaDeteccion, ahora), false));
        var ejecucion = new List<FilaFicha>();
        if (padreLimpio is not null)
            ejecucion.Add(new FilaFicha("Proceso padre", padreLimpio, false));
        if (usuarioLimpio is not null)
            ejecucion.Add(new FilaFicha("Usuario de Windows", usuarioLimpio, false));
        if (datos.Descargado is { } descargado)
            ejecucion.Add(new FilaFicha("Descargado", EstadoInicio.FechaCorta(descargado, ahora), false));
        if (datos.Ejecutado is { } ejecutado)
            ejecucion.Add(new FilaFicha("Ejecutado", EstadoInicio.FechaCorta(ejecutado, ahora), false));

        var red = new List<FilaFicha>();
        if (origenDominio is not null)
            red.Add(new FilaFicha("Dominio", DesarmarDominio(origenDominio), false));
        if (origenIp is not null)
            red.Add(new FilaFicha("IP de origen", origenIp, false));

        var grupos = new List<GrupoFicha>
        {
            new("DETECCIÓN", deteccion),
            new("ARCHIVO", archivo),
        };
        // DETECCIÓN and ARCHIVO are always present. These two groups appear only when they have at
        // least one row.
        if (ejecucion.Count > 0) grupos.Add(new("EJECUCIÓN", ejecucion));
        if (red.Count > 0) grupos.Add(new("ORIGEN DE RED", red));

        var identificadores = new List<FilaFicha>();
        // 64 is the length of a SHA-256 in hex.
        if (sha256Limpio is not null) identificadores.Add(new FilaFicha("SHA-256", sha256Limpio, true));
        if (origenUrl is not null) identificadores.Add(new FilaFicha("URL de descarga", DesarmarUrl(origenUrl), true));

        // El historial, en orden cronológico sea cual fuere el orden en que llegaron los datos.
        var historial = new List<(DateTime Momento, int Prioridad, string Texto)>();
        if (datos.Descargado is { } cuandoDescargado)
            historial.Add((cuandoDescargado, 0, origenDominio is not null ? $"Descargado desde {DesarmarDominio(origenDominio)}" : "Descargado"));
        if (datos.Ejecutado is { } cuandoEjecutado)
            historial.Add((cuandoEjecutado, 1, "Ejecutado"));
        // The priority breaks ties between equal timestamps so the order is download, execution,
        // detection, then action. The action shares the detection time and would otherwise have no
        // fixed place.
        historial.Add((fechaDeteccion, 2, $"Detectado ({metodoLimpio})"));
        // Quarantine is checked first, so an action that mentions both quarantine and alert counts
        // as quarantine.
        if (accionLimpia is not null && accionLimpia.Contains("uarentena", StringComparison.OrdinalIgnoreCase))
            historial.Add((fechaDeteccion, 3, "Enviado a cuarentena"));
        else if (accionLimpia is not null && accionLimpia.Contains("Alerta", StringComparison.OrdinalIgnoreCase))
            historial.Add((fechaDeteccion, 3, "Solo se avisó; el archivo no se movió"));

        var faltantes = new List<string>();
        // When both size and entropy are missing they form one phrase instead of two list items.
        if (!hayTamano && !hayEntropia) faltantes.Add("tamaño y entropía");
        else if (!hayTamano) faltantes.Add("tamaño");
        else if (!hayEntropia) faltantes.Add("entropía");
        if (usuarioLimpio is null) faltantes.Add("usuario de Windows");
        // Origin counts as missing only when domain, URL and IP are all absent.
        if (origenDominio is null && origenUrl is null && origenIp is null)
            faltantes.Add("origen de la descarga");

        // The history is sorted in UTC, with Local and Unspecified times converted as local, so
        // mixed kinds still interleave correctly. The note reads, for example, "Sin dato: tamaño,
        // usuario de Windows y origen de la descarga."
        return new FichaIncidente(
            EstadoInicio.NombreCorto(ruta, 60),
            gravedad,
            metodoLimpio,
            grupos,
            identificadores,
            historial.OrderBy(h => h.Momento.Kind == DateTimeKind.Utc ? h.Momento : h.Momento.ToUniversalTime())
                     .ThenBy(h => h.Prioridad)
                     .Select(h => new EventoHistorial(h.Texto, h.Momento))
                     .ToList(),
            faltantes.Count > 0 ? "Sin dato: " + UnirConY(faltantes) + "." : null);
    }
}
