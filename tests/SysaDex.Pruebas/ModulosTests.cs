using System.IO;
using SysaDex.Gui.Nucleo;
using SysaDex.Modulo.MonitorRed;

namespace SysaDex.Pruebas;

/// <summary>Los tres módulos de verdad, tal como salen de la compilación en <c>modulos/</c>.</summary>
public sealed class ModulosTests
{
    [Fact]
    public void LaCarpetaModulosCargaLosTresModulos()
    {
        // La misma carpeta que abre MainWindow: modulos/ junto al ejecutable.
        var cargados = CargadorDeModulos.CargarTodos(Path.Combine(AppContext.BaseDirectory, "modulos"));

        Assert.Equal(["ayuda", "cuarentena", "monitor_red"], cargados.Select(m => m.Manifiesto!.Id));
        Assert.Equal(["Ayuda", "Cuarentena", "Monitor de Red"], cargados.Select(m => m.Manifiesto!.NombreVisible));
        // Ninguno pide otro módulo activo: con ninguno activo, como los pide MainWindow, se ven los tres.
        Assert.Equal(cargados, CargadorDeModulos.Visibles(cargados, new HashSet<string>()));
        // The module types are WPF views, so they only load on Windows.
        if (OperatingSystem.IsWindows())
        {
            Assert.All(cargados, m => Assert.Null(m.Error));
            Assert.All(cargados, m => Assert.IsAssignableFrom<IModulo>(m.Instancia));
        }
        else
        {
            // Fuera de Windows no hay WPF: el ensamblado de cada módulo se encuentra y se carga,
            // pero su tipo (una vista WPF) no se puede resolver.
            Assert.All(cargados, m => Assert.Equal("no existe el tipo " + m.Manifiesto!.Tipo, m.Error));
        }
    }

    /// <summary>
    /// A fixed instant, so "hace 5 min" and "hace 2 h" do not depend on the clock.
    /// </summary>
    private static readonly DateTime Ahora = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    private static readonly EquipoRed Portatil = new(
        "3f9a2c7e-51b0-4d6e-9a1f-0c2b7d8e4f61", "Portátil de Ana", "Estacion", "Activo", "Windows 11 Pro",
        Ahora.AddMinutes(-5), VersionAgente: "1.4.2");

    // FichaEquipo cuenta el tiempo con el de ModuloMonitorRed, una clase de WPF: solo carga en Windows.
    [SoloEnWindows]
    public void FichaSinDetalleTodaviaDiceCargando()
    {
        var ficha = FichaEquipo.Construir(Portatil, null, Ahora);

        // Without detail, every field that comes from the detail reads "cargando…". The last
        // contact comes from the device itself: 5 minutes before Ahora.
        Assert.Equal(
            ["Protección: cargando…", "Versión del agente: cargando…", "Último contacto: hace 5 min", "Incidentes (30 días): cargando…"],
            ficha.Resumen.Select(d => d.Etiqueta + ": " + d.Valor));
        var equipo = ficha.Grupos[0].Datos;
        Assert.Equal("Estación", equipo.Single(d => d.Etiqueta == "Rol").Valor);
        // The identifier is shortened to its first 8 and last 4 characters.
        Assert.Equal("3f9a2c7e…4f61", equipo.Single(d => d.Etiqueta == "Identificador").Valor);
        // With no detail there is no report time, so the closing text is empty.
        Assert.Equal("", ficha.Cierre);
    }

    [SoloEnWindows]
    public void FichaConAgenteDesactualizadoLoAvisa()
    {
        // 1.4.2 frente a 1.10.0: la comparación es por números, no por texto.
        var detalle = new DetalleEquipoActualizado(
            Portatil.Hwid, Ahora.AddDays(-30), null, 2, null!,
            VersionAgente: "1.4.2", ProteccionActiva: true, IpLocal: "192.168.1.20",
            EstadoReportadoEn: Ahora.AddHours(-2), VersionVigente: "1.10.0");

        var ficha = FichaEquipo.Construir(Portatil, detalle, Ahora);

        var agente = ficha.Resumen.Single(d => d.Etiqueta == "Versión del agente");
        Assert.Equal("v1.4.2 (hay una más nueva: v1.10.0)", agente.Valor);
        Assert.Equal(TonoDato.Aviso, agente.Tono);
        Assert.Equal(TonoDato.Bien, ficha.Resumen.Single(d => d.Etiqueta == "Protección").Tono);
        var red = ficha.Grupos.Single(g => g.Titulo == "Red").Datos;
        Assert.Equal(["192.168.1.20", "Sin reporte del agente todavía"], red.Take(2).Select(d => d.Valor));
        // The report time, 2 hours before Ahora, leads the closing text, followed by the
        // signatures note.
        Assert.Equal("Último reporte del agente: hace 2 h. " + FichaEquipo.NotaFirmas, ficha.Cierre);
    }
}

/// <summary>Una prueba que toca tipos de WPF: fuera de Windows no hay WPF que cargar y se salta.</summary>
public sealed class SoloEnWindowsAttribute : FactAttribute
{
    public SoloEnWindowsAttribute()
    {
        // Skip is set in the constructor, so every test carrying the attribute is skipped outside
        // Windows.
        if (!OperatingSystem.IsWindows())
            Skip = "WPF solo existe en Windows";
    }
}
