using SysaDex.Gui;

namespace SysaDex.Pruebas;

/// <summary>La lista de «creo que es seguro» de la Estación (<see cref="LiberacionesEstacion"/>).</summary>
public sealed class AppTests
{
    /// <summary>
    /// A fixed UTC instant, so the results never depend on the machine's clock.
    /// </summary>
    private static readonly DateTime Ahora = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void LoGuardadoSeLeeIgual()
    {
        var pendientes = new List<LiberacionesEstacion.Pendiente>
        {
            new(@"C:\Users\Ana\Descargas\informe año.pdf", Ahora),
            new(@"D:\Programas\herramienta.exe", Ahora.AddMinutes(-3)),
        };

        // The round trip has to keep paths with spaces and non-ASCII characters exactly as
        // written.
        Assert.Equal(pendientes, LiberacionesEstacion.Leer(LiberacionesEstacion.Serializar(pendientes)));
    }

    [Fact]
    public void LasLineasQueNoSeEntiendenSeSaltan()
    {
        string buena = LiberacionesEstacion.Serializar([new(@"C:\a.exe", Ahora)]);
        // Three unreadable lines come before the good one: one with no tab, one with a bad date,
        // and one with a date and an empty path. The line endings mix \r\n and \n.
        string texto = "basura\r\nno-es-fecha\tC:\\b.exe\n" + Ahora.ToString("o") + "\t\n" + buena;

        Assert.Equal([new LiberacionesEstacion.Pendiente(@"C:\a.exe", Ahora)], LiberacionesEstacion.Leer(texto));
    }

    [Fact]
    public void CaducaPasadoElPlazo()
    {
        var p = new LiberacionesEstacion.Pendiente(@"C:\a.exe", Ahora);

        // An entry is still valid at exactly Plazo and expires one second after it.
        Assert.False(LiberacionesEstacion.Caducada(p, Ahora + LiberacionesEstacion.Plazo));
        Assert.True(LiberacionesEstacion.Caducada(p, Ahora + LiberacionesEstacion.Plazo + TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void EmparejaLaMismaRutaMasRecienteSinMirarMayusculas()
    {
        var p = new LiberacionesEstacion.Pendiente(@"C:\Datos\a.exe", Ahora);
        var cuarentena = new List<LiberacionesEstacion.EnCuarentena>
        {
            new("otra", @"C:\Datos\b.exe", Ahora),
            new("vieja", @"C:\Datos\a.exe", Ahora.AddHours(-2)),
            new("nueva", @"c:\datos\A.EXE", Ahora.AddMinutes(-30)),
        };

        // The path comparison ignores case. Of the two matches, the more recent one wins.
        Assert.Equal("nueva", LiberacionesEstacion.Emparejar(cuarentena, p));
    }

    [Fact]
    public void UnArchivoDetectadoAntesDelPlazoNoEsElDeLaPeticion()
    {
        var p = new LiberacionesEstacion.Pendiente(@"C:\Datos\a.exe", Ahora);
        var cuarentena = new List<LiberacionesEstacion.EnCuarentena>
        {
            new("de-antes", @"C:\Datos\a.exe", Ahora - LiberacionesEstacion.Plazo - TimeSpan.FromMinutes(1)),
        };

        // A file detected more than Plazo before the request is not matched to it.
        Assert.Null(LiberacionesEstacion.Emparejar(cuarentena, p));
    }
}
