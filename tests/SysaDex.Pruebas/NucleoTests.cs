/*
 * Checks core GUI logic that needs no agent. The module loader is tested against temporary folders
 * of manifests, next to the event bus, tray and home-screen states, scan texts, the quarantine
 * filter and the legal-text splitter. The loader tests write one folder per case under a root
 * unique to each instance. The folder names are lettered, and the expected report follows the same
 * order. The logic tests build records directly and check what each calculation returns.
 */
using System.IO;
using System.Text;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Pruebas;

/// <summary>Reglas del cargador de módulos: cada carpeta rara se informa sin tumbar a las demás.</summary>
public sealed class CargadorDeModulosTests : IDisposable
{
    /// <summary>
    /// A fresh root for each test instance, deleted with its contents by Dispose.
    /// </summary>
    private readonly string _raiz = Directory.CreateTempSubdirectory("sysadex-modulos-").FullName;

    public void Dispose() => Directory.Delete(_raiz, recursive: true);

    /// <summary>
    /// A null manifest leaves the folder without manifiesto.json. relleno adds that many trailing
    /// spaces to make the file larger.
    /// </summary>
    private void Modulo(string carpeta, string? manifiesto, int relleno = 0)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_raiz, carpeta)).FullName;
        if (manifiesto is not null)
            File.WriteAllText(Path.Combine(dir, CargadorDeModulos.NombreManifiesto), manifiesto + new string(' ', relleno));
    }

    /// <summary>
    /// The $$ raw string keeps single braces literal. requiereModuloActivo is written only when a
    /// requirement is given.
    /// </summary>
    private static string Manifiesto(string id, string ensamblado = "m.dll", string? requiere = null) =>
        $$"""{"id":"{{id}}","nombreVisible":"Módulo {{id}}","ensamblado":"{{ensamblado}}","tipo":"X.Modulo"{{(requiere is null ? "" : $",\"requiereModuloActivo\":\"{requiere}\"")}}}""";

    [Fact]
    public void SinCarpetaNoCargaNada() =>
        Assert.Empty(CargadorDeModulos.CargarTodos(Path.Combine(_raiz, "no-existe")));

    [Fact]
    public void CadaCarpetaRotaSeInformaYLaSiguienteSeLee()
    {
        // One folder per kind of failure. b is padded with 16384 spaces to be too big, c is
        // cut-off JSON, e climbs out with "..", and g reuses f's id.
        Modulo("a-sin-manifiesto", null);
        Modulo("b-grande", Manifiesto("grande"), relleno: 16384);
        Modulo("c-roto", "{\"id\": ");
        Modulo("d-sin-tipo", """{"id":"x","nombreVisible":"X","ensamblado":"x.dll"}""");
        Modulo("e-fuera", Manifiesto("fuera", ensamblado: "../a-sin-manifiesto/m.dll"));
        Modulo("f-bueno", Manifiesto("bueno"));
        Modulo("g-repetido", Manifiesto("bueno"));

        var r = CargadorDeModulos.CargarTodos(_raiz);

        // Split(" (")[0] keeps only the message, without any detail in parentheses after it.
        Assert.Equal(
            [
                "falta manifiesto.json",
                "manifiesto.json demasiado grande",
                "manifiesto inválido: JSON mal formado",
                "manifiesto inválido: falta 'tipo'",
                "el ensamblado apunta fuera de la carpeta del módulo",
                "no existe m.dll",
                "id repetido 'bueno': ya lo usa otro módulo",
            ],
            r.Select(m => m.Error!.Split(" (")[0]));
        // No entry is loaded, not even f-bueno, because its m.dll was never written.
        Assert.All(r, m => Assert.False(m.Cargado));
        // Index 5 is f-bueno. Its manifest is still read and kept even though loading failed.
        Assert.Equal("Módulo bueno", r[5].Manifiesto!.NombreVisible);
    }

    [Fact]
    public void VisiblesSoloConManifiestoYConSuRequisitoActivo()
    {
        var sinRequisito = new ModuloCargado("a", new ManifiestoModulo("a", "A", "a.dll", "A"), null, null);
        var conRequisito = new ModuloCargado("b", new ManifiestoModulo("b", "B", "b.dll", "B", "red"), null, null);
        var roto = new ModuloCargado("c", null, null, "falta manifiesto.json");

        // With no modules active, only the entry without a requirement shows. Once "red" is
        // active, the entry that requires it shows too. The entry without a manifest never shows.
        Assert.Equal([sinRequisito], CargadorDeModulos.Visibles([sinRequisito, conRequisito, roto], new HashSet<string>()));
        Assert.Equal([sinRequisito, conRequisito], CargadorDeModulos.Visibles([sinRequisito, conRequisito, roto], new HashSet<string> { "red" }));
    }

    [Fact]
    public void ElLectorRechazaLoQueNoEsUnObjetoYLeeElRequisito()
    {
        // A JSON array is not an object, so the reader throws.
        Assert.Throws<ManifiestoInvalidoException>(() => LectorManifiesto.Leer(Encoding.UTF8.GetBytes("[]")));
        Assert.Equal("red", LectorManifiesto.Leer(Encoding.UTF8.GetBytes(Manifiesto("x", requiere: "red"))).RequiereModuloActivo);
    }
}

