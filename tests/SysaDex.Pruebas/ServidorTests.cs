/*
 * Holds the shared setup for the server-backed tests, plus the account tests that use it.
 * EntornoServidor starts the simulated server on a free loopback port, keeps one AuthClient
 * against it, and reads back the codes the server records as emailed. Those codes are how
 * registration, sign-in and reauthentication steps get completed without a mailbox. Its helpers
 * build on each other in order: RegistrarAsync, then SesionAsync, then CuentaAsync, with
 * ReauthAsync, PagarAsync and EquipoAsync layered on the resulting token. ServidorTests creates
 * one environment per test and disposes it, server included.
 */
using System.Net;
using System.Net.Sockets;
using SysaDex.Gui.Api;
using SysaDex.Gui.Auth;
using SysaDex.Gui.Ipc;
using SysaDex.Gui.Nucleo;
using SysaDex.Simulado;

namespace SysaDex.Pruebas;

/// <summary>
/// El stand-in del backend en un puerto libre de loopback, y lo que casi todas las pruebas necesitan
/// antes de su trabajo, hecho con los clientes del programa: una cuenta con sesión, el permiso de
/// reautenticación de una acción y un equipo vinculado.
/// </summary>
internal sealed class EntornoServidor : IDisposable
{
    public const string Correo = "ana@ejemplo.com";
    public const string Clave = "clave12345";

    public EntornoServidor()
    {
        // Whatever the server writes to its TextWriter goes to TextWriter.Null and is dropped.
        Servidor = new ServidorSimulado(PuertoLibre(), TextWriter.Null);
        Servidor.Iniciar();
        // One AuthClient, shared by every helper and test and disposed with the environment.
        Auth = new AuthClient(Url);
    }

    /// <summary>Un puerto de loopback que nadie escucha ahora.</summary>
    public static int PuertoLibre()
    {
        // Port 0 makes the operating system pick an unused port; the listener is stopped at once
        // so the caller can bind that port.
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        var puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        return puerto;
    }

    public ServidorSimulado Servidor { get; }

    public AuthClient Auth { get; }

    public Uri Url => Servidor.UrlBase;

    public void Dispose()
    {
        // The client goes first, then the server it points at.
        Auth.Dispose();
        Servidor.Dispose();
    }

    /// <summary>El último código que el servidor "envió" a ese correo.</summary>
    public string UltimoCodigo(string correo = Correo) => Servidor.Correos.Last(c => c.Para == correo).Codigo;

    /// <summary>Otro código de 6 dígitos, que no es el bueno.</summary>
    public static string Otro(string codigo) => codigo == "000000" ? "111111" : "000000";

    public async Task RegistrarAsync(string correo = Correo)
    {
        // The username is the part of the address before the at sign.
        await Auth.RegistrarAsync(correo.Split('@')[0], correo, Clave, true, true);
        // Verification uses the most recent code the server recorded for that address.
        await Auth.VerificarCorreoAsync(correo, UltimoCodigo(correo));
    }

    /// <summary>Registra y verifica la cuenta e inicia sesión con el código que llega al correo.</summary>
    public async Task<ResultadoLogin> SesionAsync(string correo = Correo)
    {
        await RegistrarAsync(correo);
        // The first attempt, without a code, only makes the server send the email code; the second
        // one completes sign-in with it.
        await Auth.IniciarSesionAsync(correo, Clave);
        // The arguments after the password, as the calls in this file use them: authenticator
        // code, backup code, email code.
        return await Auth.IniciarSesionAsync(correo, Clave, "", "", UltimoCodigo(correo));
    }

    /// <summary>
    /// Only the access token is kept; the session's refresh token is dropped.
    /// </summary>
    public async Task<TokenAlmacenado> CuentaAsync(string correo = Correo) => new((await SesionAsync(correo)).AccessToken);

    /// <summary>El permiso de una acción sensible en una cuenta sin app autenticadora: el código por correo.</summary>
    public async Task<string> ReauthAsync(TokenAlmacenado token, string accion, string correo = Correo)
    {
        using var reauth = new ReauthClient(Url, token);
        await reauth.PedirCodigoPorCorreoAsync(accion);
        // An empty authenticator code plus the emailed code; the resulting token is the permission
        // for that single named action.
        return (await reauth.ConfirmarAsync(accion, "", UltimoCodigo(correo))).ReauthToken!;
    }

