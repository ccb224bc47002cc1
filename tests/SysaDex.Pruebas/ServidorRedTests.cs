/*
 * Runs the console's account-network operations through the real API clients against the simulated
 * server from EntornoServidor, with a fresh server for each test through IDisposable. What device
 * agents would do, such as reporting detections and network alerts, joining with a code or asking
 * for reviews, the test injects directly on the server object. It then checks the outcome through
 * the clients. Every sensitive action first obtains a reauthentication token for its own named
 * action through ReauthAsync.
 */
using System.Security.Cryptography;
using System.Text;
using SysaDex.Gui.Api;
using SysaDex.Gui.Ipc;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Pruebas;

/// <summary>
/// Los trabajos de la consola sobre la red de la cuenta contra el backend simulado, por los clientes
/// reales: cuarentena, exclusiones, políticas, equipos, incidentes y alertas, vinculación,
/// revisiones de las Estaciones, tickets y avisos. Lo que hacen los agentes de los equipos lo pone
/// la prueba en el servidor.
/// </summary>
public sealed class ServidorRedTests : IDisposable
{
    private readonly EntornoServidor _e = new();

    public void Dispose() => _e.Dispose();

    /// <summary>
    /// Lowercase hex SHA-256 of the path's UTF-8 bytes, 64 characters; the same path always gives
    /// the same value, so a hash exclusion can target a detection made earlier.
    /// </summary>
    private static string Huella(string ruta) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ruta))).ToLowerInvariant();

    /// <summary>
    /// Injects a detection as an agent would and returns its id; the null-forgiving operator
    /// assumes the server accepted the report.
    /// </summary>
    private string Detectar(string hwid, string ruta, string gravedad = "Alto") =>
        _e.Servidor.ReportarDeteccion(hwid, ruta, Huella(ruta), gravedad)!;

    /// <summary>Una cuenta con la prueba gratuita y un equipo vinculado.</summary>
    private async Task<TokenAlmacenado> CuentaConEquipoAsync()
    {
        // The trial starts before the device is linked; SuscripcionPruebaYPago shows the trial
        // only becomes active once a device is linked.
        var token = await _e.CuentaAsync();
        using var suscripcion = new SuscripcionClient(_e.Url, token);
        await suscripcion.EmpezarPruebaAsync();
        await _e.EquipoAsync(token, "HW-1");
        return token;
    }

    [Fact]
    public async Task CuarentenaListarRestaurarYEliminarUnoYVarios()
    {
        var token = await CuentaConEquipoAsync();
        // Four detections with distinct paths, giving four distinct ids.
        var ids = Enumerable.Range(1, 4).Select(i => Detectar("HW-1", $@"C:\Descargas\programa{i}.exe")).ToList();
        using var cuarentena = new CuarentenaClient(_e.Url, token);
        Assert.Equal(4, (await cuarentena.ListarAsync()).Items.Count);

        Assert.True((await cuarentena.RestaurarAsync(ids[0], await _e.ReauthAsync(token, "restaurar_cuarentena"))).Ok);
        Assert.True((await cuarentena.EliminarAsync(ids[1], await _e.ReauthAsync(token, "eliminar_cuarentena"))).Ok);
        // ids[0] was already restored above, so of the two only ids[2] is done: 1 done, 1 skipped.
        var restaurados = await cuarentena.RestaurarLoteAsync(new[] { ids[0], ids[2] }, await _e.ReauthAsync(token, "restaurar_cuarentena_lote"));
        Assert.Equal((true, 1, 1), (restaurados.Exito, restaurados.Hechos, restaurados.Omitidos));
        var eliminados = await cuarentena.EliminarLoteAsync(new[] { ids[3] }, await _e.ReauthAsync(token, "eliminar_cuarentena_lote"));
        Assert.Equal(1, eliminados.Hechos);

        // 1 restored, 1 deleted, 1 batch-restored and 1 batch-deleted, so nothing remains.
        Assert.Empty((await cuarentena.ListarAsync()).Items);
    }

    [Fact]
    public async Task EstadoDeLaCuentaDesdeLaCuarentenaYLosEquipos()
    {
        var token = await CuentaConEquipoAsync();
        // A single Medium detection is expected to move the shield to the warning state.
        Detectar("HW-1", @"C:\Descargas\dudoso.exe", "Medio");
        using var panel = new PanelClient(_e.Url, token);

        var estado = await panel.ObtenerEstadoAsync();

        Assert.Equal(EstadoEscudo.Advertencia, estado.Estado);
    }

    [Fact]
    public async Task ExclusionQueCubreUnaAmenazaPideConfirmacion()
    {
        var token = await CuentaConEquipoAsync();
        var ruta = @"C:\Herramientas\mio.exe";
        Detectar("HW-1", ruta);
        using var configuracion = new ConfiguracionClient(_e.Url, token);
        var permiso = await _e.ReauthAsync(token, "anadir_exclusion");

        // The hash matches the detection above, so the request without confirmation is held back
        // and adds nothing; only the confirmed retry succeeds.
        var sinConfirmar = await configuracion.AnadirExclusionConfirmableAsync("Hash", Huella(ruta), "", permiso, false);
        Assert.True(sinConfirmar.RequiereConfirmacion);
        Assert.False(sinConfirmar.Exito);
        Assert.True((await configuracion.AnadirExclusionConfirmableAsync("Hash", Huella(ruta), "", permiso, true)).Exito);

        var exclusion = Assert.Single((await configuracion.ObtenerAsync()).Exclusiones!);
        // Removal needs its own reauth action, distinct from the one used to add the exclusion.
        Assert.True((await configuracion.EliminarExclusionAsync(exclusion.Id, await _e.ReauthAsync(token, "quitar_exclusion"))).Ok);
        Assert.Empty((await configuracion.ObtenerAsync()).Exclusiones!);
    }

    [Fact]
    public async Task PoliticasLeerYGuardar()
    {
        // Policies need no device or plan, only a session.
        using var configuracion = new ConfiguracionClient(_e.Url, await _e.CuentaAsync());
        // Only the mode name, the first element of the tuple, is sent and compared.
        var (modo, _) = TextosConfiguracion.Modos[1];

        Assert.True((await configuracion.GuardarPoliticasAsync(modo, TextosConfiguracion.Niveles[2])).Ok);

        var leida = await configuracion.ObtenerAsync();
        Assert.Null(leida.Error);
        Assert.Equal((modo, TextosConfiguracion.Niveles[2]), (leida.ModoOperacion, leida.NivelHeuristico));
    }

    [Fact]
    public async Task EquipoRenombrarRevocarRestaurarDetalleYDesvincular()
    {
        var token = await CuentaConEquipoAsync();
        using var red = new RedClient(_e.Url, token);

        Assert.True((await red.RenombrarAsync("HW-1", "Oficina", await _e.ReauthAsync(token, "renombrar_equipo"))).ok);
        Assert.True((await red.RevocarAsync("HW-1", await _e.ReauthAsync(token, "revocar_acceso"))).ok);
        // Revoking keeps the device in the list, now shown as blocked and carrying the new name.
        var revocado = Assert.Single((await red.ListarEquiposAsync()).Items);
        Assert.Equal(("Oficina", "Bloqueado"), (revocado.NombrePc, revocado.Estado));
        Assert.True((await red.RestaurarAsync("HW-1", await _e.ReauthAsync(token, "restaurar_acceso"))).ok);
        Assert.Equal("Activo", Assert.Single((await red.ListarEquiposAsync()).Items).Estado);

        var detalle = await red.ObtenerDetalleAsync("HW-1");
        Assert.Equal(("HW-1", null), (detalle.Hwid, detalle.Error));
        Assert.NotNull(detalle.VinculadoEn);

        Assert.True((await red.DesvincularAsync("HW-1", await _e.ReauthAsync(token, "desvincular_equipo"))).ok);
        Assert.Empty((await red.ListarEquiposAsync()).Items);
        // After unlinking, the detail still echoes the hwid but carries an error.
        var desvinculado = await red.ObtenerDetalleAsync("HW-1");
        Assert.Equal("HW-1", desvinculado.Hwid);
        Assert.NotNull(desvinculado.Error);
    }

    [Fact]
    public async Task IncidentesYAlertasDeTodosODeUnEquipo()
    {
        var token = await _e.CuentaAsync();
        await _e.PagarAsync(token);
        await _e.EquipoAsync(token, "HW-1");
        await _e.EquipoAsync(token, "HW-2", "Sobremesa");
        // Two detections on HW-1 and one on HW-2, so 3 in all and 2 for HW-1.
        Detectar("HW-1", @"C:\a.exe");
        Detectar("HW-1", @"C:\b.exe");
        Detectar("HW-2", @"C:\c.exe");
        _e.Servidor.ReportarAlertaRed("HW-2", "navegador.exe", "203.0.113.7", 4444);
        using var red = new RedClient(_e.Url, token);

        // An empty hwid lists the incidents of every device.
        Assert.Equal(3, (await red.ListarIncidentesAsync("", 1)).Total);
        // With one item per page, Total still counts every HW-1 incident (2) while the page holds
        // only one.
        var deUno = await red.ListarIncidentesAsync("HW-1", 1, porPagina: 1);
        Assert.Equal((2, "HW-1"), (deUno.Total, Assert.Single(deUno.Items).EquipoHwid));
        // The only network alert belongs to HW-2.
        Assert.Equal(0, (await red.ListarAlertasRedAsync("HW-1", 1)).Total);
        var alerta = Assert.Single((await red.ListarAlertasRedAsync("HW-2", 1)).Items);
        Assert.Equal(("navegador.exe", 4444), (alerta.Proceso, alerta.PuertoDestino));
    }

    [Fact]
    public async Task CodigoDeVinculacionYSolicitudesDeUnion()
    {
        var token = await _e.CuentaAsync();
        using var red = new RedClient(_e.Url, token);
        using var suscripcion = new SuscripcionClient(_e.Url, token);
        await suscripcion.EmpezarPruebaAsync();

        var codigo = await red.GenerarCodigoAsync();
        // The generated code must pass the check in ValidacionEstacion and expire in the future.
        Assert.True(ValidacionEstacion.TryNormalizarCodigo(codigo.Codigo!, out _));
        Assert.True(codigo.ExpiraEn > DateTime.UtcNow);
        // Two agents join with the same code, leaving two pending requests.
        var portatil = _e.Servidor.UnirEquipo(codigo.Codigo!, "HW-1", "Portátil")!;
        var sobremesa = _e.Servidor.UnirEquipo(codigo.Codigo!, "HW-2", "Sobremesa")!;
        Assert.Equal(2, (await red.ListarSolicitudesAsync()).Items.Count);

        Assert.True((await red.AprobarSolicitudAsync(portatil, await _e.ReauthAsync(token, "aprobar_equipo"))).ok);
        // Rejecting needs no reauth token, unlike approving.
        Assert.True((await red.RechazarSolicitudAsync(sobremesa)).ok);

        Assert.Empty((await red.ListarSolicitudesAsync()).Items);
        // Only the approved HW-1 becomes a device.
        Assert.Equal("HW-1", Assert.Single((await red.ListarEquiposAsync()).Items).Hwid);
    }

    [Fact]
    public async Task RevisionesPedidasPorLasEstaciones()
    {
        var token = await CuentaConEquipoAsync();
        // Each review wraps a fresh detection id, and the returned review ids drive the approve
        // and reject calls.
        var restaurar = _e.Servidor.PedirRevision(Detectar("HW-1", @"C:\Docs\factura.pdf.exe"), "Restauracion")!;
        var eliminar = _e.Servidor.PedirRevision(Detectar("HW-1", @"C:\Docs\otro.exe"), "Eliminacion")!;
        using var red = new RedClient(_e.Url, token);
        var pendientes = await red.ListarRevisionesAsync();
        // Sorted so the comparison does not depend on the order of the list.
        Assert.Equal(new[] { "Eliminacion", "Restauracion" }, pendientes.Items.Select(r => r.Tipo).Order());
        // Portátil is the default name EquipoAsync gives the device.
        Assert.All(pendientes.Items, r => Assert.Equal("Portátil", r.NombrePc));

        Assert.True((await red.AprobarRevisionAsync(restaurar, "Restauracion", await _e.ReauthAsync(token, "aprobar_restauracion"))).ok);
        Assert.True((await red.RechazarRevisionAsync(eliminar)).ok);
        Assert.Empty((await red.ListarRevisionesAsync()).Items);
        // A placeholder permission is passed here, and the expected failure concerns the unknown
        // type.
        Assert.Equal((false, "Tipo de solicitud desconocido."), await red.AprobarRevisionAsync(restaurar, "Otra", "sin-permiso"));
    }

    [Fact]
    public async Task TicketsDeSoporte()
    {
        using var ayuda = new AyudaClient(_e.Url, await _e.CuentaAsync());

        var (exito, mensaje) = await ayuda.CrearTicketAsync("Duda", "¿Cómo excluyo una carpeta?");

        Assert.True(exito);
        var ticket = Assert.Single((await ayuda.ListarAsync()).Items);
        // The confirmation message contains the case identifier of the listed ticket.
        Assert.Contains(ticket.Caso, mensaje);
        Assert.Equal("Duda", ticket.Tema);
    }

    [Fact]
    public async Task AvisosGeneralesYDeLaCuenta()
    {
        var token = await _e.CuentaAsync();
        // A general notice is published on the server; account notices come from the account's own
        // activity.
        _e.Servidor.PublicarAviso("sistema", "Mantenimiento", "El domingo a las 3:00 UTC.", "abrir_actualizaciones");
        using var avisos = new AvisosClient(_e.Url, token);

        var recibidos = await avisos.ObtenerAsync();

        Assert.Equal("Mantenimiento", Assert.Single(recibidos.Generales).Titulo);
        // The sign-in done by CuentaAsync is expected to leave a new-login notice on the account.
        Assert.Contains(recibidos.Cuenta, a => a.Tipo == "login_nuevo");
    }
}