public sealed class BusDeEventosTests
{
    [Fact]
    public void EntregaPorTipoAislaAlQueFallaYDaDeBaja()
    {
        // The first int subscriber always throws. The bus reports the event type and still
        // delivers to the other subscribers.
        var bus = new BusDeEventos();
        var recibidos = new List<string>();
        var errores = new List<Type>();
        bus.ErrorEnSuscriptor += (tipo, _) => errores.Add(tipo);
        bus.Suscribir<int>(_ => throw new InvalidOperationException("roto"));
        var baja = bus.Suscribir<int>(n => recibidos.Add("int " + n));
        bus.Suscribir<string>(s => recibidos.Add("texto " + s));

        bus.Publicar(1);
        bus.Publicar("hola");
        baja.Dispose();
        // After unsubscribing, 2 reaches only the throwing subscriber. That is why errors record
        // int twice and recibidos has no "int 2".
        bus.Publicar(2);

        Assert.Equal(["int 1", "texto hola"], recibidos);
        Assert.Equal([typeof(int), typeof(int)], errores);
    }
}

public sealed class LogicaNucleoTests
{
    /// <summary>
    /// The defaults describe a connected agent with protection on and a session open. Each call
    /// changes only the flags the check needs.
    /// </summary>
    private static EstadoAgenteActualizado Agente(bool conectado = true, bool? desactivada = false, bool eliminada = false,
        bool sinIdentidad = false, bool? sesion = true) =>
        new(conectado, MonitorActivo: true, SesionActivaConBackend: sesion, ProteccionDesactivada: desactivada, Mensaje: "",
            SinIdentidad: sinIdentidad, ProteccionEliminada: eliminada);

    [Fact]
    public void LaBandejaAvisaComoElPanel()
    {
        // A false first flag gives SinServicio. With the second flag set, the icon is Pausado even
        // under a threat. Threat and warning both give Alerta.
        Assert.Equal(IconoBandeja.SinServicio, EstadoBandeja.Calcular(false, false, EstadoEscudo.Ok));
        Assert.Equal(IconoBandeja.Pausado, EstadoBandeja.Calcular(true, true, EstadoEscudo.Amenaza));
        Assert.Equal(IconoBandeja.Alerta, EstadoBandeja.Calcular(true, false, EstadoEscudo.Amenaza));
        Assert.Equal(IconoBandeja.Alerta, EstadoBandeja.Calcular(true, false, EstadoEscudo.Advertencia));
        Assert.Equal(IconoBandeja.Protegido, EstadoBandeja.Calcular(true, false, EstadoEscudo.Ok));
        // Closing the window with SeguirEnBandeja hides it, unless the app is exiting.
        Assert.Equal(AccionAlCerrar.Ocultar, EstadoBandeja.AlCerrar(AlCerrarVentana.SeguirEnBandeja, saliendo: false));
        Assert.Equal(AccionAlCerrar.Cerrar, EstadoBandeja.AlCerrar(AlCerrarVentana.SeguirEnBandeja, saliendo: true));
    }

