// Stand-in del backend de SysaDex (no es el servidor real): arranca ServidorSimulado en loopback.
// Uso: dotnet run --project stubs/ServidorSimulado [-- --puerto 5080]
using System.Globalization;
using SysaDex.Simulado;

var puerto = ServidorSimulado.PuertoPorDefecto;
var posicion = Array.IndexOf(args, "--puerto");
if (posicion >= 0 && posicion + 1 < args.Length)
{
    puerto = int.Parse(args[posicion + 1], CultureInfo.InvariantCulture);
}

using var servidor = new ServidorSimulado(puerto, Console.Out);
servidor.Iniciar();
Console.WriteLine($"ServidorSimulado (stand-in del backend de SysaDex) escucha en {servidor.UrlBase}. Ctrl+C para terminar.");
Console.WriteLine("Lo que mandan las otras partes se escribe aquí, una línea cada vez:\n" + ServidorSimulado.LineasDeConsola);

// Las líneas de la consola; si no hay entrada (sin terminal), el servidor sigue hasta Ctrl+C.
_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } linea)
    {
        Console.WriteLine(servidor.Ejecutar(linea));
    }
});

var fin = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    fin.TrySetResult();
};
await fin.Task;
