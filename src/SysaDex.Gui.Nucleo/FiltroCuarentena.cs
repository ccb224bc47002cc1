using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SysaDex.Gui.Nucleo;

/// <summary>Ordenar y buscar dentro de la cuarentena, y sacar la carpeta de una ruta.</summary>
/// <remarks>
/// <para>
/// De toda la ventana de la cuarentena, esto es lo que <b>no</b> necesita la interfaz, así que se
/// puede probar sin pantalla. La búsqueda no distingue tildes ni mayúsculas, porque la lista trae
/// ñ y acentos.
/// </para>
/// <para>
/// Y <b>una lista vacía se lee distinto de una lista donde nada coincide</b>, así que el texto que
/// resume la sección tiene que poder salir también sin pantalla.
/// </para>
/// </remarks>
public static class FiltroCuarentena
{
    /// <summary>
    /// La gravedad como número, del más grave al más leve.
    /// </summary>
    /// <remarks>
    /// Un texto, aunque «Alto» le gane a «Critico» porque la «A» va antes, no sirve. Y la que
    /// <b>no reconoce</b> lo pone detrás de todas, no delante: una clasificación nueva no se va a
    /// parar por encima de las ya leídas.
    /// </remarks>
    public static int Rango(string gravedad) => gravedad switch
    {
        "Critico" => 4,
        "Alto" => 3,
        "Medio" => 2,
        "Bajo" => 1,
        _ => 0,
    };

    /// <summary>El nombre, que es el que se lee; la clave sin tilde es del filtro y del código.</summary>
    public static string NombreGravedad(string gravedad) => gravedad switch
    {
        "Critico" => "Crítico",
        "Alto" => "Alto",
        "Medio" => "Medio",
        "Bajo" => "Bajo",
        _ => "Sin clasificar",
    };