    [Fact]
    public void ElTooltipSigueAlEscaneoSoloMientrasEstaEnCurso()
    {
        Assert.Equal("SysaDex — Escaneo: contando archivos…",
            EstadoBandeja.Tooltip(IconoBandeja.Protegido, new AvanceEscaneo(FaseEscaneoManual.Contando, 0, 0, 0)));
        // 1 of 4 shows as 25 %. Once the scan is finished, the tooltip goes back to the icon's own
        // text.
        Assert.Equal("SysaDex — Escaneando… 25 % (1 de 4)",
            EstadoBandeja.Tooltip(IconoBandeja.Protegido, new AvanceEscaneo(FaseEscaneoManual.Escaneando, 1, 4, 0)));
        Assert.Equal("SysaDex — Protegido",
            EstadoBandeja.Tooltip(IconoBandeja.Protegido, new AvanceEscaneo(FaseEscaneoManual.Terminado, 4, 4, 0)));
    }

    [Fact]
    public void LaBarraDelEscaneoNoInventaPorcentajes()
    {
        // No fraction while idle or while the total is unknown. Terminado counts as 1 even with a
        // total of 0, and 2 of 4 gives 50.
        Assert.Null(TextosEscaneo.Fraccion(new AvanceEscaneo(FaseEscaneoManual.Ninguno, 0, 0, 0)));
        Assert.Null(TextosEscaneo.Fraccion(new AvanceEscaneo(FaseEscaneoManual.Escaneando, 5, 0, 0, TotalConocido: false)));
        Assert.Equal(1, TextosEscaneo.Fraccion(new AvanceEscaneo(FaseEscaneoManual.Terminado, 0, 0, 0)));
        Assert.Equal(50, TextosEscaneo.Porcentaje(new AvanceEscaneo(FaseEscaneoManual.Escaneando, 2, 4, 0)));
        // With the total unknown, the line uses the singular forms for a count of 1.
        Assert.Equal("Escaneando… 1 archivo revisado · 1 detección",
            TextosEscaneo.Linea(new AvanceEscaneo(FaseEscaneoManual.Escaneando, 1, 0, 1, TotalConocido: false)));
    }

    [Fact]
    public void FiltroDeCuarentenaOrdenaPorGravedadPorDefectoYBuscaSinTildes()
    {
        var ahora = new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc);
        IncidenteCuarentena I(string id, string gravedad, int diasAtras, string ruta = @"C:\x\a.exe") =>
            new(id, ruta, gravedad, "Firma", "REF-" + id, ahora.AddDays(-diasAtras));
        var items = new[] { I("1", "Bajo", 0), I("2", "Critico", 5), I("3", "Raro", 1), I("4", "Alto", 2, @"C:\Configuración\b.exe") };

