/*
 * Runs the GUI's agent client against an in-process simulated agent, and against a small pipe
 * server that sends fixed replies. Each test instance gets its own temporary folder and its own
 * pipe name, so no test shares agent state with another, and Dispose removes the folder. Agente
 * starts the simulated server on that pipe and builds a client whose server check accepts
 * anything. EscanearAsync writes the test files and polls with Hasta until the scan stops.
 * AgenteQueResponde serves one canned reply per call, in order, so the error tests can check how
 * the client turns bad replies into user messages.
 */
using System.IO.Pipes;
using System.Text;
using SysaDex.AgenteSimulado;
using SysaDex.Gui;
using SysaDex.Gui.Ipc;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Pruebas;

/// <summary>
/// Los trabajos del programa con el agente, por <see cref="AgenteIpcClient"/> contra el agente simulado en un canal
/// propio de cada prueba; y los caminos de error del cliente, contra un canal propio que responde mal.
/// </summary>
public sealed class AgenteTests : IDisposable
{
    /// <summary>
    /// The standard antivirus test string. Writing it to a file gives the simulated agent a
    /// detection, and the scan, hold and quarantine tests all count on that one hit.
    /// </summary>
    private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    /// <summary>
    /// The exact texts the client gives for "could not connect" and for "reply of the wrong shape".
    /// The error-path tests compare against them word for word.
    /// </summary>
    private const string SinAgente = "El agente local no está corriendo o no se pudo conectar.";
    private const string Inesperado = "El agente respondió algo inesperado.";

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder and scans only
    /// the two files it writes.
    /// </summary>
    private readonly string _carpeta = Directory.CreateTempSubdirectory("sysadex-agente-").FullName;
    /// <summary>
    /// A unique pipe per instance, so a simulated agent started by one test never answers another
    /// test's client.
    /// </summary>
    private readonly string _canal = NombreDeCanal();

    /// <summary>
    /// The recursive delete also removes the files that EscanearAsync wrote into the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_carpeta, recursive: true);

    /// <summary>
    /// Twelve characters of a dashless GUID keep the name short and still make a clash unlikely.
    /// </summary>
    private static string NombreDeCanal() => "SysaDexPrueba-" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>Arranca el agente simulado (con la carpeta de la prueba como raíz de sus barridas) y un cliente suyo.</summary>
    private ServidorAgente Agente(out AgenteIpcClient cliente)
    {
        // The test folder is the agent's only scan root, so a root scan covers exactly the same
        // files as a folder scan.
        var servidor = new ServidorAgente(new[] { _carpeta });
        // The server is started before the client is created, so the client's first call finds the
        // pipe listening.
        servidor.Iniciar(_canal);
        // El simulado no es el servicio SysaDexService: la comprobación del servidor se reemplaza sólo aquí, en las pruebas del canal.
        cliente = new AgenteIpcClient(_canal, null, _ => true);
        // Callers hold the server in a using declaration, so it is disposed when each test ends.
        return servidor;
    }

    private static async Task Hasta(Func<Task<bool>> condicion)
    {
        // Checks at most 100 times, 100 ms apart, for about 10 s in all. On timeout it returns
        // without failing, so the assertions that follow are what report the failure.
        for (var i = 0; i < 100 && !await condicion(); i++) await Task.Delay(100);
    }

    /// <summary>Escanea la carpeta de la prueba, con un archivo EICAR y otro limpio, hasta que el agente dice que terminó.</summary>
    private async Task<AvanceEscaneo?> EscanearAsync(AgenteIpcClient agente)
    {
        // One detectable file and one clean file. The expected progress of 2 scanned out of 2 with
        // 1 detection rests on exactly these two.
        File.WriteAllText(Path.Combine(_carpeta, "eicar.com"), Eicar);
        File.WriteAllText(Path.Combine(_carpeta, "nota.txt"), "nada que ver");
        // El cliente sólo acepta rutas de Windows («C:\…»): fuera de Windows se pide la barrida de las raíces del
        // agente, que en estas pruebas es la misma carpeta.
        var inicio = OperatingSystem.IsWindows()
            ? await agente.IniciarEscaneoAsync(_carpeta)
            : await agente.IniciarEscaneoDeRaicesAsync(TipoEscaneoRaices.Rapido);
        // The agent's error text is passed as the assertion message, so a failed start shows its
        // reason.
        Assert.True(inicio.Iniciado, inicio.Error);
        AvanceEscaneo? avance = null;
        // The lambda both stores the latest progress and tests it, and the loop stops at the first
        // status that is not in progress. If that never happens, the method returns the last
        // progress seen, or null.
        await Hasta(async () => (avance = (await agente.ConsultarEstadoAsync()).Estado?.Escaneo) is { EnCurso: false });
        return avance;
    }

