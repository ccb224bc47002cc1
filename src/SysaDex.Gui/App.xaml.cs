using System.Windows;
using System.Windows.Threading;
using SysaDex.Gui.Auth;
using SysaDex.Gui.Ipc;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui;

/// <summary>
/// El arranque de SysaDex: lee la línea de instrucciones, se queda con la única instancia,
/// le pregunta al agente en qué modo está este equipo y abre la ventana que le toca.
/// Lo demás (bus, módulos, bandeja, relojes) lo pone cada ventana.
/// </summary>
public partial class App : Application
{
    /// <summary>Nombre de la instancia única, uno por sesión de Windows.</summary>
    private const string NombreInstancia = "SysaDex";

    /// <summary>
    /// Released both by SoltarInstanciaUnica and on exit. Releasing it twice is harmless because it
    /// is set to null after disposal.
    /// </summary>
    private static InstanciaUnica? _instancia;

    /// <summary>Si el arranque tuvo que enseñar el diálogo de acceso: ya no es un arranque sin ventana.</summary>
    private static bool _accesoMostrado;

    /// <summary>Si esta apertura llega tras actualizar el programa (<c>--actualizado</c>).</summary>
    public static bool ArrancoTrasActualizar { get; private set; }

    /// <summary>
    /// Suelta la instancia única, para que el SysaDex que se relanza al cerrar sesión sea la
    /// primera y no se limite a traer esta al frente.
    /// </summary>
    public static void SoltarInstanciaUnica()
    {
        _instancia?.Dispose();
        _instancia = null;
    }

    /// <summary>
    /// This is async void. An exception after an await is raised on the WPF dispatcher and lands in
    /// AlFallarSinControl.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var argumentos = e.Args;
        ArrancoTrasActualizar = ArranqueEscondido.TrasActualizar(argumentos);
        // La tarea programada también entra al iniciar la sesión: como el inicio con Windows, sin ventana.
        bool escondida = ArranqueEscondido.PedidoPor(argumentos) || ArranqueEscondido.DesdeTarea(argumentos);
        Registro.Escribir(ArranqueEscondido.LineaDeArranque(typeof(App).Assembly.GetName().Version, argumentos));
        ComandosDeVentana.Registrar();
        // The handler is hooked before any await, so startup failures are caught. With no
        // MainWindow yet, it exits with code 1.
        DispatcherUnhandledException += AlFallarSinControl;

        // Ownership is checked before the agent is queried or any window is built.
        _instancia = new InstanciaUnica(NombreInstancia);
        if (!_instancia.EsLaPrimera)
        {
            // Ya hay un SysaDex en esta sesión: que se ponga delante, y este se va.
            _instancia.PedirALaPrimera(TimeSpan.FromSeconds(5));
            SoltarInstanciaUnica();
            Shutdown();
            return;
        }

        // El acceso es un diálogo: al cerrarlo no se tiene que cerrar la aplicación.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var agente = new AgenteIpcClient();
        var estado = await agente.ConsultarEstadoAsync();
        var modo = ModoDeArranque.Decidir(estado);
        if (InicioPorTarea.SalirEnSilencio(ArranqueEscondido.SoloSiEstacion(argumentos), modo == ModoArranque.Estacion))
        {
            Registro.Escribir("arranque: la tarea pide solo estación y este equipo no lo es; se sale sin ventana.");
            Shutdown();
            return;
        }

        // Station mode never shows the access dialog.
        Window? ventana = modo switch
        {
            ModoArranque.Estacion => new EstacionWindow(agente),
            ModoArranque.EsperandoAprobacion or ModoArranque.EsperandoRol =>
                TrasAcceso(new AuthWindow(agente, ModoDeArranque.OfrecerUnirse(estado), yaEsperando: true), agente),
            _ => await VentanaDeAdministradorAsync(agente, estado),
        };
        // null means the access dialog was cancelled.
        if (ventana is null)
        {
            Shutdown();
            return;
        }