    /// <summary>
    /// Le quita a un texto las tildes y la diferencia entre mayúsculas y minúsculas, para poder
    /// comparar un nombre de archivo sin que importe si quien busca escribió «configuración» o no.
    /// </summary>
    /// <remarks>
    /// Descompone cada letra en la letra y la marca aparte con
    /// <see cref="NormalizationForm.FormD"/> y se queda solo con las que no son marca: así «é» se
    /// vuelve «e» y «Ñ» se vuelve «n».
    /// </remarks>
    public static string Normalizar(string texto)
    {
        // Null maps to "", which never contains a non-empty search, so a null field simply does
        // not match.
        if (string.IsNullOrEmpty(texto))
        {
            return "";
        }

        var descompuesto = texto.Normalize(NormalizationForm.FormD);
        var sinMarcas = new StringBuilder(descompuesto.Length);
        foreach (var letra in descompuesto)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(letra) != UnicodeCategory.NonSpacingMark)
            {
                sinMarcas.Append(letra);
            }
        }

        // Recompose, then lowercase with the invariant culture so that the result does not depend
        // on the system language.
        return sinMarcas.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    /// <summary>
    /// Filtra y ordena la cuarentena para la ventana.
    /// </summary>
    /// <remarks>
    /// El último criterio de orden es el Id: <b>es el desempate, y sin él dos incidentes con la
    /// misma fecha y gravedad podrían cambiar de sitio</b>.
    /// </remarks>
    public static IReadOnlyList<IncidenteCuarentena> Aplicar(
        IEnumerable<IncidenteCuarentena> items,
        CriterioCuarentena criterio,
        DateTime ahoraUtc)
    {
        // A search that is only whitespace becomes empty and applies no text filter.
        var buscado = Normalizar(criterio.Texto.Trim());

        // Null or zero or fewer days means no date limit.
        DateTime? limite = criterio.Dias is { } dias && dias > 0
            ? ahoraUtc.AddDays(-dias)
            : null;

        IEnumerable<IncidenteCuarentena> visibles = items;

        if (criterio.Gravedad is not null)
        {
            // Severity is compared by exact key, case-sensitive.
            visibles = visibles.Where(i => i.NivelGravedad == criterio.Gravedad);
        }

        if (limite is { } corte)
        {
            // ahoraUtc must be UTC. Local dates are converted, while Unspecified ones are taken as
            // already UTC.
            visibles = visibles.Where(i => AUtc(i.FechaDeteccion) >= corte);
        }

        if (buscado.Length > 0)
        {
            // Matching on the displayed severity name lets "critico" or "crítico" find "Critico"
            // entries.
            visibles = visibles.Where(i =>
                Normalizar(i.RutaArchivoLocal).Contains(buscado, StringComparison.Ordinal) ||
                Normalizar(i.MetodoDeteccion).Contains(buscado, StringComparison.Ordinal) ||
                Normalizar(NombreGravedad(i.NivelGravedad)).Contains(buscado, StringComparison.Ordinal) ||
                Normalizar(i.ReferenciaSoporte).Contains(buscado, StringComparison.Ordinal));
        }

        // Any order other than GravedadDescendente falls back to newest first.
        return criterio.Orden switch
        {
            OrdenCuarentena.GravedadDescendente =>
                visibles
                    .OrderByDescending(i => Rango(i.NivelGravedad))
                    .ThenByDescending(i => i.FechaDeteccion)
                    .ThenBy(i => i.Id, StringComparer.Ordinal)
                    .ToList(),
            _ =>
                visibles
                    .OrderByDescending(i => i.FechaDeteccion)
                    .ThenByDescending(i => Rango(i.NivelGravedad))
                    .ThenBy(i => i.Id, StringComparer.Ordinal)
                    .ToList(),
        };
    }

    // Una fecha local se pasa a UTC para compararla con el límite, que sale de la hora UTC.
    static DateTime AUtc(DateTime fecha) => fecha.Kind == DateTimeKind.Local ? fecha.ToUniversalTime() : fecha;

    /// <summary>
    /// La carpeta.
    /// </summary>
    /// <remarks>
    /// «Path.GetDirectoryName» no: qué barra cuenta como separador depende del sistema desde el
    /// que se mira, no de la ruta, así que su resultado depende del ordenador. Aquí valen las dos.
    /// </remarks>
    public static string Carpeta(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta))
        {
            return "";
        }

        // The last separator of either kind wins and is kept: "C:\a/b\x.exe" gives "C:\a/b\". With
        // no separator the result is "".
        var corte = Math.Max(ruta.LastIndexOf('\\'), ruta.LastIndexOf('/'));
        var parcial = corte >= 0 ? ruta[..(corte + 1)] : "";

        // Fuera los caracteres de control.
        var sinControl = new StringBuilder();
        foreach (var caracter in parcial)
        {
            if (!char.IsControl(caracter))
            {
                sinControl.Append(caracter);
            }
        }

        return sinControl.ToString();
    }

    /// <summary>
    /// Lo que <b>sí</b> ha encontrado en este equipo: el contador grande de la sección.
    /// </summary>
    /// <remarks>
    /// «1» en singular, y las críticas se añaden solo cuando las hay.
    /// </remarks>
    public static string ResumenAmenazas(int total, int criticas)
    {
        // Zero or a negative total reads as empty.
        if (total <= 0)
        {
            return "Nada en cuarentena";
        }

        var texto = total == 1 ? "1 amenaza neutralizada" : total.ToString(CultureInfo.InvariantCulture) + " amenazas neutralizadas";
        if (criticas <= 0)
        {
            return texto;
        }

        // For example, (3, 1) gives "3 amenazas neutralizadas · 1 crítica".
        return texto + " · " + (criticas == 1 ? "1 crítica" : criticas.ToString(CultureInfo.InvariantCulture) + " críticas");
    }

    /// <summary>
    /// El subtítulo sin selección, con el número de archivos en cuarentena.
    /// </summary>
    public static string Resumen(int total) => total switch
    {
        0 => "Nada en cuarentena",
        1 => "1 archivo en cuarentena",
        _ => $"{total} archivos en cuarentena"
    };

    /// <summary>Dentro de cuántos está la búsqueda cuando no es todos.</summary>
    public static string Coincidencias(int coincidencias, int total) => coincidencias == total
        ? ""
        : coincidencias == 0
            ? "Ninguno coincide con la búsqueda o los filtros."
            : $"{coincidencias} de {total} coinciden con la búsqueda o los filtros.";
}
