using System.Text.Json;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Lo que dice el <c>manifiesto.json</c> de un módulo.
/// </summary>
/// <param name="Id">Identificador único del módulo (<c>cuarentena</c>, <c>monitor_red</c>…).</param>
/// <param name="NombreVisible">El nombre que muestra el menú.</param>
/// <param name="Ensamblado">Ruta del ensamblado, relativa a la carpeta del módulo.</param>
/// <param name="Tipo">Nombre completo del tipo que implementa <see cref="IModulo"/>.</param>
/// <param name="RequiereModuloActivo">Id del módulo activo sin el que este no se muestra; <c>null</c> si no depende de ninguno.</param>
public sealed record ManifiestoModulo(
    string Id, string NombreVisible, string Ensamblado, string Tipo, string? RequiereModuloActivo = null);

/// <summary>El manifiesto de un módulo no se puede usar; el mensaje dice por qué.</summary>
public sealed class ManifiestoInvalidoException(string mensaje) : Exception(mensaje);

/// <summary>
/// Lee un <c>manifiesto.json</c>: un objeto JSON con <c>id</c>, <c>nombreVisible</c>,
/// <c>ensamblado</c>, <c>tipo</c> y, si hace falta, <c>requiereModuloActivo</c>.
/// Cualquier contenido roto acaba en <see cref="ManifiestoInvalidoException"/>: el cargador
/// marca ese módulo como "Error" y sigue con el de al lado.
/// </summary>
public static class LectorManifiesto
{
    public static ManifiestoModulo Leer(byte[] json)
    {
        try
        {
            // Malformed or empty input throws JsonException, which is turned into
            // ManifiestoInvalidoException below.
            using var doc = JsonDocument.Parse(json);
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
                throw new ManifiestoInvalidoException("no es un objeto JSON");

            // Property names must match exactly including case. Properties that are not listed are
            // ignored.
            return new ManifiestoModulo(
                Texto(raiz, "id", obligatorio: true)!,
                Texto(raiz, "nombreVisible", obligatorio: true)!,
                Texto(raiz, "ensamblado", obligatorio: true)!,
                Texto(raiz, "tipo", obligatorio: true)!,
                Texto(raiz, "requiereModuloActivo", obligatorio: false));
        }
        catch (JsonException ex)
        {
            // Only JsonException is converted here. ManifiestoInvalidoException thrown inside
            // passes through unchanged.
            throw new ManifiestoInvalidoException($"JSON mal formado ({ex.Message})");
        }
    }

    private static string? Texto(JsonElement raiz, string campo, bool obligatorio)
    {
        // A missing property and an explicit null are treated the same.
        if (!raiz.TryGetProperty(campo, out var valor) || valor.ValueKind == JsonValueKind.Null)
            return obligatorio ? throw new ManifiestoInvalidoException($"falta '{campo}'") : null;
        // Present but not a non-empty string is an error even for the optional field: numbers,
        // booleans and blank text are all rejected.
        if (valor.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(valor.GetString()))
            throw new ManifiestoInvalidoException($"'{campo}' tiene que ser un texto no vacío");
        // The returned value is trimmed, so surrounding spaces never reach the id, path or type
        // name.
        return valor.GetString()!.Trim();
    }
}
