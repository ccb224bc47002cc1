// Stand-in del backend de SysaDex (no es el servidor real): servidor HTTP en loopback, estado en memoria.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SysaDex.Simulado;

/// <summary>
/// Stand-in del backend HTTP de SysaDex, para ejecutar y probar el programa sin el servidor real.
/// Atiende en <c>http://localhost:{puerto}/</c> los métodos y rutas que llaman los clientes de
/// <c>SysaDex.Gui.Api</c> y <c>SysaDex.Gui.Auth</c>, con los nombres JSON que leen, y un cuerpo
/// JSON <c>{codigo, mensaje}</c> en los errores. El estado vive en memoria y lo cambian las
/// llamadas; los códigos que "envía por correo" se escriben en su consola.
/// </summary>
public sealed partial class ServidorSimulado : IDisposable
{
    /// <summary>El puerto de la dirección por defecto del programa (http://localhost:5080/).</summary>
    public const int PuertoPorDefecto = 5080;

    private readonly HttpListener _oyente = new();
    private readonly TextWriter _consola;
    private readonly object _candado = new();
    private readonly byte[] _claveFirma = RandomNumberGenerator.GetBytes(32);

    private readonly List<CorreoEnviado> _correos = new();
    private readonly List<Cuenta> _cuentas = new();
    private readonly List<Sesion> _sesiones = new();
    private readonly Dictionary<string, TokenReauth> _reauths = new();
    private readonly List<Equipo> _equipos = new();
    private readonly List<Incidente> _incidentes = new();
    private readonly List<AlertaRed> _alertas = new();
    private readonly List<SolicitudVinculacion> _solicitudes = new();
    private readonly List<Revision> _revisiones = new();
    private readonly List<AvisoGeneral> _avisosGenerales = new();
    private int _tickets;
    private int _pasarelaCaida;

    /// <param name="puerto">Puerto de loopback donde escuchar.</param>
    /// <param name="consola">Dónde escribir las peticiones y los correos; null es la consola.</param>
    public ServidorSimulado(int puerto = PuertoPorDefecto, TextWriter? consola = null)
    {
        UrlBase = new Uri($"http://localhost:{puerto.ToString(CultureInfo.InvariantCulture)}/");
        _consola = consola ?? Console.Out;
        _oyente.Prefixes.Add(UrlBase.ToString());
    }

    /// <summary>La dirección base que deben usar los clientes.</summary>
    public Uri UrlBase { get; }

    /// <summary>Los correos que se "enviaron", en orden.</summary>
    public IReadOnlyList<CorreoEnviado> Correos
    {
        get { lock (_candado) return _correos.ToList(); }
    }

    private static DateTime Ahora => DateTime.UtcNow;

    /// <summary>Empieza a escuchar y atender peticiones en segundo plano.</summary>
    public void Iniciar()
    {
        _oyente.Start();
        _ = EscucharAsync();
    }

    public void Dispose() => _oyente.Close();