    /// <summary>Paga un plan: el enlace del checkout y, como haría la pasarela, la confirmación del cobro.</summary>
    public async Task PagarAsync(TokenAlmacenado token, string plan = "Personal")
    {
        using var suscripcion = new SuscripcionClient(Url, token);
        await suscripcion.CrearEnlaceDePagoAsync(plan, TextosSuscripcion.PeriodoMensual);
        // The charge is confirmed for the default address, not for the account behind the token.
        Servidor.ConfirmarCobro(Correo);
    }

    /// <summary>Vincula un equipo como lo hace el programa: código, solicitud de su agente y aprobación.</summary>
    public async Task<string> EquipoAsync(TokenAlmacenado token, string hwid, string nombre = "Portátil")
    {
        using var red = new RedClient(Url, token);
        var codigo = await red.GenerarCodigoAsync();
        // The server plays the agent joining with the code, and the returned request id is then
        // approved with a fresh reauth token.
        var solicitud = Servidor.UnirEquipo(codigo.Codigo!, hwid, nombre)!;
        await red.AprobarSolicitudAsync(solicitud, await ReauthAsync(token, "aprobar_equipo"));
        // Returns the hwid it was given, so callers can use it inline.
        return hwid;
    }
}

/// <summary>
/// Los trabajos de la cuenta del programa contra el backend simulado, por sus clientes reales:
/// acceso, recuperación, sesión, reautenticación, suscripción, y el manejador de autenticación y reintento.
/// </summary>
public sealed class ServidorTests : IDisposable
{
    private readonly EntornoServidor _e = new();

    public void Dispose() => _e.Dispose();

    [Fact]
    public async Task RegistrarYVerificarElCorreo()
    {
        // A short password is rejected with its error code before any account exists.
        Assert.Equal("PASSWORD_INVALIDA", (await _e.Auth.RegistrarAsync("ana", EntornoServidor.Correo, "corta", true, true)).Codigo);

        Assert.True((await _e.Auth.RegistrarAsync("ana", EntornoServidor.Correo, EntornoServidor.Clave, true, true)).Exito);
        // Sign-in is refused while the address is unverified.
        Assert.False((await _e.Auth.IniciarSesionAsync(EntornoServidor.Correo, EntornoServidor.Clave)).Exito);
        // Otro gives a six-digit code that differs from the real one.
        Assert.False((await _e.Auth.VerificarCorreoAsync(EntornoServidor.Correo, EntornoServidor.Otro(_e.UltimoCodigo()))).Exito);
        Assert.True((await _e.Auth.ReenviarCodigoAsync(EntornoServidor.Correo)).Exito);
        // After the resend, the latest recorded code is the resent one, and it verifies.
        Assert.True((await _e.Auth.VerificarCorreoAsync(EntornoServidor.Correo, _e.UltimoCodigo())).Exito);

        // Once the address is verified, the password leads to the email-code step instead of a
        // token.
        Assert.NotNull((await _e.Auth.IniciarSesionAsync(EntornoServidor.Correo, EntornoServidor.Clave)).CodigoCorreo);
    }

    [Fact]
    public async Task IniciarSesionConElCodigoDelCorreo()
    {
        await _e.RegistrarAsync();

        var pedido = await _e.Auth.IniciarSesionAsync(EntornoServidor.Correo, EntornoServidor.Clave);
        // The address comes back masked.
        Assert.Equal("a…@ejemplo.com", pedido.CodigoCorreo!.Correo);
        // The resend wait is at least one second and never longer than the lifetime of the code.
        Assert.InRange(pedido.CodigoCorreo.ReenvioEnSegundos, 1, pedido.CodigoCorreo.VenceEnSegundos);
        var mal = await _e.Auth.IniciarSesionAsync(EntornoServidor.Correo, EntornoServidor.Clave, "", "", EntornoServidor.Otro(_e.UltimoCodigo()));
        Assert.False(mal.Exito);
        // A wrong code fails without starting a new email-code step.
        Assert.Null(mal.CodigoCorreo);

        var bien = await _e.Auth.IniciarSesionAsync(EntornoServidor.Correo, EntornoServidor.Clave, "", "", _e.UltimoCodigo());
        Assert.True(bien.Exito);
        Assert.True(ValidacionPrincipal.TokenPlausible(bien.AccessToken!));
        // The access token must look plausible and last more than a minute.
        Assert.True(bien.ExpiraEnSegundos > 60);
    }

