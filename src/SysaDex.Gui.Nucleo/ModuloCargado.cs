namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Resultado de cargar una carpeta de <c>modulos/</c>: su manifiesto, la instancia
/// creada y, si algo falló, el motivo.
/// </summary>
public sealed record ModuloCargado(
    string Carpeta, ManifiestoModulo? Manifiesto, IModulo? Instancia, string? Error)
{
    /// <summary>Hay instancia del módulo.</summary>
    public bool Cargado => Instancia is not null;
}
