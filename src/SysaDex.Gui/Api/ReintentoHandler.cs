using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace SysaDex.Gui.Api;

/// <summary>
/// Reintenta, una única vez y con una pausa corta, las peticiones repetibles que
/// fallan mientras el backend local arranca o se reinicia.
///
/// Dos casos que merecen reintento:
///  - La conexión falla antes de llegar al backend (p. ej. el socket se rechaza con
///    `SocketError.ConnectionRefused`).
///  - La pasarela responde 502/503/504.
///
/// Límite: un único reintento, y solo sobre GET/HEAD o sobre peticiones marcadas con
/// `PermitirReintento`. Una compra no se repite por un fallo transitorio.
/// </summary>
public sealed class ReintentoHandler : DelegatingHandler
{
    private static readonly HttpRequestOptionsKey<bool> ClaveReintentable = new("sx.reintentable");

    public ReintentoHandler()
    {
        InnerHandler = new HttpClientHandler();
    }

    /// <summary>
    /// Marca una petición concreta como repetible aunque no sea GET/HEAD. Solo para
    /// lo que es idéntico tanto si el backend lo ve una vez como dos.
    /// </summary>
    public static void PermitirReintento(HttpRequestMessage peticion)
    {
        peticion.Options.Set(ClaveReintentable, true);
    }

    internal static bool SePuedeRepetir(HttpRequestMessage peticion)
    {
        // && binds tighter than ||, so the option counts only when it was explicitly set to true.
        return peticion.Method == HttpMethod.Get ||
               peticion.Method == HttpMethod.Head ||
               peticion.Options.TryGetValue(ClaveReintentable, out bool permitido) && permitido;
    }

    /// <summary>
    /// Pausa tras un corte de conexión antes de repetir.
    /// </summary>
    internal static TimeSpan EsperaTrasCorte { get; set; } = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Pausa tras una respuesta de pasarela caída antes de repetir.
    /// </summary>
    internal static TimeSpan EsperaTrasPasarela { get; set; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Códigos que los proxys y pasarelas dan cuando el backend al que apuntan no
    /// responde.
    /// </summary>
    internal static bool EsPasarelaCaida(HttpStatusCode codigo)
    {
        return codigo is HttpStatusCode.BadGateway
                      or HttpStatusCode.ServiceUnavailable
                      or HttpStatusCode.GatewayTimeout;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        bool repetible = SePuedeRepetir(request);
        HttpResponseMessage respuesta;
        try
        {
            respuesta = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter lets cancellation errors pass through untouched. Only a failure while the
            // token is still live is logged and considered for a retry.
            bool reintentar = repetible && MereceReintento(ex);
            Registro.Escribir("Red: " + Describir(request) + " falló: " + DescribirCausa(ex) +
                              (reintentar ? "; se reintenta una vez." : "."));
            if (!reintentar) throw;
            // If the token is cancelled during the pause, Task.Delay throws instead of retrying.
            await Task.Delay(EsperaTrasCorte, cancellationToken).ConfigureAwait(false);
            return await SegundoIntentoAsync(request, cancellationToken).ConfigureAwait(false);
        }

        // A non-repeatable request gets its gateway error back unchanged. Any status other than
        // 502/503/504 also returns at once.
        if (!repetible || !EsPasarelaCaida(respuesta.StatusCode)) return respuesta;

        Registro.Escribir($"Red: {Describir(request)} respondió {(int)respuesta.StatusCode} (pasarela); se reintenta una vez.");
        // The failed 502/503/504 response is disposed before the second send so its body and
        // connection are released. The caller only ever receives the second response.
        respuesta.Dispose();
        await Task.Delay(EsperaTrasPasarela, cancellationToken).ConfigureAwait(false);
        return await SegundoIntentoAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This method never retries on its own, so one request is sent at most twice in total.
    /// </summary>
    private async Task<HttpResponseMessage> SegundoIntentoAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        try
        {
            HttpResponseMessage otra = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Si el segundo intento vuelve a caerse, queda escrito igual que un primero malo.
            if (EsPasarelaCaida(otra.StatusCode)) Registro.Escribir($"Red: {Describir(request)} respondió {(int)otra.StatusCode} también al reintentar.");
            return otra;
        }
        catch (HttpRequestException ex) when (!cancellationToken.IsCancellationRequested)
        {
            Registro.Escribir($"Red: {Describir(request)} falló también al reintentar: {DescribirCausa(ex)}.");
            throw;
        }
    }

    /// <summary>
    /// Decide si un fallo de red merece reintento: sí cuando el socket se rechaza, no
    /// encuentra el host o no obtiene datos; no con otros errores de socket.
    /// </summary>
    internal static bool MereceReintento(Exception ex)
    {
        // Subir excepciones internas: `HttpClient` envuelve el rechazo
        // (`HttpRequestError.ConnectionError` sobre un `SocketException` con
        // ConnectionRefused), así que comprobar solo el nivel superior no hubiera
        // atrapado nada.
        for (Exception? interna = ex; interna is not null; interna = interna.InnerException)
        {
            // Only the first SocketException in the chain decides. Any other error code there ends
            // the walk with no retry, even if a deeper exception would have qualified.
            if (interna is not SocketException red) continue;
            switch (red.SocketErrorCode)
            {
                case SocketError.ConnectionRefused:
                case SocketError.HostNotFound:
                case SocketError.NoData:
                    return true;
                default:
                    return false;
            }
        }
        // Sin SocketException también se reintenta.
        return true;
    }

    /// <summary>
    /// Only the method and path reach the log; the host and query string are left out.
    /// </summary>
    private static string Describir(HttpRequestMessage peticion) =>
        $"{peticion.Method} {peticion.RequestUri?.AbsolutePath ?? "?"}";

    /// <summary>
    /// Describe la causa de un fallo recorriendo sus excepciones internas (hasta cinco,
    /// sin repetir textos), para dejarla escrita en el registro.
    /// </summary>
    internal static string DescribirCausa(Exception ex)
    {
        var partes = new List<string>();
        // The cap of five limits the walk, not just the output, so deeper exceptions are never
        // read.
        for (Exception? actual = ex; actual is not null && partes.Count < 5; actual = actual.InnerException)
        {
            string parte = actual switch
            {
                SocketException red => $"{red.Message} (socket {red.SocketErrorCode})",
                HttpRequestException http when http.HttpRequestError != HttpRequestError.Unknown =>
                    $"{http.Message} ({http.HttpRequestError})",
                HttpRequestException or IOException => actual.Message,
                _ => actual.GetType().Name + ": " + actual.Message,
            };
            // Wrappers often repeat their inner message, so identical texts are kept once. For
            // example, three levels where two give the same text produce "A | causa: B".
            if (!partes.Contains(parte)) partes.Add(parte);
        }

        var causa = new System.Text.StringBuilder();
        foreach (string parte in partes)
        {
            if (causa.Length > 0) causa.Append(" | causa: ");
            causa.Append(parte);
        }
        return causa.ToString();
    }
}