    [Fact]
    public async Task ElEstadoDelAgenteDecideElModoDeArranque()
    {
        using var servidor = Agente(out var agente);
        var r = await agente.ConsultarEstadoAsync();

        Assert.True(r.Conectado);
        // The state the simulated agent reports right after starting maps to administrator mode,
        // with the option to join offered.
        Assert.Equal(ModoArranque.Administrador, ModoDeArranque.Decidir(r));
        Assert.True(ModoDeArranque.OfrecerUnirse(r));
    }

    [Fact]
    public async Task UnEscaneoDeCarpetaTerminaConUnaDeteccion()
    {
        using var servidor = Agente(out var agente);
        var avance = await EscanearAsync(agente);

        // The arguments are phase Terminado, 2 processed, 2 in total and 1 detection. The test
        // file is the only hit.
        Assert.Equal(new AvanceEscaneo(FaseEscaneoManual.Terminado, 2, 2, 1), avance);
        Assert.NotNull((await agente.ConsultarEstadoAsync()).Estado!.UltimoEscaneo);
    }

    [Fact]
    public async Task LasRetencionesSeListanYUnaSeConfirma()
    {
        using var servidor = Agente(out var agente);
        await EscanearAsync(agente);

        // The single detection appears as the only hold, with the test file's path.
        var retencion = Assert.Single((await agente.ListarRetencionesAsync()).Items!);
        Assert.Equal(Path.Combine(_carpeta, "eicar.com"), retencion.Ruta);
        Assert.Equal((TiposAmenaza.FamiliaDePrueba, "Otro"), (retencion.Familia, retencion.TipoAmenaza));
        Assert.True((await agente.ConfirmarAsync(retencion.Id)).Confirmado);
        Assert.True(await agente.SincronizarAsync());
        // After the hold is confirmed and a sync succeeds, the hold list is empty.
        Assert.Empty((await agente.ListarRetencionesAsync()).Items!);
    }

    [Fact]
    public async Task UnirseConUnCodigoLlegaAlRolDeEstacion()
    {
        using var servidor = Agente(out var agente);

        // Surrounding spaces and lowercase are accepted. The theory near the end shows this input
        // normalizes to "ABCD-EFGH2345".
        Assert.True((await agente.UnirseAsync(" abcd-efgh2345 ")).Iniciado);
        // Right after the join starts, before the agent finishes, the startup mode is waiting for
        // approval.
        Assert.Equal(ModoArranque.EsperandoAprobacion, ModoDeArranque.Decidir(await agente.ConsultarEstadoAsync()));
        await Hasta(async () => (await agente.ConsultarUnionAsync()).Fase != "Uniendo");

        Assert.Equal("Configurada", (await agente.ConsultarUnionAsync()).Fase);
        Assert.Equal(ModoArranque.Estacion, ModoDeArranque.Decidir(await agente.ConsultarEstadoAsync()));
    }

    [Fact]
    public async Task LaCuarentenaDeEstePcSePaginaYSePideUnaRevision()
    {
        using var servidor = Agente(out var agente);
        await EscanearAsync(agente);
        // Confirming the hold is what puts the file into this PC's quarantine listing.
        await agente.ConfirmarAsync(Assert.Single((await agente.ListarRetencionesAsync()).Items!).Id);

        var pagina = await agente.ListarCuarentenaEstacionAsync();
        // The tuple is success, a total of 1 and page 1.
        Assert.Equal((true, 1, 1), (pagina.Exito, pagina.Total, pagina.Pagina));
        var incidente = Assert.Single(pagina.Items);
        Assert.Equal(Path.Combine(_carpeta, "eicar.com"), incidente.Ruta);
        Assert.True((await agente.PedirRevisionAsync(incidente.Id)).Exito);
    }

