/*
 * Points the program's API clients at a local HTTP listener that answers every request with one
 * fixed status and a body that is not JSON. It then checks that each call comes back as its own
 * failure value instead of throwing. The nested listener class owns the socket and a background
 * loop. Each test builds one, hands its Url to the clients, and disposes it last, because using
 * declarations dispose in reverse order.
 */
using System.Net;
using System.Text;
using SysaDex.Gui.Api;

namespace SysaDex.Pruebas;

/// <summary>
/// Una pasarela o un proxy delante del backend que contesta cada petición con su propia página
/// (HTML, o nada), no con el JSON del servidor: los clientes del programa quedan en un fallo con
/// su mensaje, sin que la excepción llegue a la pantalla.
/// </summary>
public sealed class RespuestasSinJsonTests
{
    private static readonly TokenAlmacenado Token = new("sesion");

    [Fact]
    public async Task UnaPaginaDeErrorQueNoEsJsonQuedaEnUnFallo()
    {
        // A 502 carrying an HTML page, as a gateway in front of the backend would return it,
        // shared by every client below.
        using var pasarela = new Pasarela(502, "<html><body><h1>502 Bad Gateway</h1></body></html>");
        using var ayuda = new AyudaClient(pasarela.Url, Token);
        using var reauth = new ReauthClient(pasarela.Url, Token);
        using var configuracion = new ConfiguracionClient(pasarela.Url, Token);
        using var mfa = new MfaClient(pasarela.Url, Token);

        // Each call must return its failure shape, a false flag or the Error step; an exception
        // escaping any of them fails the test.
        Assert.False((await ayuda.CrearTicketAsync("Duda", "¿Cómo excluyo una carpeta?")).Exito);
        Assert.Equal(SiguientePasoReauth.Error, (await reauth.PreguntarPrimerPasoAsync("desactivar_mfa")).Paso);
        Assert.False((await reauth.PedirCodigoPorCorreoAsync("desactivar_mfa")).Enviado);
        Assert.False((await configuracion.GuardarPoliticasAsync("Automatico", "Medio")).Ok);
        Assert.False((await configuracion.AnadirExclusionAsync("ruta", @"C:\Herramientas", "", "permiso")).Exito);
        Assert.False((await configuracion.EliminarExclusionAsync("1", "permiso")).Ok);
        Assert.False((await configuracion.CambiarPasswordAsync("clave12345", "nueva12345", "permiso")).Ok);
        Assert.False((await configuracion.DesactivarProteccionAsync("HW-1", 30, "permiso")).Ok);
        Assert.False((await mfa.ActivarAsync()).ok);
        Assert.False((await mfa.ConfirmarAsync("123456")).ok);
        Assert.False((await mfa.DesactivarAsync("permiso")).ok);
        Assert.False((await mfa.GenerarCodigosRespaldoAsync("permiso")).ok);
    }

    [Fact]
    public async Task UnaRespuestaBuenaSinJson()
    {
        // A 200 status is not enough: the MFA calls still report failure when the body is HTML
        // rather than JSON.
        using (var pagina = new Pasarela(200, "<html><body>OK</body></html>"))
        using (var mfa = new MfaClient(pagina.Url, Token))
        {
            Assert.False((await mfa.ActivarAsync()).ok);
            Assert.False((await mfa.GenerarCodigosRespaldoAsync("permiso")).ok);
        }

        // Un 204 sin cuerpo: el ticket se creó.
        using var vacia = new Pasarela(204, "");
        using var ayuda = new AyudaClient(vacia.Url, Token);
        // An empty 204 is expected to count as success, with the fixed confirmation text.
        Assert.Equal((true, "Enviado."), await ayuda.CrearTicketAsync("Duda", "¿Cómo excluyo una carpeta?"));
    }

    /// <summary>Contesta todo con el mismo estado y el mismo cuerpo, en un puerto libre de loopback.</summary>
    private sealed class Pasarela : IDisposable
    {
        private readonly HttpListener _oyente = new();

        public Pasarela(int estado, string cuerpo)
        {
            Url = new Uri($"http://localhost:{EntornoServidor.PuertoLibre()}/");
            _oyente.Prefixes.Add(Url.ToString());
            _oyente.Start();
            // Encoded once and written to every response.
            var bytes = Encoding.UTF8.GetBytes(cuerpo);
            // Fire-and-forget loop that serves requests one at a time until the listener is
            // closed.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext contexto;
                    try { contexto = await _oyente.GetContextAsync(); }
                    catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                    contexto.Response.StatusCode = estado;
                    contexto.Response.ContentType = "text/html";
                    contexto.Response.OutputStream.Write(bytes);
                    contexto.Response.Close();
                }
            });
        }

        public Uri Url { get; }

        public void Dispose() => _oyente.Close();
    }
}