        // The default order is by severity: Critico, Alto, Bajo, with the unknown "Raro" last.
        Assert.Equal(["2", "4", "1", "3"], FiltroCuarentena.Aplicar(items, new CriterioCuarentena(), ahora).Select(i => i.Id));
        // Newest first, by age in days 0, 1, 2 and 5.
        Assert.Equal(["1", "3", "4", "2"],
            FiltroCuarentena.Aplicar(items, new CriterioCuarentena(Orden: OrdenCuarentena.FechaDescendente), ahora).Select(i => i.Id));
        // The search ignores both case and accents.
        Assert.Equal(["4"], FiltroCuarentena.Aplicar(items, new CriterioCuarentena("CONFIGURACION"), ahora).Select(i => i.Id));
        // Dias: 1 keeps the items 0 and 1 day old. Order() is used because the check is about
        // which items remain, not their order.
        Assert.Equal(["1", "3"], FiltroCuarentena.Aplicar(items, new CriterioCuarentena(Dias: 1), ahora).Select(i => i.Id).Order());
    }

    [Fact]
    public void InicioEscalaPorAgenteAntesQuePorCuenta()
    {
        var amenaza = new EstadoCuentaActualizado(EstadoEscudo.Amenaza, 1, 2, "");
        var ok = new EstadoCuentaActualizado(EstadoEscudo.Ok, 1, 0, "");

        // Agent problems are checked before the account: a removed protection offers repair even
        // when the account reports a threat.
        Assert.True(EstadoInicio.Calcular(amenaza, Agente(conectado: false, eliminada: true), null).MostrarReparar);
        Assert.Equal("Sin conexión con el agente", EstadoInicio.Calcular(ok, Agente(conectado: false), null).Titulo);
        Assert.True(EstadoInicio.Calcular(ok, Agente(sinIdentidad: true), null).MostrarProtegerEquipo);
        // A count of 3 in the third argument raises an Ok account to Atencion. A session that is
        // not active does the same.
        Assert.Equal(NivelEscudo.Atencion, EstadoInicio.Calcular(ok, Agente(), 3).Nivel);
        Assert.Equal(NivelEscudo.Amenaza, EstadoInicio.Calcular(amenaza, Agente(), 0).Nivel);
        Assert.Equal(NivelEscudo.Ok, EstadoInicio.Calcular(ok, Agente(), 0).Nivel);
        Assert.Equal(NivelEscudo.Atencion, EstadoInicio.Calcular(ok, Agente(sesion: false), 0).Nivel);
        Assert.Equal(NivelEscudo.Ok, EstadoInicio.CalcularEstacion(Agente()).Nivel);
        Assert.Equal("Protección desactivada temporalmente", EstadoInicio.CalcularEstacion(Agente(desactivada: true)).Titulo);
    }

    [Fact]
    public void LosTextosLegalesIncrustadosSeRepartenEnApartados()
    {
        foreach (var recurso in new[] { TextosLegales.Terminos, TextosLegales.Privacidad })
        {
            var bloques = TextosLegales.Bloques(TextosLegales.Leer(recurso));
            // No markdown heading marks, rules or table separators may be left in any block of
            // either embedded text.
            Assert.DoesNotContain(bloques, b => b.Texto.StartsWith('#') || b.Texto.Contains("---") || b.Texto.Contains(":--"));
            Assert.NotEmpty(TextosLegales.Apartados(bloques));
        }

        // The top-level title and its preamble belong to no section. A "##" heading becomes the
        // group for the "###" headings under it.
        var apartados = TextosLegales.Apartados(TextosLegales.Bloques(
            "# Título\nPreámbulo\n## Uno\nTexto\n## Dos\nIntro\n### 2.1\n* **punto**\n### 2.2\n| Dato | Uso |\n"));
        Assert.Equal([(null, "Uno"), ("Dos", "Dos"), ("Dos", "2.1"), ("Dos", "2.2")], apartados.Select(a => (a.Grupo, a.Titulo)));
        Assert.Equal([TipoBloqueLegal.Parrafo, TipoBloqueLegal.Parrafo], apartados[0].Bloques.Select(b => b.Tipo));
        Assert.Equal(new BloqueLegal(TipoBloqueLegal.Vineta, "punto"), apartados[2].Bloques.Single());
        // A table row becomes "first: second" text. The bullet loses its markers and its bold.
        Assert.Equal("Dato: Uso", apartados[3].Bloques.Single().Texto);
    }
}