    [Fact]
    public async Task IniciarSesionConElSegundoFactor()
    {
        using var mfa = new MfaClient(_e.Url, await _e.CuentaAsync());
        // The secret is the third element of the activation tuple, and confirming with the current
        // TOTP code turns MFA on.
        var (_, _, secreto, _) = await mfa.ActivarAsync();
        Assert.True((await mfa.ConfirmarAsync(Totp.Codigo(secreto!, DateTime.UtcNow))).ok);
        Assert.True((await mfa.ObtenerPerfilAsync()).MfaHabilitado);

        // With MFA on, the password alone asks for the authenticator code.
        Assert.True((await _e.Auth.IniciarSesionAsync(EntornoServidor.Correo, EntornoServidor.Clave)).RequiereCodigoMfa);
        var totp = Totp.Codigo(secreto!, DateTime.UtcNow);
        // The TOTP code in third position completes sign-in and yields a refresh token.
        var res = await _e.Auth.IniciarSesionAsync(EntornoServidor.Correo, EntornoServidor.Clave, totp);
        Assert.True(res.Exito);
        Assert.NotNull(res.RefreshToken);
    }

    [Fact]
    public async Task UnaClaveIncorrectaTraeElCodigoDeCredenciales()
    {
        await _e.RegistrarAsync();

        var res = await _e.Auth.IniciarSesionAsync(EntornoServidor.Correo, "otraclave99");

        Assert.False(res.Exito);
        Assert.Equal(TextosAcceso.CodigoCredencialesInvalidas, res.Codigo);
        // Starting from 0 failures, an invalid-credentials code counts as one more.
        Assert.Equal(1, TextosAcceso.FallosTrasIntento(0, res.Codigo));
    }

    [Fact]
    public async Task RecuperarLaContrasena()
    {
        await _e.RegistrarAsync();
        Assert.True((await _e.Auth.PedirRecuperacionAsync(EntornoServidor.Correo)).Exito);
        var codigo = _e.UltimoCodigo();

        Assert.Equal(PasoRecuperacion.CodigoInvalido,
            (await _e.Auth.VerificarRecuperacionAsync(EntornoServidor.Correo, EntornoServidor.Otro(codigo), "")).Paso);
        // Verifying does not use up the code, since the same code is used again below to reset.
        Assert.Equal(PasoRecuperacion.Listo, (await _e.Auth.VerificarRecuperacionAsync(EntornoServidor.Correo, codigo, "")).Paso);
        // Resetting to the current password is refused as reused.
        Assert.Equal(PasoRecuperacion.ContrasenaReutilizada,
            (await _e.Auth.RestablecerAsync(EntornoServidor.Correo, codigo, EntornoServidor.Clave, "")).Paso);
        Assert.Equal(PasoRecuperacion.Listo, (await _e.Auth.RestablecerAsync(EntornoServidor.Correo, codigo, "nueva12345", "")).Paso);

        // Only the new password works afterwards.
        Assert.Equal(TextosAcceso.CodigoCredencialesInvalidas,
            (await _e.Auth.IniciarSesionAsync(EntornoServidor.Correo, EntornoServidor.Clave)).Codigo);
        Assert.NotNull((await _e.Auth.IniciarSesionAsync(EntornoServidor.Correo, "nueva12345")).CodigoCorreo);
    }

