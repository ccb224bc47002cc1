namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Tolera que el agente no responda por poco tiempo antes de contar sin conexión.
/// Una consulta IPC fallida es casi siempre el agente ocupado cambiando de estado,
/// no la desconexión: la llamada salta sola y el agente sigue arriba. Mientras dura
/// el fallo se devuelve el último estado válido; al tercero seguido se acepta que
/// no hay conexión (la primera consulta no tiene estado válido y vale al primer fallo).
/// </summary>
public sealed class ToleranciaAgente
{
    public const int FallosParaSinConexion = 3;

    private EstadoAgenteActualizado _ultimoBueno;
    private int _fallosSeguidos;

    public EstadoAgenteActualizado Filtrar(EstadoAgenteActualizado nuevo)
    {
        if (nuevo.Conectado)
        {
            _ultimoBueno = nuevo;
            _fallosSeguidos = 0;
            return nuevo;
        }
        _fallosSeguidos++;
        // With no good state yet, the first failure passes through. Otherwise failures one and two
        // return the last good state, and from the third on the disconnected one is returned.
        if (_ultimoBueno is null || _fallosSeguidos >= FallosParaSinConexion) return nuevo;
        return _ultimoBueno;
    }
}
