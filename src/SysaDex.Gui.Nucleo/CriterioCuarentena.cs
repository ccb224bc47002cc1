namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Un recorte cualquiera de la cuarentena. Record inmutable: el filtro es un valor, no un flag
/// que hay que mantener sincronizado entre los pocos métodos que lo leen.
/// </summary>
public sealed record CriterioCuarentena(
    string Texto = "",
    string? Gravedad = null,
    int? Dias = null,
    OrdenCuarentena Orden = OrdenCuarentena.GravedadDescendente)
{
    /// <summary>
    /// Orden never counts and whitespace-only Texto is inactive, so Texto "  ", Gravedad and Dias
    /// set give 2.
    /// </summary>
    public int FiltrosActivos
        => (string.IsNullOrWhiteSpace(Texto) ? 0 : 1)
         + (Gravedad is null ? 0 : 1)
         + (Dias is null ? 0 : 1);
}