        MainWindow = ventana;
        // This is switched only once MainWindow is set; closing that window then ends the
        // application.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        // If the access dialog was already on screen, the start is no longer hidden.
        escondida &= !_accesoMostrado;
        Action traerAlFrente;
        switch (ventana)
        {
            case MainWindow principal:
                traerAlFrente = principal.MostrarDesdeBandeja;
                // Show is still called when starting hidden, placed between the two hide calls.
                if (escondida) principal.IniciarEscondida();
                principal.Show();
                if (escondida) principal.EsconderRecienMostrada();
                break;
            case EstacionWindow estacion:
                traerAlFrente = estacion.MostrarDesdeBandeja;
                if (escondida) estacion.IniciarEscondida();
                estacion.Show();
                if (escondida) estacion.EsconderRecienMostrada();
                break;
            default:
                traerAlFrente = () => ventana.Activate();
                ventana.Show();
                break;
        }
        // Invoke runs the bring-to-front on the window's thread, whatever thread the request is
        // heard on.
        _instancia?.EscucharPedidos(() => ventana.Dispatcher.Invoke(traerAlFrente));
    }

    /// <summary>
    /// El administrador: primero la sesión recordada, renovada (con reintentos mientras no hay
    /// red); si no la hay o el servidor la rechaza, el diálogo de acceso.
    /// </summary>
    private static async Task<Window?> VentanaDeAdministradorAsync(AgenteIpcClient agente, ResultadoEstadoAgente estado)
    {
        if (SesionPersistida.Leer() is { Length: > 0 } recordada)
        {
            using var auth = new AuthClient(ConfiguracionBackend.ObtenerUrlBase());
            // Retries happen only while the result is a network error, with waits taken from
            // EsperasSinRed.
            var r = await ArranqueEscondido.Reintentar(
                () => auth.RefrescarAsync(recordada, CancellationToken.None),
                x => x.ErrorDeRed,
                ArranqueEscondido.EsperasSinRed,
                Task.Delay);
            if (r is { Exito: true, AccessToken: { } acceso, RefreshToken: { } refresco })
            {
                // The refresh token returned by the renewal replaces the stored one before the
                // window opens.
                SesionPersistida.Guardar(refresco);
                return new MainWindow(acceso, refresco, r.ExpiraEnSegundos);
            }
            // A network failure keeps the stored session for a later start; only a rejection by
            // the server deletes it.
            if (!r.ErrorDeRed)
            {
                Registro.Escribir("arranque: el servidor rechazó la sesión recordada; se borra.");
                SesionPersistida.Borrar();
            }
        }
        return TrasAcceso(new AuthWindow(agente, ModoDeArranque.OfrecerUnirse(estado)), agente);
    }

    /// <summary>El diálogo de acceso y, si se completa, la ventana que dice su resultado.</summary>
    private static Window? TrasAcceso(AuthWindow acceso, AgenteIpcClient agente)
    {
        // This is set before the dialog opens, so a hidden start is cancelled even if the dialog
        // ends up completing.
        _accesoMostrado = true;
        if (acceso.ShowDialog() != true)
        {
            return null;
        }
        return acceso.UnidoComoEstacion
            ? new EstacionWindow(agente)
            : new MainWindow(acceso.AccessTokenObtenido!, acceso.RefreshTokenObtenido!, acceso.ExpiraEnSegundosObtenido);
    }

    /// <summary>
    /// Un error que nadie recogió: se anota y, en la consola, el panel que estaba a la vista
    /// se cambia por el aviso de fallo; el resto de SysaDex sigue. Sin ventana aún, se sale.
    /// </summary>
    private void AlFallarSinControl(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Registro.Escribir("error sin controlar: " + e.Exception);
        // Marked as handled so the process keeps running. For any window other than MainWindow,
        // the error is only logged.
        e.Handled = true;
        if (MainWindow is MainWindow principal)
        {
            principal.MostrarFalloDelPanelActual();
        }
        else if (MainWindow is null)
        {
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SoltarInstanciaUnica();
        base.OnExit(e);
    }
}