    private async Task EscucharAsync()
    {
        while (_oyente.IsListening)
        {
            HttpListenerContext contexto;
            try
            {
                contexto = await _oyente.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            _ = Task.Run(() => Atender(contexto));
        }
    }

    // -- Petición y respuesta --------------------------------------------------------------------

    /// <summary>Una petición ya leída: método, segmentos de la ruta (sin escapar), consulta y cuerpo JSON.</summary>
    private sealed class Peticion
    {
        public required string Metodo { get; init; }
        public required string[] Partes { get; init; }
        public required NameValueCollection Consulta { get; init; }
        public required JsonElement Cuerpo { get; init; }
        public required NameValueCollection Cabeceras { get; init; }
        public Sesion? Sesion { get; set; }
        public Cuenta Cuenta => Sesion!.Cuenta;

        private JsonElement? Campo(string nombre) =>
            Cuerpo.ValueKind == JsonValueKind.Object && Cuerpo.TryGetProperty(nombre, out var valor) ? valor : null;

        public string Texto(string nombre) =>
            Campo(nombre) is { ValueKind: JsonValueKind.String } v ? v.GetString()! : "";

        public bool Si(string nombre) => Campo(nombre) is { ValueKind: JsonValueKind.True };

        public int Entero(string nombre) =>
            Campo(nombre) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var n) ? n : 0;

        public List<string> Lista(string nombre) =>
            Campo(nombre) is { ValueKind: JsonValueKind.Array } v
                ? v.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
                : new List<string>();

        public int Numero(string nombre, int porDefecto) =>
            int.TryParse(Consulta[nombre], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : porDefecto;
    }

    private sealed record Respuesta(int Estado, object Cuerpo);

    private static Respuesta Ok(object? cuerpo = null) => new(200, cuerpo ?? new { });

    private static Respuesta Creado(object cuerpo) => new(201, cuerpo);

    private static Respuesta Error(int estado, string codigo, string mensaje) => new(estado, new { codigo, mensaje });

    private static Respuesta NoEncontrado(string mensaje = "No existe.") => Error(404, "NO_ENCONTRADO", mensaje);

    private void Atender(HttpListenerContext contexto)
    {
        var original = contexto.Request;
        Respuesta respuesta;
        try
        {
            string texto;
            using (var lector = new StreamReader(original.InputStream, Encoding.UTF8))
            {
                texto = lector.ReadToEnd();
            }
            var peticion = new Peticion
            {
                Metodo = original.HttpMethod,
                Partes = original.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
                    .Select(Uri.UnescapeDataString).ToArray(),
                Consulta = original.QueryString,
                Cuerpo = texto.Trim().Length == 0 ? default : JsonDocument.Parse(texto).RootElement.Clone(),
                Cabeceras = original.Headers,
            };
            lock (_candado)
            {
                respuesta = Despachar(peticion);
                _consola.WriteLine($"[{Ahora:HH:mm:ss}] {original.HttpMethod} {original.Url.PathAndQuery} -> {respuesta.Estado}");
            }
        }
        catch (JsonException)
        {
            respuesta = Error(400, "JSON_INVALIDO", "El cuerpo de la petición no es JSON válido.");
        }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(respuesta.Cuerpo, respuesta.Cuerpo.GetType());
        var salida = contexto.Response;
        try
        {
            salida.StatusCode = respuesta.Estado;
            salida.ContentType = "application/json; charset=utf-8";
            salida.ContentLength64 = bytes.Length;
            salida.OutputStream.Write(bytes);
            salida.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            // El cliente se fue antes de leer la respuesta.
        }
    }

    private Respuesta Despachar(Peticion p)
    {
        if (_pasarelaCaida > 0)
        {
            _pasarelaCaida--;
            return Error(502, "PASARELA", "El servidor no responde ahora mismo.");
        }
        if (p.Partes is ["auth", ..])
        {
            return RutaAuth(p) ?? NoEncontrado("Ruta desconocida.");
        }

        p.Sesion = SesionDe(p);
        if (p.Sesion is null)
        {
            return Error(401, "NO_AUTENTICADO", "Tu sesión no es válida o ya venció. Inicia sesión de nuevo.");
        }
        PonerAlDia(p.Cuenta);
        return RutaUsuario(p) ?? RutaSuscripcion(p) ?? RutaCuarentena(p) ?? RutaRed(p) ?? NoEncontrado("Ruta desconocida.");
    }

    private Sesion? SesionDe(Peticion p)
    {
        var cabecera = p.Cabeceras["Authorization"] ?? "";
        if (!cabecera.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            return null;
        }
        var token = cabecera["Bearer ".Length..].Trim();
        return _sesiones.FirstOrDefault(s => s.Access == token && s.AccessVence > Ahora);
    }

    /// <summary>
    /// Una acción sensible: exige en X-Reauth-Token un permiso vigente de esta cuenta para esta
    /// acción, y lo gasta solo si la acción sale bien (una respuesta que pide confirmar no lo gasta).
    /// </summary>
    private Respuesta ConReauth(Peticion p, string accion, Func<Respuesta> hacer)
    {
        var valor = p.Cabeceras["X-Reauth-Token"] ?? "";
        if (!_reauths.TryGetValue(valor, out var permiso) || permiso.Cuenta != p.Cuenta
            || permiso.Accion != accion || permiso.Vence <= Ahora)
        {
            return Error(403, "REAUTH_REQUERIDO", "Confirma tu identidad para hacer esto.");
        }
        var respuesta = hacer();
        if (respuesta.Estado < 300)
        {
            _reauths.Remove(valor);
        }
        return respuesta;
    }

    // -- Utilidades ------------------------------------------------------------------------------

    private static string Aleatorio(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    private static string Base64Url(byte[] datos) =>
        Convert.ToBase64String(datos).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string NuevoId() => Guid.NewGuid().ToString("D");

    private static string Codigo6() =>
        RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);

    private static bool Igual(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool EsHash(string valor) => valor.Length == 64 && valor.All(char.IsAsciiHexDigit);

    private static int Segundos(DateTime hasta) => Math.Max(0, (int)Math.Ceiling((hasta - Ahora).TotalSeconds));

    private Cuenta? PorCorreo(string correo) => _cuentas.FirstOrDefault(c => Igual(c.Correo, correo.Trim()));

    private void Escribir(string linea) => _consola.WriteLine($"[{Ahora:HH:mm:ss}] {linea}");

    /// <summary>"Envía" un código nuevo por correo: lo escribe en la consola y lo guarda en <see cref="Correos"/>.</summary>
    private CodigoEnviado NuevoCodigo(Cuenta cuenta, string asunto, TimeSpan vigencia, string accion = "")
    {
        var codigo = new CodigoEnviado { Valor = Codigo6(), Vence = Ahora + vigencia, EnviadoEn = Ahora, Accion = accion };
        Enviar(cuenta.Correo, asunto, codigo.Valor);
        return codigo;
    }

    private void Enviar(string para, string asunto, string codigo)
    {
        _correos.Add(new CorreoEnviado(para, asunto, codigo, Ahora));
        Escribir($"[correo a {para}] {asunto}: {codigo}");
    }

    private static bool Vale(CodigoEnviado? codigo, string escrito) =>
        codigo is not null && codigo.Vence > Ahora && escrito.Length > 0 && codigo.Valor == escrito;

    private static (int Pagina, int PorPagina) Paginacion(Peticion p) =>
        (Math.Max(1, p.Numero("pagina", 1)), Math.Clamp(p.Numero("por_pagina", 15), 1, 100));

    /// <summary>Una página de una lista: <c>{total, pagina, resultados}</c>.</summary>
    private static Respuesta Pagina<T>(Peticion p, IEnumerable<T> filas, Func<T, object> json)
    {
        var (pagina, porPagina) = Paginacion(p);
        var lista = filas.ToList();
        return Ok(new
        {
            total = lista.Count,
            pagina,
            resultados = lista.Skip((pagina - 1) * porPagina).Take(porPagina).Select(json).ToList(),
        });
    }
}
