// Stand-in del agente SysaDexService (no es el servicio real): sirve el canal con nombre con el formato que
// espera AgenteIpcClient. Una conexión por pedido: llega el texto UTF-8 «VERBO[:argumento]» sin marca de fin,
// sale un valor JSON en UTF-8 y el servidor cierra.
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;

namespace SysaDex.AgenteSimulado;

/// <summary>
/// Servidor del canal del agente simulado. El estado vive en memoria (<see cref="AgenteEnMemoria"/>) y lo
/// cambian los comandos que llegan. Las pruebas lo arrancan dentro de su proceso con un nombre de canal propio.
/// </summary>
public sealed class ServidorAgente : IDisposable
{
    private readonly AgenteEnMemoria _agente;
    private readonly CancellationTokenSource _parar = new();
    private Task? _bucle;

    /// <param name="raices">Carpetas que recorren ESCANEAR_RAPIDO y ESCANEAR_COMPLETO; sin ellas, las del perfil del usuario.</param>
    public ServidorAgente(IReadOnlyList<string>? raices = null) => _agente = new AgenteEnMemoria(raices);

    /// <summary>Empieza a atender el canal <paramref name="nombrePipe"/>.</summary>
    public void Iniciar(string nombrePipe = "SysaDexAgente")
    {
        // La primera instancia se crea aquí, antes de volver: así el canal ya existe cuando el cliente conecta.
        var primera = NuevaInstancia(nombrePipe);
        _bucle = Task.Run(() => AtenderAsync(nombrePipe, primera, _parar.Token));
    }

    /// <summary>
    /// Lo que hace la defensa contra ransomware del agente real al frenar un programa: queda detenido y el
    /// agente lo cuenta en ESTADO y lo lista en RANSOMWARE. Devuelve su identificador.
    /// </summary>
    public long DetenerPrograma(string responsable, string orden, string gravedad = "Alto")
        => _agente.DetenerPrograma(responsable, orden, gravedad);

    /// <summary>Las líneas que entiende la consola; un texto con espacios va entre comillas.</summary>
    public const string LineasDeConsola = """
        ransomware <ruta_del_programa> <orden> [gravedad=Alto]   (orden: vssadmin-delete-shadows, wbadmin-delete, senuelo, rafaga…)
        actualizacion <versión X.Y.Z> ["notas de la versión"]
        """;

    /// <summary>
    /// Atiende una línea de la consola: lo que pasa en el equipo fuera del programa (la defensa contra ransomware
    /// detiene un programa, se publica una versión nueva). Devuelve lo que hizo o por qué no.
    /// </summary>
    public string Ejecutar(string linea)
    {
        var a = Regex.Matches(linea, "(?:[^\\s\"]+|\"[^\"]*\")+").Select(m => m.Value.Replace("\"", "")).ToList();
        var gravedad = a.FirstOrDefault(p => p.StartsWith("gravedad=", StringComparison.Ordinal))?["gravedad=".Length..] ?? "Alto";
        a.RemoveAll(p => p.StartsWith("gravedad=", StringComparison.Ordinal));
        return (a.FirstOrDefault(), a.Count) switch
        {
            (null, _) => "",
            ("ransomware", 3) => $"programa detenido {DetenerPrograma(a[1], a[2], gravedad)}: decide en la alerta de ransomware",
            ("actualizacion", 2 or 3) => _agente.PublicarActualizacion(a[1], a.Count == 3 ? a[2] : "") is { } porQue
                ? "rechazada: " + porQue
                : $"versión {a[1]} disponible",
            _ => "línea no válida; estas son las que hay:\n" + LineasDeConsola,
        };
    }

    private static NamedPipeServerStream NuevaInstancia(string nombre) => new(
        nombre, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task AtenderAsync(string nombre, NamedPipeServerStream pipe, CancellationToken ct)
    {
        while (true)
        {
            try
            {
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                pipe.Dispose();
                return;
            }
            // La siguiente instancia espera antes de responder a ésta: el canal no deja de existir entre pedidos.
            var atendida = pipe;
            pipe = NuevaInstancia(nombre);
            _ = ResponderAsync(atendida);
        }
    }

    private async Task ResponderAsync(NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            try
            {
                // El cliente escribe el comando de una sola vez; el más largo (un JWT) cabe holgado.
                var buffer = new byte[64 * 1024];
                var leidos = await pipe.ReadAsync(buffer).ConfigureAwait(false);
                var respuesta = _agente.Atender(Encoding.UTF8.GetString(buffer, 0, leidos));
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(respuesta)).ConfigureAwait(false);
                await pipe.FlushAsync().ConfigureAwait(false);
                // En Windows, desconectar descarta lo que el cliente no leyó: se espera a que lo lea.
                if (OperatingSystem.IsWindows()) pipe.WaitForPipeDrain();
            }
            catch (IOException)
            {
                // El cliente se fue antes de leer: no hay a quién responder.
            }
        }
    }

    public void Dispose()
    {
        _parar.Cancel();
        try { _bucle?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        _agente.Dispose();
        _parar.Dispose();
    }
}
