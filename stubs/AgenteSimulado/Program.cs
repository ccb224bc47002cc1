// Stand-in del agente SysaDexService (no es el servicio real): arranca ServidorAgente en el canal pedido.
// Uso: AgenteSimulado [--pipe NOMBRE] [--raiz CARPETA]...
using SysaDex.AgenteSimulado;

var nombrePipe = "SysaDexAgente";
var raices = new List<string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--pipe") nombrePipe = args[i + 1];
    else if (args[i] == "--raiz") raices.Add(Path.GetFullPath(args[i + 1]));
}

using var servidor = new ServidorAgente(raices.Count > 0 ? raices : null);
servidor.Iniciar(nombrePipe);
Console.WriteLine($"AgenteSimulado (stand-in de SysaDexService) atiende el canal «{nombrePipe}». Ctrl+C para salir.");
Console.WriteLine("Lo que pasa en el equipo se escribe aquí, una línea cada vez:\n" + ServidorAgente.LineasDeConsola);

// Las líneas de la consola; si no hay entrada (sin terminal), el agente sigue hasta Ctrl+C.
_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } linea)
    {
        Console.WriteLine(servidor.Ejecutar(linea));
    }
});

var salir = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; salir.TrySetResult(); };
await salir.Task;
