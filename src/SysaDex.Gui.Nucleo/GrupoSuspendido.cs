namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Lo que se guardó cuando el motor suspendió un grupo de procesos relacionados
/// por un aviso de ransomware: qué grupo (el identificador, el proceso responsable
/// y la huella del binario), bajo qué orden, con qué gravedad y cuándo.
/// </summary>
public sealed record GrupoSuspendido(
    long Id, string Responsable, string Hash, string Orden, string Gravedad, long Segundos)
{
    /// <summary>Responsable y huella con forma válida: lo mínimo para mandar el reanudar.</summary>
    public bool PuedeReanudar =>
        Responsable.Length > 0 && TextosRansomware.HuellaValida(Hash);
}