    [Fact]
    public async Task RenovarLaSesionYCerrarla()
    {
        var login = await _e.SesionAsync();

        var renovada = await _e.Auth.RefrescarAsync(login.RefreshToken!, CancellationToken.None);
        Assert.True(renovada.Exito);
        // The first refresh token is refused the second time, as a rejection rather than a network
        // error.
        var usada = await _e.Auth.RefrescarAsync(login.RefreshToken!, CancellationToken.None);
        Assert.False(usada.Exito || usada.ErrorDeRed);

        var token = new TokenAlmacenado(renovada.AccessToken);
        using var mfa = new MfaClient(_e.Url, token);
        Assert.Null((await mfa.ObtenerPerfilAsync()).Error);
        // Logging out invalidates this access token and, as the last check shows, the refresh
        // token issued with it.
        await _e.Auth.CerrarSesionAsync(token.AccessToken, CancellationToken.None);
        Assert.NotNull((await mfa.ObtenerPerfilAsync()).Error);
        Assert.False((await _e.Auth.RefrescarAsync(renovada.RefreshToken!, CancellationToken.None)).Exito);
    }

    [Fact]
    public async Task RenovarSinServidorEsUnErrorDeRedYNoUnRechazo()
    {
        var login = await _e.SesionAsync();
        // Stopping the server mid-test leaves the client nothing to reach; the environment's
        // Dispose disposes it again at the end.
        _e.Servidor.Dispose();

        var res = await _e.Auth.RefrescarAsync(login.RefreshToken!, CancellationToken.None);

        Assert.False(res.Exito);
        // An unreachable server must be flagged as a network error, so a caller can tell it apart
        // from a refused token.
        Assert.True(res.ErrorDeRed);
    }

    [Fact]
    public async Task ReautenticarConLaAppYConElCorreo()
    {
        var token = await _e.CuentaAsync();
        using var mfa = new MfaClient(_e.Url, token);
        var (_, _, secreto, _) = await mfa.ActivarAsync();
        await mfa.ConfirmarAsync(Totp.Codigo(secreto!, DateTime.UtcNow));
        using var reauth = new ReauthClient(_e.Url, token);
        const string accion = "regenerar_codigos_respaldo";

        // With an authenticator app the first step asks for TOTP, and after that the server still
        // asks for an email code.
        Assert.Equal(SiguientePasoReauth.PedirTotp, (await reauth.PreguntarPrimerPasoAsync(accion)).Paso);
        var totp = Totp.Codigo(secreto!, DateTime.UtcNow);
        Assert.Equal(SiguientePasoReauth.PedirCodigoCorreo, (await reauth.ConfirmarAsync(accion, totp, "")).Paso);
        Assert.True((await reauth.PedirCodigoPorCorreoAsync(accion)).Enviado);
        var listo = await reauth.ConfirmarAsync(accion, totp, _e.UltimoCodigo());
        // Both factors together give the success step and a reauth token for this action.
        Assert.Equal(SiguientePasoReauth.NingunoExitoso, listo.Paso);

        var (ok, _, codigos) = await mfa.GenerarCodigosRespaldoAsync(listo.ReauthToken!);
        Assert.True(ok);
        // The first backup code signs in in place of the TOTP code, passed in the fourth position.
        Assert.True((await _e.Auth.IniciarSesionAsync(EntornoServidor.Correo, EntornoServidor.Clave, "", codigos[0])).Exito);
    }

    [Fact]
    public async Task SuscripcionPruebaYPago()
    {
        var token = await _e.CuentaAsync();
        using var suscripcion = new SuscripcionClient(_e.Url, token);
        var inicial = await suscripcion.ObtenerAsync();
        Assert.Equal("sin_plan", inicial.Situacion);
        Assert.Contains(inicial.Planes, p => p.Id == "Personal" && p.DePago && p.Disponible);

        Assert.True((await suscripcion.EmpezarPruebaAsync()).Exito);
        // Starting the trial does not activate it; linking a device does, with 10 days left.
        Assert.Equal("prueba_sin_iniciar", (await suscripcion.ObtenerAsync()).Situacion);
        await _e.EquipoAsync(token, "HW-1");
        Assert.Equal(("prueba_activa", 10), ((await suscripcion.ObtenerAsync()).Situacion, (await suscripcion.ObtenerAsync()).DiasRestantes));

        var (enlace, _) = await suscripcion.CrearEnlaceDePagoAsync("Personal", TextosSuscripcion.PeriodoAnual);
        Assert.NotNull(enlace);
        // Creating the payment link changes nothing until the charge is confirmed.
        Assert.Equal("prueba_activa", (await suscripcion.ObtenerAsync()).Situacion);
        _e.Servidor.ConfirmarCobro(EntornoServidor.Correo);
        var pagada = await suscripcion.ObtenerAsync();
        // The annual Personal plan allows 3 devices.
        Assert.Equal(("activa", "Personal", "anual", 3), (pagada.Situacion, pagada.Plan, pagada.Periodo, pagada.LimiteEquipos));
    }