    [Fact]
    public async Task UnProgramaDetenidoPorRansomwareSeListaYSeTermina()
    {
        using var servidor = Agente(out var agente);
        // The test assembly's own path serves as an existing program file. The second argument is
        // passed through as given.
        servidor.DetenerPrograma(typeof(AgenteTests).Assembly.Location, "vssadmin-delete-shadows");

        // The suspension shows up both as a count in the status and as one resumable group.
        Assert.Equal(1, (await agente.ConsultarEstadoAsync()).Estado!.RansomwareSuspendidos);
        var grupo = Assert.Single((await agente.ListarRansomwareAsync()).Grupos);
        Assert.True(grupo.PuedeReanudar);
        Assert.True((await agente.TerminarRansomwareAsync(grupo.Id)).Confirmado);
        // Ending the group removes it from the list.
        Assert.Empty((await agente.ListarRansomwareAsync()).Grupos);
    }

    [Fact]
    public async Task LaActualizacionAutomaticaSeApagaConUnaOrden()
    {
        using var servidor = Agente(out var agente);
        // Automatic updating starts switched on in the simulated agent.
        Assert.True((await agente.ConsultarActualizacionAsync()).Datos!.Automatica);

        Assert.True((await agente.EnviarOrdenActualizacionAsync(OrdenActualizacion.AutomaticaNo)).Exito);
        var despues = (await agente.ConsultarActualizacionAsync()).Datos!;
        Assert.False(despues.Automatica);
        // Turning automatic updating off leaves the reported version unchanged.
        Assert.Equal("1.0.0", despues.Version);
    }

    [Fact]
    public async Task LaInscripcionComoPrincipalLlegaAlRolDePrincipal()
    {
        using var servidor = Agente(out var agente);

        // Only the token's shape matters here: three dot-separated parts made of allowed
        // characters, as in ElTokenTieneFormaDeJwt below.
        Assert.True((await agente.InscribirPrincipalAsync("eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.firma_-0")).Iniciado);
        await Hasta(async () => (await agente.ConsultarUnionAsync()).Fase == "Configurada");

        var estado = (await agente.ConsultarEstadoAsync()).Estado!;
        // The finished enrolment leaves the agent configured with the role "Principal".
        Assert.Equal((true, "Principal"), (estado.Configurado, estado.Rol));
    }

    [Fact]
    public async Task UnCanalQueNoAtiendeElServicioSeRechazaSinMandarleNada()
    {
        using var servidor = Agente(out var agente);

        // This client keeps its default server check. The simulated agent is not the real service,
        // so the client refuses before it sends anything.
        var r = await new AgenteIpcClient(_canal).UnirseAsync("ABCD-EFGH2345");

        Assert.Equal(("SIN_AGENTE", SinAgente), (r.Codigo, r.Mensaje));
        // The enrolment field is still empty, which shows the join request never reached the
        // agent.
        Assert.Equal("", (await agente.ConsultarEstadoAsync()).Estado!.Inscripcion);
    }

