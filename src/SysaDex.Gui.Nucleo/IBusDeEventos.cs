namespace SysaDex.Gui.Nucleo;

/// <summary>
/// El contrato del bus de eventos: módulos y capas se comunican solo por aquí — emiten eventos y
/// se suscriben por tipo, sin referencias entre ellos.
/// </summary>
public interface IBusDeEventos
{
    /// <summary>Cada error atrapado al invocar un suscriptor (aislamiento por invocación: el resto sigue recibiendo).</summary>
    public event Action<Type, Exception>? ErrorEnSuscriptor;

    /// <summary>Registra un manejador para el tipo de evento <c>T</c>. Disponer de la suscripción le da de baja.</summary>
    IDisposable Suscribir<T>(Action<T> manejador);

    /// <summary>Publica un evento de tipo <c>T</c> a los suscriptores de ese tipo. Entrega a cada suscriptor por
    /// separado: uno que revienta no impide al resto recibir el evento.</summary>
    void Publicar<T>(T evento);
}