    [Fact]
    public async Task CambiarDePlanConSuVistaPrevia()
    {
        var token = await _e.CuentaAsync();
        await _e.PagarAsync(token);
        using var suscripcion = new SuscripcionClient(_e.Url, token);

        // Moving up to Familia is previewed as an upgrade with a positive estimate.
        var (subida, _) = await suscripcion.PrevisualizarCambioAsync("Familia", "", 0);
        Assert.Equal("subida", subida!.Tipo);
        Assert.True(subida.EstimadoUsd > 0);
        var (exito, url, _) = await suscripcion.CambiarPlanAsync("Familia", "", 0, await _e.ReauthAsync(token, "cambiar_plan"));
        Assert.True(exito);
        // No checkout link is returned, and the plan stays Personal until the charge is confirmed.
        Assert.Null(url);
        Assert.Equal("Personal", (await suscripcion.ObtenerAsync()).Plan);
        _e.Servidor.ConfirmarCobro(EntornoServidor.Correo);
        Assert.Equal("Familia", (await suscripcion.ObtenerAsync()).Plan);

        var (bajada, _) = await suscripcion.PrevisualizarCambioAsync("Personal", "", 0);
        Assert.Equal("bajada", bajada!.Tipo);
        await suscripcion.CambiarPlanAsync("Personal", "", 0, await _e.ReauthAsync(token, "cambiar_plan"));
        // A downgrade does not apply at once: the current plan stays Familia, with Personal
        // scheduled.
        Assert.Equal(("Familia", "Personal"), ((await suscripcion.ObtenerAsync()).Plan, (await suscripcion.ObtenerAsync()).PlanProgramado));
    }

    [Fact]
    public async Task UnaPasarelaCaidaSeReintentaUnaVezSoloEnLoRepetible()
    {
        var token = await _e.CuentaAsync();
        using var mfa = new MfaClient(_e.Url, token);
        using var ayuda = new AyudaClient(_e.Url, token);

        // One simulated gateway failure is absorbed by a single retry of the profile read.
        _e.Servidor.SimularPasarelaCaida(1);
        Assert.Null((await mfa.ObtenerPerfilAsync()).Error);
        // Two failures are more than the single retry can absorb.
        _e.Servidor.SimularPasarelaCaida(2);
        Assert.NotNull((await mfa.ObtenerPerfilAsync()).Error);
        _e.Servidor.SimularPasarelaCaida(1);
        // Ticket creation is not retried, so one failure is enough to make it fail.
        Assert.False((await ayuda.CrearTicketAsync("Duda", "¿Cómo excluyo una carpeta?")).Exito);
        // The ticket call used up the simulated failure, so this read goes through.
        Assert.Null((await mfa.ObtenerPerfilAsync()).Error);
    }

    [Fact]
    public async Task LaCabeceraBearerLlevaElTokenVigente()
    {
        var token = await _e.CuentaAsync();
        using var mfa = new MfaClient(_e.Url, token);
        // The client reads AccessToken from this same TokenAlmacenado, so changing it changes the
        // Bearer header of the next request.
        var vigente = token.AccessToken;

        token.AccessToken = "caducado";
        Assert.NotNull((await mfa.ObtenerPerfilAsync()).Error);
        token.AccessToken = vigente;
        // The registered username comes back once the valid token is restored.
        Assert.Equal("ana", (await mfa.ObtenerPerfilAsync()).Username);
    }
}