    /// <summary>Un canal propio que contesta, en orden, lo que se le da: un agente que responde mal.</summary>
    private static AgenteIpcClient AgenteQueResponde(params string[] respuestas)
    {
        var nombre = NombreDeCanal();
        NamedPipeServerStream Nuevo() => new(nombre, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Each reply gets its own server instance. The next instance is created as soon as a
        // connection is accepted, so the client's following call finds a listener waiting.
        // MaxAllowedServerInstances lets the two instances exist at once.
        var pipe = Nuevo();
        _ = Task.Run(async () =>
        {
            foreach (var respuesta in respuestas)
            {
                using var atendido = pipe;
                await atendido.WaitForConnectionAsync();
                pipe = Nuevo();
                try
                {
                    // Reads one request of up to 8192 bytes without parsing it, then writes the
                    // canned reply unchanged.
                    await atendido.ReadAsync(new byte[8192]);
                    await atendido.WriteAsync(Encoding.UTF8.GetBytes(respuesta));
                }
                catch (IOException) { }
            }
            // Disposes the last instance, which no call connects to.
            pipe.Dispose();
        });
        // A 5-second timeout and a server check that accepts any server.
        return new AgenteIpcClient(nombre, TimeSpan.FromSeconds(5), _ => true);
    }

    [Fact]
    public async Task LosCodigosDeErrorSeMuestranConSuTexto()
    {
        // Three replies for three calls, in order: a known code, a backend code with a status
        // number, and an unknown code that contains markup.
        var agente = AgenteQueResponde("{\"error\":\"SIN_CONFIGURAR\"}", "{\"error\":\"BACKEND_502\"}", "{\"error\":\"raro: <b>\"}");

        Assert.Equal("El agente todavía no está configurado.", (await agente.ConsultarEstadoAsync()).Error);
        Assert.Equal("El servidor respondió con un error (502).", (await agente.ListarCuarentenaEstacionAsync()).Error);
        // The unknown code is shown as DESCONOCIDO rather than as the raw text.
        Assert.Equal("El agente devolvió un error: DESCONOCIDO", (await agente.PedirRevisionAsync(Guid.NewGuid().ToString())).Mensaje);
    }

    [Fact]
    public async Task UnaRespuestaDeMasDe256KiBSeCorta()
    {
        // A reply of about 300 KiB, over the 256 KiB limit in the test name. The client reports it
        // the same way as having no agent.
        var agente = AgenteQueResponde("{\"hwid\":\"" + new string('a', 300 * 1024) + "\"}");

        var r = await agente.ConsultarEstadoAsync();

        Assert.Equal((false, SinAgente), (r.Conectado, r.Error));
    }

    [Fact]
    public async Task UnaRespuestaInesperadaNoPasaPorBuena()
    {
        // A JSON null, an object without the expected fields, and an array. Each of the three
        // calls must reject its reply.
        var agente = AgenteQueResponde("null", "{\"datos\":{\"total\":1}}", "[]");

        var estado = await agente.ConsultarEstadoAsync();
        var cuarentena = await agente.ListarCuarentenaEstacionAsync();
        var union = await agente.UnirseAsync("ABCD-EFGH2345");

        Assert.Equal((false, Inesperado), (estado.Conectado, estado.Error));
        Assert.Equal((false, Inesperado), (cuarentena.Exito, cuarentena.Error));
        Assert.Equal(("RESPUESTA_INVALIDA", Inesperado), (union.Codigo, union.Mensaje));
    }

    /// <summary>
    /// Valid input is trimmed and uppercased. A short second group, a five-character first group or
    /// a disallowed symbol is rejected, and the output is then "".
    /// </summary>
    [Theory]
    [InlineData(" abcd-efgh2345 ", true, "ABCD-EFGH2345")]
    [InlineData("ABCD-EFGH234", false, "")]
    [InlineData("ABCDE-FGH2345", false, "")]
    [InlineData("ABCD-EFGH234$", false, "")]
    public void ElCodigoDeUnionSeNormalizaOSeRechaza(string escrito, bool valido, string codigo)
    {
        Assert.Equal(valido, ValidacionEstacion.TryNormalizarCodigo(escrito, out var normalizado));
        Assert.Equal(codigo, normalizado);
    }

    [Theory]
    [InlineData("3f2504e0-4f89-11d3-9a0c-0305e82c3301", true)]
    [InlineData("3f2504e04f8911d39a0c0305e82c3301", false)]
    public void ElIdDeUnIncidenteEsUnUuidConGuiones(string id, bool valido)
        => Assert.Equal(valido, ValidacionEstacion.UuidValido(id));

    /// <summary>
    /// The token needs three non-empty dot-separated parts of letters, digits, '-' or '_'. Two
    /// parts, an empty part or a '+' is rejected.
    /// </summary>
    [Theory]
    [InlineData("aaa.bb-b.c_c", true)]
    [InlineData("", false)]
    [InlineData("aaa.bbb", false)]
    [InlineData("aaa..ccc", false)]
    [InlineData("aaa.b+b.ccc", false)]
    public void ElTokenTieneFormaDeJwt(string token, bool plausible)
        => Assert.Equal(plausible, ValidacionPrincipal.TokenPlausible(token));

    [Fact]
    public void UnTokenDemasiadoLargoNoSeManda()
        => Assert.False(ValidacionPrincipal.TokenPlausible("a." + new string('b', 9000) + ".c"));
}
