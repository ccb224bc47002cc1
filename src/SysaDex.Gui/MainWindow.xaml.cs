/*
 * Hosts the desktop client's main window. It fills a sidebar with the modules found on disk, shows
 * the selected module's view, and acts as the hub between those views, the backend clients and the
 * local agent reached over IPC. Views publish request events on a shared BusDeEventos, and the
 * constructor subscribes one handler per request. Each handler runs an async method, often behind
 * a confirmation dialog and a ReauthDialog that yields a one-time reauth token, then publishes a
 * result event and reloads the affected list. Account, agent, update and subscription snapshots
 * are cached in fields and republished whenever a new view is created. Timers and periodic
 * refreshers poll the agent and backend and feed the tray icon, the notification bell and the
 * status pill, while a background loop renews the access token before it expires.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using SysaDex.Gui.Nucleo;
using SysaDex.Gui.Api;
using SysaDex.Gui.Auth;



using Microsoft.Win32;
using SysaDex.Gui.Ipc;
using Path = System.IO.Path;

namespace SysaDex.Gui;

/// <summary>
/// Ventana principal: barra lateral a la izquierda con las secciones y un área a la
/// derecha para el contenido de la sección activa.
/// </summary>
public partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Set the first time RevisarAvisoActualizacion runs while the window is visible, so the
    /// post-update panel is considered at most once per window lifetime, even if the window is
    /// hidden and shown again.
    /// </summary>
    private bool _avisoActualizacionRevisado;

    /// <summary>
    /// Tray icon, created lazily by ActualizarBandeja once the first agent state has arrived; it
    /// stays null when UsarBandeja is false, and every tray check treats null like an inactive
    /// icon.
    /// </summary>
    private IconoDeBandeja? _bandeja;
    private PreferenciasBandeja? _preferenciasBandeja;
    private InicioConWindows? _inicioConWindows;
    /// <summary>
    /// True when the user really wants to exit (tray menu Salir, Windows session ending, logout);
    /// AlIntentarCerrar then lets the close go ahead instead of turning it into a hide.
    /// </summary>
    private bool _saliendo;

    /// <summary>
    /// Guards the "updated" tray balloon so AvisarDeActualizacion shows it once, even though
    /// ActualizarBandeja runs on every state refresh.
    /// </summary>
    private bool _avisoDeActualizacionDado;
    /// <summary>
    /// Remembers whether the most recent tray balloon was about detections; AlPulsarGlobo uses it
    /// to also open the quarantine module, and every other kind of balloon clears it first.
    /// </summary>
    private bool _ultimoGloboEsDeDeteccion;

    /// <summary>
    /// Width of the bell popup. With Placement Bottom the popup starts at the button's left edge,
    /// and the HorizontalOffset of -308 (340 minus the 32-wide button) moves it left so its right
    /// edge lines up with the button's right edge.
    /// </summary>
    private const double AnchoPanelCampana = 340;
    /// <summary>
    /// Upper bound for batch restore, delete and skip requests, checked after removing duplicates
    /// and before any dialog opens; for example 201 distinct ids publish "Elige entre 1 y 200
    /// archivos." and nothing else happens.
    /// </summary>
    private const int MaximoLote = 200;

    /// <summary>
    /// Latest inputs that RecalcularCampana combines into the bell's notice list. Each is replaced
    /// by its own bus event, and events that carry an Error are dropped, so a failed request keeps
    /// the previous value rather than wiping notices.
    /// </summary>
    private ActualizacionProgramaActualizada? _campanaActualizacion;
    private SuscripcionActualizada? _campanaSuscripcion;
    private IReadOnlyList<string>? _campanaSolicitudes;
    private IReadOnlyList<EquipoRed>? _campanaEquipos;
    private AvisosServidorActualizados? _campanaServidor;
    /// <summary>
    /// Backend client for server-side notices; disposed and set to null when the window closes,
    /// which makes later timer ticks in PedirAvisosServidorAsync do nothing.
    /// </summary>
    private AvisosClient? _avisosClient;
    private DispatcherTimer? _relojAvisos;
    private Button? _botonCampana;
    private Border? _insigniaCampana;
    private TextBlock? _numeroCampana;
    private Popup? _panelCampana;
    private StackPanel? _listaAvisos;
    /// <summary>
    /// Overlay manager for modal panels, created on first use by the Cuadros property; HayCuadro
    /// and CuadroAbierto read it without creating it.
    /// </summary>
    private GestorCuadros? _gestorCuadros;
    private CoordinadorPrincipal? _coordinadorPrincipal;
    private AvisoRansomware? _avisoRansomware;
    /// <summary>
    /// The welcome tour overlay while it is open, null otherwise; AbrirRecorrido uses it to avoid
    /// opening a second tour.
    /// </summary>
    private CapaRecorrido? _recorrido;
    /// <summary>
    /// The tour decision is made once (_recorridoRevisado), only after the first render
    /// (_ventanaPintada); _esperaRecorrido is the agent-state subscription that retries the
    /// decision and is disposed once a final decision is reached.
    /// </summary>
    private bool _recorridoRevisado;
    private bool _ventanaPintada;
    private IDisposable? _esperaRecorrido;
    private SuscripcionClient? _suscripcion;
    private CoordinadorSuscripcion? _coordinadorSuscripcion;
    private SuscripcionActualizada? _ultimaSuscripcion;
    private DispatcherTimer? _relojPlan;
    private PanelPlanes? _panelPlanes;
    private ModuloCargado? _actual;
    /// <summary>
    /// Access token holder shared by every backend client built in the constructor;
    /// BucleRenovacionAsync assigns the renewed token to its AccessToken property instead of
    /// creating a new holder.
    /// </summary>
    private readonly TokenAlmacenado _token;
    /// <summary>
    /// Not readonly because each successful renewal in BucleRenovacionAsync stores the refresh
    /// token the backend returns in place of the one it used.
    /// </summary>
    private string _refreshToken;
    private readonly AuthClient _auth;
    private readonly PanelClient _panel;
    private readonly CuarentenaClient _cuarentena;
    private readonly ReauthClient _reauth;
    private readonly ConfiguracionClient _configuracion;
    private readonly AyudaClient _ayuda;
    private readonly MfaClient _mfa;
    private readonly EscaneoClient _escaneo;
    private readonly RedClient _red;
    /// <summary>
    /// Cached snapshots of the last account, agent and update states; the tray, the pill and
    /// IconoActual read them, and VistaDe republishes them for newly created views.
    /// </summary>
    private EstadoCuentaActualizado? _ultimoEstadoCuenta;
    private EstadoAgenteActualizado? _ultimoEstadoAgente;
    private ActualizacionProgramaActualizada? _ultimaActualizacionPrograma;
    private DispatcherTimer? _relojActualizacion;
    private RefrescoPeriodico? _refrescoEstado;
    /// <summary>
    /// Tab requested by IrAModulo; it is set only around the assignment to Menu.SelectedItem, so
    /// AlCambiarModulo, which runs during that selection change, can pass it on in ModuloMostrado.
    /// </summary>
    private string? _pestanaPedida;
    /// <summary>
    /// Fast update poller plus the time until which it must keep running after an order;
    /// AjustarSondeoDeActualizacion starts and stops it.
    /// </summary>
    private RefrescoPeriodico? _sondeoActualizacion;
    private DateTime _sondeoActualizacionHasta;
    /// <summary>
    /// Fast agent poller that exists only while a scan is reported in progress; see
    /// AjustarSondeoDeEscaneo.
    /// </summary>
    private RefrescoPeriodico? _sondeoEscaneo;

    /// <summary>
    /// Decides whether a change in the active incident count deserves a tray balloon, given the
    /// time and whether the window is in the foreground.
    /// </summary>
    private readonly AvisadorDeDetecciones _avisador = new AvisadorDeDetecciones();
    /// <summary>
    /// Whether promotional notices are included in the bell; IniciarCampana reads it from the
    /// marker file and FijarMostrarPromociones changes it.
    /// </summary>
    private bool _mostrarPromociones = true;
    /// <summary>
    /// Ids of bell notices the user has read, compared ordinally; loaded from disk in
    /// IniciarCampana and saved after each change.
    /// </summary>
    private HashSet<string> _avisosLeidos = new HashSet<string>(StringComparer.Ordinal);
    private IReadOnlyList<AvisoCampana> _avisos = Array.Empty<AvisoCampana>();
    /// <summary>
    /// Hardware id last reported by the agent; NotarDefensaRansomware keeps the previous value when
    /// a report carries an empty id, and EsMioRansomwareAsync scopes its exclusion to it.
    /// </summary>
    private string _hwidAgente = "";
    private readonly TarjetaPlanLateral _tarjetaPlan = new TarjetaPlanLateral();
    /// <summary>
    /// MinValue means an Activated event before the first check is never skipped by the five-minute
    /// gap in RevisarTerminosAlVolver.
    /// </summary>
    private DateTime _ultimaRevisionTerminos = DateTime.MinValue;
    private readonly BusDeEventos _bus = new BusDeEventos();
    /// <summary>
    /// Views cached by module id, so switching back to a module reuses the same element and its
    /// state; MostrarFalloDelPanelActual removes an entry to force a rebuild.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _vistas = new Dictionary<string, FrameworkElement>();
    /// <summary>
    /// Cancelled in Dispose to end BucleRenovacionAsync, including while it is waiting in
    /// Task.Delay.
    /// </summary>
    private readonly CancellationTokenSource _ctsRenovacion = new CancellationTokenSource();
    /// <summary>
    /// Last quarantine list fetched; confirmation dialogs look up paths, severity and detection
    /// method here without a new request, and fall back to a generic label when an id is missing.
    /// </summary>
    private IReadOnlyList<IncidenteCuarentena> _incidentesVistos = Array.Empty<IncidenteCuarentena>();
    private readonly AgenteIpcClient _agente = new AgenteIpcClient();
    /// <summary>
    /// Filters each agent state before it is cached and published, so every consumer sees the same
    /// filtered value.
    /// </summary>
    private readonly ToleranciaAgente _toleranciaAgente = new ToleranciaAgente();

    /// <summary>
    /// Static switches: AvisoActualizacionAutomatico gates all of IniciarAvisoActualizacion, and
    /// UsarBandeja gates tray creation, starting hidden and hiding after show.
    /// </summary>
    internal static bool AvisoActualizacionAutomatico { get; set; } = true;

    internal static bool UsarBandeja { get; set; } = true;

    /// <summary>Quién decide el inicio con el Windows.</summary>
    internal static Func<IAlmacenInicioWindows> FabricaAlmacenInicio { get; set; } = () =>
        new AlmacenInicioEnRegistro(
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run",
            "SysaDex");

    /// <summary>Carpeta de preferencias de la interfaz.</summary>
    internal static Func<string> CarpetaDePreferencias { get; set; } =
        () => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysaDex");

    /// <summary>
    /// Minimum gap between terms checks triggered by window activation; alt-tabbing back within
    /// five minutes of the last check does not query the profile again.
    /// </summary>
    private static readonly TimeSpan EsperaEntreRevisionesTerminos = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How often PedirAvisosServidorAsync fetches server notices for the bell; a first fetch also
    /// runs when the bell is built.
    /// </summary>
    internal static TimeSpan IntervaloAvisosServidor { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Delay after Loaded before CoordinadorPrincipal.ProponerAsync offers to protect this machine.
    /// </summary>
    internal static TimeSpan EsperaOfertaPrincipal { get; set; } = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Cadence of the combined account, agent and quarantine refresh created at the end of the
    /// constructor.
    /// </summary>
    internal static TimeSpan IntervaloRefrescoEstado { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Fast update polling rate while the agent reports an update in progress or the window after
    /// an order is still open.
    /// </summary>
    internal static TimeSpan IntervaloSondeoActualizacion { get; set; } = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// After any update order, polling stays fast for this long even if the agent does not yet
    /// report itself busy, so the first status change is not missed.
    /// </summary>
    internal static TimeSpan VentanaSondeoTrasOrden { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Cadencia del sondeo de escaneo mientras hay uno en curso.</summary>
    internal static TimeSpan IntervaloSondeoEscaneo { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Refresh period of the sidebar plan card, started from the Loaded handler in
    /// IniciarSuscripcion.
    /// </summary>
    internal static TimeSpan IntervaloTarjetaPlan { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// When false, RevisarRecorrido always decides Nada, so the tour never opens by itself; a
    /// SolicitarRecorrido event still opens it.
    /// </summary>
    internal static bool RecorridoAutomatico
    {
        get;
        set;
    } = true;

    /// <summary>
    /// Receives the tokens from login; expiraEnSegundos is the access token lifetime and seeds the
    /// renewal loop. Every backend client shares the same base URL and token holder, except
    /// AuthClient, which takes tokens per call.
    /// </summary>
    public MainWindow(string accessToken, string refreshToken, long expiraEnSegundos)
    {
        _token = new TokenAlmacenado(accessToken);
        _refreshToken = refreshToken;
        var urlBase = ConfiguracionBackend.ObtenerUrlBase();
        _auth = new AuthClient(urlBase);
        _panel = new PanelClient(urlBase, _token);
        _cuarentena = new CuarentenaClient(urlBase, _token);
        _reauth = new ReauthClient(urlBase, _token);
        _configuracion = new ConfiguracionClient(urlBase, _token);
        _ayuda = new AyudaClient(urlBase, _token);
        _mfa = new MfaClient(urlBase, _token);
        _escaneo = new EscaneoClient(urlBase, _token);
        _red = new RedClient(urlBase, _token);
        // The renewal loop starts fire-and-forget before the UI exists; its first step is a wait
        // of at least 60 seconds, so no request goes out during construction.
        _ = BucleRenovacionAsync(expiraEnSegundos, _ctsRenovacion.Token);

        // Must come before the Iniciar* helpers and the menu code, because they use XAML elements
        // such as Menu, ZonaPlan, CampanaHueco and HuecoRecorrido.
        InitializeComponent();
        // IniciarPrincipal only registers callbacks that reach _coordinadorSuscripcion, so it may
        // run before IniciarSuscripcion creates that coordinator; those callbacks run later, from
        // Loaded or user actions.
        IniciarPrincipal();
        IniciarSuscripcion(urlBase);
        EscalaDeTexto.Aplicar(this);
        IniciarBandeja();
        IniciarRecorrido();
        IniciarAvisoActualizacion();
        IniciarCampana();

        // Stops every poller on close before Dispose releases the clients; IniciarBandeja and
        // IniciarCampana add their own Closed handlers for the tray and the notice timer.
        Closed += (_, _) =>
        {
            _relojActualizacion?.Stop();
            _refrescoEstado?.Dispose();
            _sondeoEscaneo?.Dispose();
            _sondeoActualizacion?.Dispose();
            Dispose();
        };

        // The bus isolates subscriber exceptions and reports them here, so one failing handler
        // does not stop the others; they are only logged.
        _bus.ErrorEnSuscriptor += (tipo, ex) =>
            Registro.Escribir("un suscriptor de " + tipo.Name + " falló (aislado): " + ex.Message);

        // The handlers below turn view requests into fire-and-forget tasks whose outcome returns
        // as bus events. Handlers that touch UI elements directly wrap the work in
        // Dispatcher.Invoke, so it runs on the UI thread whichever thread published the request.
        _bus.Suscribir<SolicitarListaCuarentena>(e => { _ = ActualizarCuarentenaAsync(); });
        _bus.Suscribir<TonoDelFondo>(e => Dispatcher.Invoke(() => Aurora.Pintar(e.Nivel)));
        _bus.Suscribir<SolicitarMostrarCuadro>(e => Dispatcher.Invoke(() => MostrarCuadro(e.Cuadro, e.AlCerrar)));
        _bus.Suscribir<SolicitarCerrarCuadro>(e => Dispatcher.Invoke(CerrarCuadro));
        _bus.Suscribir<SolicitarRestaurarIncidente>(e => { _ = EjecutarRestaurarIncidenteAsync(e.IncidenteId); });
        // A single delete asks for a plain danger confirmation first and then goes through the
        // shared reauth flow; cancelling at this first step returns without publishing any result
        // event.
        _bus.Suscribir<SolicitarEliminarIncidente>(e =>
        {
            if (!DialogoSysaDex.Confirmar(this, "Eliminar de cuarentena",
                    "Esto borra el archivo de la cuarentena para siempre. ¿Continuar?",
                    "Eliminar", "Cancelar", TipoDialogo.Peligro))
            {
                return;
            }
            _ = EjecutarAccionCuarentenaAsync(e.IncidenteId, "eliminar_cuarentena",
                "Vas a eliminar este archivo de la cuarentena para siempre.", _cuarentena.EliminarAsync);
        });
        _bus.Suscribir<SolicitarRestaurarLote>(e => { _ = EjecutarRestaurarLoteAsync(e.IncidenteIds); });
        _bus.Suscribir<SolicitarEliminarLote>(e => { _ = EjecutarEliminarLoteAsync(e.IncidenteIds); });
        _bus.Suscribir<SolicitarConfiguracion>(e => { _ = ActualizarConfiguracionAsync(); });
        _bus.Suscribir<SolicitarGuardarPoliticas>(e => { _ = GuardarPoliticasAsync(e.ModoOperacion, e.NivelHeuristico); });
        _bus.Suscribir<SolicitarAnadirExclusion>(e => { _ = EjecutarAnadirExclusionAsync(e.Tipo, e.Valor, e.EquipoHwid); });
        // Removing an exclusion skips the extra confirmation and relies only on reauth; the lambda
        // receives the reauth token and the request is not cancellable.
        _bus.Suscribir<SolicitarEliminarExclusion>(e =>
        {
            _ = EjecutarAccionConfiguracionAsync("quitar_exclusion", "Vas a quitar esta exclusión de tu cuenta.",
                token => _configuracion.EliminarExclusionAsync(e.ExclusionId, token, CancellationToken.None));
        });
        _bus.Suscribir<SolicitarCambioPassword>(e => { _ = EjecutarCambioPasswordAsync(e.PasswordActual, e.PasswordNueva); });
        _bus.Suscribir<SolicitarDesactivarProteccion>(e => { _ = EjecutarDesactivarProteccionAsync(e.DuracionMinutos); });
        _bus.Suscribir<SolicitarEscanearCarpeta>(e => { _ = EjecutarEscaneoAsync(e.Ruta); });
        _bus.Suscribir<SolicitarEscaneoRaices>(e => { _ = EjecutarEscaneoDeRaicesAsync(e.Tipo); });
        _bus.Suscribir<SolicitarCancelarEscaneo>(e => { _ = CancelarEscaneoAsync(); });
        // Navigation runs synchronously on the publishing thread, without going through the
        // dispatcher.
        _bus.Suscribir<SolicitarIrAModulo>(e => IrAModulo(e.IdModulo, e.Pestana));
        _bus.Suscribir<SolicitarActividadReciente>(e => { _ = ActualizarActividadAsync(); });
        _bus.Suscribir<SolicitarEstadoActualizacion>(e => { _ = ActualizarProgramaAsync(); });
        // "Search for updates" reuses the generic order path, which opens the fast-polling window
        // and publishes the given text on success.
        _bus.Suscribir<SolicitarBuscarActualizacion>(e =>
        {
            _ = EjecutarOrdenActualizacionAsync(OrdenActualizacion.Buscar, "Buscando actualizaciones…");
        });
        _bus.Suscribir<SolicitarActualizarAhora>(e => { _ = EjecutarActualizarAhoraAsync(); });
        _bus.Suscribir<SolicitarActualizacionAutomatica>(e => { _ = EjecutarCambiarAutomaticaAsync(e.Activar); });
        _bus.Suscribir<SolicitarListaRetenciones>(e => { _ = ActualizarRetencionesAsync(); });
        _bus.Suscribir<SolicitarOmitirDeteccion>(e => { _ = EjecutarOmitirDeteccionAsync(e.Id, e.HashSha256); });
        _bus.Suscribir<SolicitarConfirmarDeteccion>(e => { _ = EjecutarConfirmarDeteccionAsync(e.Id); });
        _bus.Suscribir<SolicitarOmitirLote>(e => { _ = EjecutarOmitirLoteAsync(e.Items); });
        _bus.Suscribir<SolicitarConfirmarLote>(e => { _ = EjecutarConfirmarLoteAsync(e.Ids); });
        _bus.Suscribir<SolicitarPerfil>(e => { _ = ActualizarPerfilAsync(); });

        // Terms are checked once when the window loads and again on later activations, with the
        // five-minute gap enforced in RevisarTerminosAlVolver.
        Loaded += (_, _) => { _ = RevisarTerminosAsync(); };
        Activated += (_, _) => RevisarTerminosAlVolver();

        _bus.Suscribir<SolicitarActivarMfa>(e => { _ = ActivarMfaAsync(); });
        _bus.Suscribir<SolicitarConfirmarMfa>(e => { _ = ConfirmarMfaAsync(e.CodigoTotp); });
        _bus.Suscribir<SolicitarDesactivarMfa>(e =>
        {
            _ = EjecutarAccionMfaAsync("desactivar_2fa", "Vas a desactivar la verificación en dos pasos de tu cuenta.",
                token => _mfa.DesactivarAsync(token, CancellationToken.None));
        });
        _bus.Suscribir<SolicitarGenerarCodigosRespaldo>(e => { _ = EjecutarGenerarCodigosRespaldoAsync(); });
        _bus.Suscribir<SolicitarTickets>(e => { _ = ActualizarTicketsAsync(); });
        _bus.Suscribir<SolicitarCrearTicket>(e => { _ = CrearTicketAsync(e.Tema, e.Mensaje); });
        _bus.Suscribir<SolicitarListaEquipos>(e => { _ = ActualizarEquiposAsync(); });
        _bus.Suscribir<SolicitarIncidentesRed>(e => { _ = ActualizarIncidentesRedAsync(e.Hwid, e.Pagina); });
        _bus.Suscribir<SolicitarAlertasRed>(e => { _ = ActualizarAlertasRedAsync(e.Hwid, e.Pagina); });
        // Renaming needs no extra confirmation, only reauth; the message shows the current and the
        // new name.
        _bus.Suscribir<SolicitarRenombrarEquipo>(e =>
        {
            _ = EjecutarAccionEquipoAsync(e.Hwid, "renombrar", "renombrar_equipo",
                $"Vas a renombrar el equipo \"{e.NombreActual}\" a \"{e.NombreNuevo}\".",
                token => _red.RenombrarAsync(e.Hwid, e.NombreNuevo, token, CancellationToken.None));
        });
        // Revoking is confirmed with a danger dialog. On cancel a failed AccionEquipoCompletada
        // with "Cancelado." is published, so the view waiting for this hwid and action gets an
        // answer.
        _bus.Suscribir<SolicitarRevocarEquipo>(e =>
        {
            if (!DialogoSysaDex.Confirmar(this, "Revocar acceso",
                    "El equipo \"" + e.NombrePc + "\" dejará de conectarse a tu cuenta: no enviará incidentes ni recibirá firmas nuevas. Su protección local seguirá activa con lo que ya tenga. Podrás restaurar el acceso cuando quieras.\n\n¿Revocar el acceso?",
                    "Revocar", "Cancelar", TipoDialogo.Peligro))
            {
                _bus.Publicar(new AccionEquipoCompletada(e.Hwid, "revocar", false, "Cancelado."));
                return;
            }
            _ = EjecutarAccionEquipoAsync(e.Hwid, "revocar", "revocar_acceso",
                "Vas a revocar el acceso del equipo \"" + e.NombrePc + "\".",
                token => _red.RevocarAsync(e.Hwid, token, CancellationToken.None));
        });
        _bus.Suscribir<SolicitarRestaurarEquipo>(e =>
        {
            _ = EjecutarAccionEquipoAsync(e.Hwid, "restaurar", "restaurar_acceso",
                "Vas a restaurar el acceso del equipo \"" + e.NombrePc + "\".",
                token => _red.RestaurarAsync(e.Hwid, token, CancellationToken.None));
        });
        // Unlinking follows the same pattern as revoking: danger confirmation, a "Cancelado."
        // result on cancel, then the shared reauth and equipment-refresh flow.
        _bus.Suscribir<SolicitarDesvincularEquipo>(e =>
        {
            if (!DialogoSysaDex.Confirmar(this, "Desvincular equipo",
                    "Vas a quitar el equipo \"" + e.NombrePc + "\" de tu cuenta. Para volver a usarlo tendrás que vincularlo de nuevo con un código.\n\n¿Desvincular el equipo?",
                    "Desvincular", "Cancelar", TipoDialogo.Peligro))
            {
                _bus.Publicar(new AccionEquipoCompletada(e.Hwid, "desvincular", false, "Cancelado."));
                return;
            }
            _ = EjecutarAccionEquipoAsync(e.Hwid, "desvincular", "desvincular_equipo",
                "Vas a desvincular el equipo \"" + e.NombrePc + "\" de tu cuenta.",
                token => _red.DesvincularAsync(e.Hwid, token, CancellationToken.None));
        });
        _bus.Suscribir<SolicitarListaRevisiones>(e => { _ = ActualizarRevisionesAsync(); });
        _bus.Suscribir<SolicitarAprobarRevision>(e => { _ = EjecutarAprobarRevisionAsync(e.Id, e.Tipo, e.NombrePc, e.Ruta); });
        // Only the exact Tipo "Eliminacion" reads as a deletion request; any other value is
        // described as a restore in the confirmation text.
        _bus.Suscribir<SolicitarRechazarRevision>(e =>
        {
            string accion = e.Tipo == "Eliminacion" ? "eliminar" : "restaurar";
            if (!DialogoSysaDex.Confirmar(this, "Rechazar solicitud",
                    $"Vas a rechazar la solicitud de \"{e.NombrePc}\" para {accion} un archivo. No se tocará nada y el archivo seguirá en su cuarentena.\n\n¿Rechazar la solicitud?",
                    "Rechazar", "Cancelar", TipoDialogo.Pregunta))
            {
                _bus.Publicar(new AccionRevisionCompletada(e.Id, "rechazar", false, "Cancelado."));
                return;
            }
            _ = EjecutarRechazarRevisionAsync(e.Id);
        });
        _bus.Suscribir<SolicitarDetalleEquipo>(e => { _ = ActualizarDetalleEquipoAsync(e.Hwid); });
        _bus.Suscribir<SolicitarListaSolicitudes>(e => { _ = ActualizarSolicitudesAsync(); });
        _bus.Suscribir<SolicitarCodigoVinculacion>(e => { _ = GenerarCodigoVinculacionAsync(); });
        _bus.Suscribir<SolicitarAprobarSolicitud>(e => { _ = EjecutarAprobarSolicitudAsync(e.Id, e.NombrePc); });
        _bus.Suscribir<SolicitarRechazarSolicitud>(e =>
        {
            // Rejecting a join request uses a warning dialog and then calls the backend without
            // reauth; cancelling publishes a failed result with "Cancelado.".
            if (!DialogoSysaDex.Confirmar(this, "Rechazar solicitud",
                    "Vas a rechazar la solicitud del equipo \"" + e.NombrePc + "\". No se unirá a tu red y tendrá que pedir otro código.\n\n¿Rechazar la solicitud?",
                    "Rechazar", "Cancelar", TipoDialogo.Aviso))
            {
                _bus.Publicar(new AccionSolicitudCompletada(e.Id, "rechazar", false, "Cancelado."));
                return;
            }
            _ = EjecutarRechazarSolicitudAsync(e.Id);
        });

        // Modules are loaded from the "modulos" folder next to the executable; a module that fails
        // to load is logged and counted in the footer but does not stop the window.
        var modulos = CargadorDeModulos.CargarTodos(Path.Combine(AppContext.BaseDirectory, "modulos"));
        foreach (var fallido in modulos.Where(m => m.Error != null))
        {
            Registro.Escribir("módulo '" + fallido.Carpeta + "' no cargó: " + fallido.Error);
        }
        // Visible modules come from an empty hidden-id set, drop development-only ids, and are
        // ordered by MenuLateral position, then by display name in the current culture.
        var visibles = CargadorDeModulos.Visibles(modulos, new HashSet<string>())
            .Where(m => !MenuLateral.EsDeDesarrollo(m.Manifiesto.Id))
            .OrderBy(m => MenuLateral.Posicion(m.Manifiesto.Id))
            .ThenBy(m => m.Manifiesto.NombreVisible, StringComparer.CurrentCulture);
        foreach (var modulo in visibles)
        {
            // Each menu item keeps its ModuloCargado in Tag; IrAModulo, AlCambiarModulo and the
            // tour's target search all find modules through it.
            var item = new ListBoxItem
            {
                Content = MenuLateral.Contenido(modulo.Manifiesto.NombreVisible, modulo.Manifiesto.Id),
                Tag = modulo,
            };
            // Gives screen readers the plain display name, since Content is a composed element
            // rather than text.
            AutomationProperties.SetName(item, modulo.Manifiesto.NombreVisible);
            Menu.Items.Add(item);
        }
        // conError counts every module not loaded, hidden ones included. With three version parts
        // and 2 failures the footer reads "Versión a.b.c · 2 módulo(s) con error"; with none, only
        // the version.
        int conError = modulos.Count(m => !m.Cargado);
        Pie.Text = "Versión " + typeof(MainWindow).Assembly.GetName().Version?.ToString(3)
            + (conError > 0 ? $" · {conError} módulo(s) con error" : "");

        // Setting SelectedIndex raises SelectionChanged, so AlCambiarModulo builds and shows the
        // first module's view right away.
        if (Menu.Items.Count > 0)
        {
            Menu.SelectedIndex = 0;
        }
        else
        {
            Contenido.Content = Mensaje("No hay módulos instalados.");
        }

        // First account and agent fetches run without waiting; from then on, each published state
        // event repaints the status pill on the UI thread.
        _ = ActualizarEstadoCuentaAsync();
        _ = ActualizarEstadoAgenteAsync();
        _bus.Suscribir<EstadoCuentaActualizado>(e => Dispatcher.Invoke(PintarPastilla));
        _bus.Suscribir<EstadoAgenteActualizado>(e => Dispatcher.Invoke(PintarPastilla));

        // Update status is fetched now and every 60 seconds; faster polling during an update is
        // handled separately by AjustarSondeoDeActualizacion.
        _ = ActualizarProgramaAsync();
        _relojActualizacion = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _relojActualizacion.Tick += (_, _) => { _ = ActualizarProgramaAsync(); };
        _relojActualizacion.Start();

        // Account, agent and quarantine are refreshed one after another every
        // IntervaloRefrescoEstado; quarantine actions call Disparar on this refresher to run it
        // early after a success.
        _refrescoEstado = new RefrescoPeriodico(async () =>
        {
            await ActualizarEstadoCuentaAsync();
            await ActualizarEstadoAgenteAsync();
            await ActualizarCuarentenaAsync();
        }, IntervaloRefrescoEstado);
    }

    /// <summary>
    /// Exposes the internal bus and the current access token to other code in the assembly.
    /// </summary>
    internal BusDeEventos BusParaPruebas => _bus;

    internal string AccessToken => _token.AccessToken;

    /// <summary>
    /// Works out whether this run follows an update and leaves a note for later, then defers
    /// showing the panel until the window is visible, because it may start hidden in the tray.
    /// </summary>
    private void IniciarAvisoActualizacion()
    {
        if (!AvisoActualizacionAutomatico)
        {
            return;
        }
        string version = AvisoActualizacion.VersionCorta(typeof(MainWindow).Assembly.GetName().Version);
        string carpeta = CarpetaDePreferencias();
        // A pending note is written when the app reports it started right after updating, or when
        // AvisoActualizacion.HuboActualizacion says the stored last version and the current one
        // indicate an update.
        if (App.ArrancoTrasActualizar
            || AvisoActualizacion.HuboActualizacion(NotaAvisoActualizacion.LeerUltimaVersion(carpeta), version))
        {
            NotaAvisoActualizacion.Guardar(carpeta, version);
        }
        // The current version is always stored, so the next start compares against this run's
        // version.
        NotaAvisoActualizacion.GuardarUltimaVersion(carpeta, version);
        // The check is queued at ApplicationIdle priority once the window becomes visible, so it
        // runs after pending layout and input work.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && !_avisoActualizacionRevisado)
            {
                Dispatcher.BeginInvoke(new Action(() => RevisarAvisoActualizacion(version)), DispatcherPriority.ApplicationIdle);
            }
        };
    }

    private void RevisarAvisoActualizacion(string version)
    {
        RevisarAvisoActualizacion(version, CarpetaDePreferencias());
    }

    /// <summary>
    /// The flag is set before the note is read, so every path, including an empty note or an
    /// overlay already open, counts as the one review. When another overlay is open the note is
    /// left on disk untouched.
    /// </summary>
    internal void RevisarAvisoActualizacion(string version, string carpeta)
    {
        if (_avisoActualizacionRevisado || !IsVisible)
        {
            return;
        }
        _avisoActualizacionRevisado = true;
        string? nota = NotaAvisoActualizacion.Leer(carpeta);
        if (nota == null)
        {
            return;
        }
        // A note that AvisoActualizacion.Mostrar rejects for this version is deleted without
        // showing anything.
        if (!AvisoActualizacion.Mostrar(nota, version))
        {
            NotaAvisoActualizacion.Borrar(carpeta);
            return;
        }
        if (HayCuadro)
        {
            return;
        }
        var panel = new PanelAvisoActualizacion(version);
        panel.CerrarPedido += CerrarCuadro;
        // The note is deleted only from the panel's close callback, so it is consumed when the
        // user dismisses the panel rather than when it is shown.
        MostrarCuadro(panel, () => NotaAvisoActualizacion.Borrar(carpeta));
    }

    /// <summary>
    /// Sets up tray preferences and the start-with-Windows helper. The helper stays null when the
    /// process path is unknown, which CambiarInicioConWindows reports as an error instead of
    /// throwing.
    /// </summary>
    private void IniciarBandeja()
    {
        _preferenciasBandeja = new PreferenciasBandeja(CarpetaDePreferencias());
        string? ruta = Environment.ProcessPath;
        _inicioConWindows = string.IsNullOrEmpty(ruta) ? null : new InicioConWindows(FabricaAlmacenInicio(), ruta);
        _bus.Suscribir<SolicitarPreferenciasAplicacion>(e => PublicarPreferenciasAplicacion(null));
        _bus.Suscribir<SolicitarCambiarAlCerrar>(e =>
        {
            _preferenciasBandeja.AlCerrar = e.Valor;
            PublicarPreferenciasAplicacion(null);
        });
        _bus.Suscribir<SolicitarCambiarInicioConWindows>(e => CambiarInicioConWindows(e.Activar));
        // Every close attempt goes through AlIntentarCerrar, which may cancel it and hide the
        // window instead.
        Closing += AlIntentarCerrar;
        Closed += (_, _) =>
        {
            _bandeja?.Dispose();
            _bandeja = null;
        };
        var aplicacion = Application.Current;
        if (aplicacion != null)
        {
            // A Windows logoff or shutdown marks the window as exiting, so the close that follows
            // is not turned into a hide.
            aplicacion.SessionEnding += (_, _) => _saliendo = true;
        }
    }

    /// <summary>
    /// Reads whether start-with-Windows is on; no helper, or an argument, I/O, access or security
    /// failure from the store, all count as off.
    /// </summary>
    private bool InicioActivo()
    {
        try
        {
            return _inicioConWindows?.Activo ?? false;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException
                                       or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Publishes the current close behaviour, the start-with-Windows state read fresh from the
    /// store, and an optional error text for the settings view.
    /// </summary>
    private void PublicarPreferenciasAplicacion(string? error)
    {
        _bus.Publicar(new PreferenciasAplicacionActualizadas(_preferenciasBandeja.AlCerrar, InicioActivo(), error));
    }

    /// <summary>
    /// Always publishes the preferences at the end, success or failure, so the view's toggle shows
    /// the real stored state; a failure is logged and replaced by a friendly message.
    /// </summary>
    private void CambiarInicioConWindows(bool activar)
    {
        string? error = null;
        try
        {
            if (_inicioConWindows == null)
            {
                error = "No se pudo saber dónde está instalado SysaDex.";
            }
            else if (activar)
            {
                _inicioConWindows.Activar();
            }
            else
            {
                _inicioConWindows.Desactivar();
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException
                                       or System.Security.SecurityException)
        {
            Registro.Escribir("inicio con Windows: no se pudo cambiar: " + ex.Message);
            error = activar
                ? "No se pudo activar el inicio con Windows en este equipo."
                : "No se pudo desactivar el inicio con Windows en este equipo.";
        }
        PublicarPreferenciasAplicacion(error);
    }

    /// <summary>
    /// Starts the window hidden from the taskbar and without activation. A one-shot 30-second
    /// watchdog shows it if it is still hidden and no tray icon is active, so the user is not left
    /// with neither a window nor an icon.
    /// </summary>
    internal void IniciarEscondida()
    {
        if (!UsarBandeja)
        {
            return;
        }
        ShowInTaskbar = false;
        ShowActivated = false;
        var vigia = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        vigia.Tick += (_, _) =>
        {
            vigia.Stop();
            if (!IsVisible && _bandeja is not { Activo: true })
            {
                MostrarDesdeBandeja();
            }
        };
        vigia.Start();
    }

    /// <summary>
    /// Hides a window that has just been shown, unless tray use is off, in which case it stays
    /// visible.
    /// </summary>
    internal void EsconderRecienMostrada()
    {
        if (!UsarBandeja)
        {
            return;
        }
        Hide();
    }

    /// <summary>
    /// A missing agent state counts as disconnected and not disabled; the icon also depends on the
    /// account shield state.
    /// </summary>
    private IconoBandeja IconoActual()
    {
        bool conectado = _ultimoEstadoAgente?.Conectado ?? false;
        bool desactivada = _ultimoEstadoAgente?.ProteccionDesactivada ?? false;
        return EstadoBandeja.Calcular(conectado, desactivada, _ultimoEstadoCuenta?.Estado);
    }

    /// <summary>
    /// Nothing happens until an agent state exists. The tray icon is built once, with its menu
    /// passed as a callback so it is computed from current state, then refreshed each time, and
    /// both balloon checks run.
    /// </summary>
    private void ActualizarBandeja()
    {
        if (!UsarBandeja || _ultimoEstadoAgente == null)
        {
            return;
        }
        _bandeja ??= new IconoDeBandeja(
            () => EstadoBandeja.Menu(IconoActual(), _preferenciasBandeja.AlCerrar,
                _ultimoEstadoCuenta?.IncidentesActivos ?? 0, EscaneoEnCurso()),
            ElegidoEnBandeja,
            AlPulsarGlobo);
        _bandeja.Mostrar(IconoActual(), EstadoBandeja.Tooltip(IconoActual(), _ultimoEstadoAgente?.Escaneo));
        AvisarDeActualizacion();
        AvisarDeDeteccionesNuevas();
    }

    /// <summary>
    /// Shows the post-update balloon at most once, only when this run started right after updating
    /// and the tray icon is active.
    /// </summary>
    private void AvisarDeActualizacion()
    {
        if (_avisoDeActualizacionDado || !App.ArrancoTrasActualizar || _bandeja is not { Activo: true })
        {
            return;
        }
        _avisoDeActualizacionDado = true;
        _ultimoGloboEsDeDeteccion = false;
        _bandeja.MostrarAviso("SysaDex se actualizó",
            ArranqueEscondido.TextoTrasActualizar(typeof(MainWindow).Assembly.GetName().Version));
    }

    /// <summary>
    /// Needs an active tray and a known account state. The window counts as foreground only when
    /// visible, active and not minimized, and AvisadorDeDetecciones decides from the incident count
    /// and UTC time whether a balloon is due.
    /// </summary>
    private void AvisarDeDeteccionesNuevas()
    {
        if (_bandeja is not { Activo: true }
            || _ultimoEstadoCuenta is not { } cuenta
            || cuenta.Estado == EstadoEscudo.Desconocido)
        {
            return;
        }
        bool enPrimerPlano = IsVisible && IsActive && WindowState != WindowState.Minimized;
        var aviso = _avisador.Observar(cuenta.IncidentesActivos, DateTime.UtcNow, enPrimerPlano);
        if (aviso == null)
        {
            return;
        }
        _ultimoGloboEsDeDeteccion = true;
        _bandeja.MostrarAviso(aviso.Titulo, aviso.Texto);
    }

    /// <summary>
    /// Tray callbacks are marshalled to the application dispatcher; the window is restored and, if
    /// the last balloon was about detections, the quarantine module opens.
    /// </summary>
    private void AlPulsarGlobo()
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            MostrarDesdeBandeja();
            if (_ultimoGloboEsDeDeteccion)
            {
                IrAModulo("cuarentena");
            }
        });
    }

    /// <summary>
    /// Handles tray menu choices. Items that touch the window run through the application
    /// dispatcher; "keep in tray" toggles between SeguirEnBandeja and Salir and then republishes
    /// the preferences.
    /// </summary>
    private void ElegidoEnBandeja(IdMenuBandeja id)
    {
        switch (id)
        {
            case IdMenuBandeja.Abrir:
                Application.Current?.Dispatcher.Invoke(MostrarDesdeBandeja);
                return;
            case IdMenuBandeja.AbrirCuarentena:
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    MostrarDesdeBandeja();
                    IrAModulo("cuarentena");
                });
                return;
            case IdMenuBandeja.EscanearCarpeta:
                Application.Current?.Dispatcher.Invoke(EscanearDesdeBandeja);
                return;
            case IdMenuBandeja.SeguirEnBandeja:
                _preferenciasBandeja.AlCerrar = _preferenciasBandeja.AlCerrar == AlCerrarVentana.SeguirEnBandeja
                    ? AlCerrarVentana.Salir
                    : AlCerrarVentana.SeguirEnBandeja;
                Application.Current?.Dispatcher.Invoke(() => PublicarPreferenciasAplicacion(null));
                return;
            // Marking the exit first makes AlIntentarCerrar let this Close go through even when
            // the close setting is to stay in the tray.
            case IdMenuBandeja.Salir:
                _saliendo = true;
                Close();
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Based only on the cached agent state, so it lags the agent by at most one poll.
    /// </summary>
    private bool EscaneoEnCurso()
    {
        return _ultimoEstadoAgente?.Escaneo is { EnCurso: true };
    }

    /// <summary>
    /// Ignored while a scan is running. The window is shown first so it can own the folder dialog;
    /// after a valid choice the home module is selected and the same SolicitarEscanearCarpeta the
    /// views use is published.
    /// </summary>
    private void EscanearDesdeBandeja()
    {
        if (EscaneoEnCurso())
        {
            return;
        }
        MostrarDesdeBandeja();
        var dialogo = new OpenFolderDialog
        {
            Title = "Elige la carpeta que quieres escanear",
            Multiselect = false,
        };
        if (dialogo.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialogo.FolderName))
        {
            return;
        }
        IrAModulo("inicio");
        _bus.Publicar(new SolicitarEscanearCarpeta(dialogo.FolderName));
    }

    /// <summary>
    /// Undoes the flags cleared by IniciarEscondida, shows and restores the window, then sets
    /// Topmost to true and back to false to bring it above other windows without leaving it pinned.
    /// </summary>
    internal void MostrarDesdeBandeja()
    {
        ShowInTaskbar = true;
        ShowActivated = true;
        if (!IsVisible)
        {
            Show();
        }
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// saliendo is computed first and includes dispatcher shutdown. With no active tray icon the
    /// close always proceeds; otherwise EstadoBandeja.AlCerrar decides, and only Ocultar cancels
    /// the close and hides the window.
    /// </summary>
    private void AlIntentarCerrar(object? sender, CancelEventArgs e)
    {
        bool saliendo = _saliendo || Dispatcher.HasShutdownStarted;
        if (_bandeja is not { Activo: true })
        {
            return;
        }
        if (EstadoBandeja.AlCerrar(_preferenciasBandeja.AlCerrar, saliendo) != AccionAlCerrar.Ocultar)
        {
            return;
        }
        e.Cancel = true;
        Hide();
        // The explanation balloon appears only the first time the window is hidden this way;
        // AvisoMostrado keeps that across runs through the tray preferences.
        if (!_preferenciasBandeja.AvisoMostrado)
        {
            _preferenciasBandeja.AvisoMostrado = true;
            _ultimoGloboEsDeDeteccion = false;
            _bandeja.MostrarAviso("SysaDex sigue protegiendo tu equipo",
                "Cerraste la ventana, pero SysaDex sigue activo junto al reloj (bandeja del sistema). Haz clic en su icono para abrirlo.");
        }
    }

    /// <summary>
    /// Read-only access to the bell's notices, unread count, button, popup and promotion setting
    /// for other code in the assembly.
    /// </summary>
    internal IReadOnlyList<AvisoCampana> AvisosDeLaCampana => _avisos;

    internal int AvisosSinLeer => AvisosCampana.NoLeidos(_avisos, _avisosLeidos);

    internal Button? BotonCampana => _botonCampana;

    internal Popup? PanelCampana => _panelCampana;

    internal bool MostrandoPromociones => _mostrarPromociones;

    /// <summary>
    /// Builds the bell in code: an icon button, an unread badge on its top-right corner, and a
    /// popup with the notice list. It then subscribes to the five input events, starts the server
    /// notice timer and computes the first state.
    /// </summary>
    private void IniciarCampana()
    {
        _avisosLeidos = LeerAvisosLeidos();

        // The icon's stroke is bound to the Foreground of its nearest ancestor Button, so it
        // follows whatever colour the button's style gives.
        var icono = new System.Windows.Shapes.Path { Data = (Geometry)FindResource("Icono.Campana") };
        icono.SetResourceReference(StyleProperty, "Icono");
        icono.SetBinding(Shape.StrokeProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1),
        });

        _numeroCampana = new TextBlock
        {
            FontSize = 9.5,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _numeroCampana.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Blanco");

        // Collapsed until there are unread notices, not hit-testable so clicks reach the button
        // underneath, and pushed past the corner by the negative top and right margins.
        _insigniaCampana = new Border
        {
            MinWidth = 16,
            Height = 16,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4, 0, 4, 0),
            Child = _numeroCampana,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -5, -6, 0),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        _insigniaCampana.SetResourceReference(Border.BackgroundProperty, "Brocha.Amenaza");

        var contenidoBoton = new Grid();
        contenidoBoton.Children.Add(new Viewbox { Width = 17, Height = 17, Child = icono });

        _botonCampana = new Button
        {
            Content = contenidoBoton,
            Width = 32,
            Height = 30,
            Padding = new Thickness(0),
            Cursor = Cursors.Hand,
        };
        // The local Width and Height take precedence over any size the style sets, because local
        // values outrank style setters in WPF.
        _botonCampana.SetResourceReference(StyleProperty, "BotonBarra");
        _botonCampana.Width = 32;
        _botonCampana.Height = 30;
        _botonCampana.Focusable = true;
        // The button sits in the custom window chrome; without this flag clicks there would go to
        // the caption area instead of the button.
        WindowChrome.SetIsHitTestVisibleInChrome(_botonCampana, true);

        var envoltorio = new Grid();
        var fondoBoton = new Border { CornerRadius = new CornerRadius(15), Child = _botonCampana };
        fondoBoton.SetResourceReference(Border.BackgroundProperty, "Brocha.Fondo");
        envoltorio.Children.Add(fondoBoton);
        envoltorio.Children.Add(_insigniaCampana);

        _listaAvisos = new StackPanel();
        var panel = new Border
        {
            Width = AnchoPanelCampana,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Child = _listaAvisos,
            Margin = new Thickness(0, 6, 0, 0),
        };
        panel.SetResourceReference(Border.BackgroundProperty, "Brocha.Fondo");
        panel.SetResourceReference(Border.BorderBrushProperty, "Brocha.Borde.Alto");
        // Paints the aurora background behind the popup panel with the given strength.
        AuroraDeFondo.PonerDetras(panel, 0.4);

        // StaysOpen false closes the popup on any click outside it; AllowsTransparency is needed
        // for the rounded corners and the fade animation.
        _panelCampana = new Popup
        {
            Child = panel,
            PlacementTarget = _botonCampana,
            Placement = PlacementMode.Bottom,
            HorizontalOffset = -308,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
        };
        // The list is rebuilt before toggling, so opening always shows the current notices.
        _botonCampana.Click += (_, _) =>
        {
            PintarListaAvisos();
            _panelCampana.IsOpen = !_panelCampana.IsOpen;
        };
        CampanaHueco.Content = envoltorio;

        // Each input is applied through BeginInvoke, so the publisher is not blocked, and the bell
        // is recomputed. The update event is stored even when it carries an error; the other four
        // ignore failed events.
        _bus.Suscribir<ActualizacionProgramaActualizada>(e =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _campanaActualizacion = e;
                RecalcularCampana();
            }));
        });
        _bus.Suscribir<SuscripcionActualizada>(e =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e.Error != null)
                {
                    return;
                }
                _campanaSuscripcion = e;
                RecalcularCampana();
            }));
        });
        _bus.Suscribir<SolicitudesActualizadas>(e =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e.Error != null)
                {
                    return;
                }
                _campanaSolicitudes = e.Items.Select(i => i.Id).ToList();
                RecalcularCampana();
            }));
        });
        _bus.Suscribir<EquiposActualizados>(e =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e.Error != null)
                {
                    return;
                }
                _campanaEquipos = e.Items;
                RecalcularCampana();
            }));
        });
        _bus.Suscribir<AvisosServidorActualizados>(e =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e.Error != null)
                {
                    return;
                }
                _campanaServidor = e;
                RecalcularCampana();
            }));
        });

        // Promotions are hidden when the marker file exists; only its existence is checked, never
        // its contents.
        _mostrarPromociones = !File.Exists(RutaPromocionesOcultas());
        _avisosClient = new AvisosClient(ConfiguracionBackend.ObtenerUrlBase(), _token);
        // Fetches notices once now, then on every tick of the IntervaloAvisosServidor timer.
        _ = PedirAvisosServidorAsync();
        _relojAvisos = new DispatcherTimer { Interval = IntervaloAvisosServidor };
        _relojAvisos.Tick += (_, _) => { _ = PedirAvisosServidorAsync(); };
        _relojAvisos.Start();
        // On close the timer stops and the client is disposed and cleared. A fetch already running
        // keeps its own local reference to the client.
        Closed += (_, _) =>
        {
            _relojAvisos?.Stop();
            _avisosClient?.Dispose();
            _avisosClient = null;
        };
        RecalcularCampana();
    }

    /// <summary>
    /// Takes a local copy of the client so a close in between does not change it mid-call, then
    /// publishes whatever result came back; the bell handler drops results that carry an Error.
    /// </summary>
    private async Task PedirAvisosServidorAsync()
    {
        var cliente = _avisosClient;
        if (cliente == null)
        {
            return;
        }
        var avisos = await cliente.ObtenerAsync(CancellationToken.None);
        _bus.Publicar(avisos);
    }

    private static string RutaPromocionesOcultas()
    {
        return Path.Combine(CarpetaDePreferencias(), "promociones-ocultas");
    }

    /// <summary>
    /// The in-memory setting changes even if writing the marker fails, so in that case the choice
    /// lasts only for this session. Hiding creates the folder and the marker file; showing deletes
    /// the file.
    /// </summary>
    internal void FijarMostrarPromociones(bool mostrar)
    {
        _mostrarPromociones = mostrar;
        try
        {
            string ruta = RutaPromocionesOcultas();
            if (mostrar)
            {
                if (File.Exists(ruta))
                {
                    File.Delete(ruta);
                }
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
                File.WriteAllText(ruta, "1");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Registro.Escribir("Campana: no se pudo guardar la preferencia de promociones: " + ex.Message);
        }
        RecalcularCampana();
        if (_panelCampana is { IsOpen: true })
        {
            PintarListaAvisos();
        }
    }

    /// <summary>
    /// Does nothing until the bell exists. It recomputes the notices from all inputs and the
    /// current UTC time, then updates the badge: 12 unread shows "9+", 3 shows "3", and 0 hides the
    /// badge.
    /// </summary>
    internal void RecalcularCampana()
    {
        if (_botonCampana == null || _insigniaCampana == null || _numeroCampana == null)
        {
            return;
        }
        _avisos = AvisosCampana.Calcular(_campanaActualizacion, _campanaSuscripcion, _campanaSolicitudes,
            _campanaEquipos, DateTime.UtcNow, _campanaServidor, _mostrarPromociones);
        int sinLeer = AvisosSinLeer;
        _numeroCampana.Text = sinLeer > 9 ? "9+" : sinLeer.ToString(CultureInfo.InvariantCulture);
        _insigniaCampana.Visibility = sinLeer > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Screen reader name and tooltip share the text, with singular wording for exactly one
        // unread notice.
        string nombre = sinLeer switch
        {
            0 => "Avisos",
            1 => "Avisos: 1 sin leer",
            _ => $"Avisos: {sinLeer} sin leer",
        };
        AutomationProperties.SetName(_botonCampana, nombre);
        _botonCampana.ToolTip = nombre;
        // If the popup is open its list is repainted so it matches the new notices.
        if (_panelCampana is { IsOpen: true })
        {
            PintarListaAvisos();
        }
    }

    /// <summary>
    /// Rebuilds the whole popup content on each call: a header with an optional "mark all" link,
    /// then either an empty message or one clickable row per notice, and finally the promotion
    /// toggle when it applies.
    /// </summary>
    private void PintarListaAvisos()
    {
        if (_listaAvisos == null)
        {
            return;
        }
        _listaAvisos.Children.Clear();

        var titulo = new TextBlock
        {
            Text = "Avisos",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");

        var cabecera = new DockPanel { Margin = new Thickness(8, 4, 8, 8) };
        if (AvisosSinLeer > 0)
        {
            var marcarTodo = new Button { Content = "Marcar todo como leído", FontSize = 12 };
            marcarTodo.SetResourceReference(StyleProperty, "BotonEnlace");
            AutomationProperties.SetName(marcarTodo, "Marcar todos los avisos como leídos");
            // Marks every notice currently listed as read, saves the set, then recomputes the
            // badge and repaints the list.
            marcarTodo.Click += (_, _) =>
            {
                foreach (var aviso in _avisos)
                {
                    _avisosLeidos.Add(aviso.Id);
                }
                GuardarAvisosLeidos();
                RecalcularCampana();
                PintarListaAvisos();
            };
            DockPanel.SetDock(marcarTodo, Dock.Right);
            cabecera.Children.Add(marcarTodo);
        }
        cabecera.Children.Add(titulo);
        _listaAvisos.Children.Add(cabecera);

        if (_avisos.Count == 0)
        {
            var vacio = new TextBlock
            {
                Text = "No tienes avisos.",
                FontSize = 12.5,
                Margin = new Thickness(8, 6, 8, 12),
            };
            vacio.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
            _listaAvisos.Children.Add(vacio);
            AnadirInterruptorPromociones();
            return;
        }

        foreach (var aviso in _avisos)
        {
            // For a read notice the dot is Hidden rather than Collapsed, so it still takes its
            // space and titles stay aligned; its title also drops to normal weight.
            bool leido = _avisosLeidos.Contains(aviso.Id);

            var punto = new Ellipse
            {
                Width = 7,
                Height = 7,
                Margin = new Thickness(0, 6, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = leido ? Visibility.Hidden : Visibility.Visible,
            };
            // Important notices get the warning colour for their dot, others the accent colour.
            punto.SetResourceReference(Shape.FillProperty, aviso.Importante ? "Brocha.Advertencia" : "Brocha.Acento");

            var textoTitulo = new TextBlock
            {
                Text = aviso.Titulo,
                FontSize = 13,
                FontWeight = leido ? FontWeights.Normal : FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            };
            textoTitulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");

            var textoCuerpo = new TextBlock
            {
                Text = aviso.Texto,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            };
            textoCuerpo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");

            var textos = new StackPanel();
            textos.Children.Add(textoTitulo);
            textos.Children.Add(textoCuerpo);

            var contenidoFila = new DockPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
            DockPanel.SetDock(punto, Dock.Left);
            contenidoFila.Children.Add(punto);
            contenidoFila.Children.Add(textos);

            var fila = new Button
            {
                Content = contenidoFila,
                Margin = new Thickness(0, 1, 0, 1),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            fila.SetResourceReference(StyleProperty, "FilaTabla");
            // Unread rows are announced with a "Sin leer: " prefix before the title.
            AutomationProperties.SetName(fila, (leido ? "" : "Sin leer: ") + aviso.Titulo);
            fila.Click += (_, _) => AbrirAviso(aviso);
            _listaAvisos.Children.Add(fila);
        }
        AnadirInterruptorPromociones();
    }

    /// <summary>
    /// The toggle appears when the server's general notices include a "promocion", or whenever
    /// promotions are hidden, so the user can always turn them back on.
    /// </summary>
    private void AnadirInterruptorPromociones()
    {
        if (_listaAvisos == null)
        {
            return;
        }
        bool hayPromociones = _campanaServidor?.Generales.Any(g => g.Tipo == "promocion") ?? false;
        if (!hayPromociones && _mostrarPromociones)
        {
            return;
        }
        var interruptor = new Button
        {
            Content = _mostrarPromociones ? "Ocultar promociones" : "Mostrar promociones",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(8, 6, 8, 4),
        };
        interruptor.SetResourceReference(StyleProperty, "BotonEnlace");
        interruptor.Click += (_, _) => FijarMostrarPromociones(!_mostrarPromociones);
        _listaAvisos.Children.Add(interruptor);
    }

    /// <summary>
    /// Marks the notice read and saves it, closes the popup, recomputes the badge, then navigates
    /// according to its action; settings actions open the configuration module on the named tab,
    /// and unknown actions only mark the notice read.
    /// </summary>
    internal void AbrirAviso(AvisoCampana aviso)
    {
        _avisosLeidos.Add(aviso.Id);
        GuardarAvisosLeidos();
        if (_panelCampana != null)
        {
            _panelCampana.IsOpen = false;
        }
        RecalcularCampana();
        switch (aviso.Accion)
        {
            case AccionAviso.AbrirActualizaciones:
                IrAModulo("configuracion", "Actualizaciones");
                return;
            case AccionAviso.VerPlan:
                IrAModulo("configuracion", "Suscripción");
                return;
            case AccionAviso.VerSolicitudes:
            case AccionAviso.VerEquipos:
                IrAModulo("monitor_red");
                return;
            case AccionAviso.VerSeguridad:
                IrAModulo("configuracion", "Cuenta y seguridad");
                return;
            default:
                return;
        }
    }

    private static string RutaAvisosLeidos()
    {
        return Path.Combine(CarpetaDePreferencias(), "avisos-leidos.txt");
    }

    /// <summary>
    /// A missing file, one larger than 64 KiB, or an I/O or access error all give an empty read
    /// set, so every current notice counts as unread.
    /// </summary>
    private static HashSet<string> LeerAvisosLeidos()
    {
        try
        {
            var archivo = new FileInfo(RutaAvisosLeidos());
            return archivo.Exists && archivo.Length <= 65536
                ? AvisosCampana.LeerLeidos(File.ReadAllText(archivo.FullName))
                : new HashSet<string>(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Both the read set and the current notices are handed to AvisosCampana.GuardarLeidos to
    /// produce the file text; write failures are only logged and the in-memory set stays as it is.
    /// </summary>
    private void GuardarAvisosLeidos()
    {
        try
        {
            string ruta = RutaAvisosLeidos();
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            File.WriteAllText(ruta, AvisosCampana.GuardarLeidos(_avisosLeidos, _avisos));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Registro.Escribir("Campana: no se pudieron guardar los avisos leídos: " + ex.Message);
        }
    }

    /// <summary>
    /// Created on first use with the XAML overlay parts. The last delegate chooses the control that
    /// receives initial focus for the three known panel types; any other panel gets null.
    /// </summary>
    private GestorCuadros Cuadros =>
        _gestorCuadros ??= new GestorCuadros(this, CapaCuadro, VeloCuadro, DesplazableCuadro, ContenidoCuadro,
            cuadro => cuadro switch
            {
                PanelPlanes planes => planes.PrimerControl(),
                PanelAvisoActualizacion aviso => aviso.PrimerControl(),
                PanelRansomware ransomware => ransomware.PrimerControl(),
                _ => null,
            });

    /// <summary>
    /// False while the overlay manager does not exist yet, without creating it.
    /// </summary>
    internal bool HayCuadro => _gestorCuadros?.Abierto != null;

    internal FrameworkElement? CuadroAbierto => _gestorCuadros?.Abierto;

    /// <summary>
    /// Normal overlays pass false as the third argument and can take a callback that runs when they
    /// close.
    /// </summary>
    internal void MostrarCuadro(FrameworkElement cuadro, Action? alCerrar = null)
    {
        Cuadros.Mostrar(cuadro, alCerrar, false);
    }

    internal void CerrarCuadro()
    {
        _gestorCuadros?.Cerrar();
    }

    /// <summary>
    /// Mandatory overlays pass true and are closed through CerrarCuadroObligatorio instead of
    /// CerrarCuadro.
    /// </summary>
    internal void MostrarCuadroObligatorio(FrameworkElement cuadro)
    {
        Cuadros.Mostrar(cuadro, null, true);
    }

    internal void CerrarCuadroObligatorio()
    {
        _gestorCuadros?.CerrarObligatorio();
    }

    /// <summary>
    /// Wires the "protect this machine" coordinator to the agent (status, enrolment with the
    /// current access token, join state), to dialogs for questions and results, and to a trial
    /// starter. AlProteger refreshes agent, account and subscription after protection is set up.
    /// </summary>
    private void IniciarPrincipal()
    {
        _coordinadorPrincipal = new CoordinadorPrincipal(
            () => _agente.ConsultarEstadoAsync(CancellationToken.None),
            token => _agente.InscribirPrincipalAsync(token, CancellationToken.None),
            () => _agente.ConsultarUnionAsync(CancellationToken.None),
            () => _token.AccessToken,
            (titulo, mensaje, aceptar, cancelar) =>
                DialogoSysaDex.Confirmar(this, titulo, mensaje, aceptar, cancelar, TipoDialogo.Pregunta),
            (titulo, mensaje, salioBien) =>
            {
                DialogoSysaDex.Confirmar(this, titulo, mensaje, "Entendido", "Cerrar",
                    salioBien ? TipoDialogo.Exito : TipoDialogo.Aviso);
            },
            null,
            90,
            async () =>
            {
                // After the trial request, the subscription refresh runs without waiting, so the
                // plan card can pick up the new state.
                var resultado = await _suscripcion.EmpezarPruebaAsync(CancellationToken.None).ConfigureAwait(true);
                _ = _coordinadorSuscripcion.ActualizarAsync();
                return resultado;
            })
        {
            AlProteger = () =>
            {
                _ = ActualizarEstadoAgenteAsync();
                _ = ActualizarEstadoCuentaAsync();
                _ = _coordinadorSuscripcion.ActualizarAsync();
            },
        };

        // Both requests run on the UI thread because they open dialogs.
        _bus.Suscribir<SolicitarProtegerEquipo>(solicitud =>
        {
            Dispatcher.Invoke(() => { _ = _coordinadorPrincipal.ProponerAsync(); });
        });
        _bus.Suscribir<SolicitarRepararSysaDex>(e =>
        {
            Dispatcher.Invoke(() => ReparadorSysaDex.Pedir(this));
        });
        // After EsperaOfertaPrincipal the coordinator proposes protection. Any exception is caught
        // and logged here, because an exception escaping an async void event handler would surface
        // on the dispatcher.
        Loaded += async (_, _) =>
        {
            try
            {
                await Task.Delay(EsperaOfertaPrincipal);
                await _coordinadorPrincipal.ProponerAsync();
            }
            catch (Exception ex)
            {
                Registro.Escribir("oferta de proteger este equipo: " + ex.GetType().Name + ": " + ex.Message);
            }
        };
    }

    /// <summary>
    /// Ransomware alert handler, created on first use with overlay callbacks, the current tray icon
    /// getter and the "it's mine" handler. Its last callback clears the detection-balloon flag, as
    /// every non-detection balloon does in this class.
    /// </summary>
    private AvisoRansomware Ransomware =>
        _avisoRansomware ??= new AvisoRansomware(
            this,
            _agente,
            () => HayCuadro,
            (cuadro, alCerrar) => MostrarCuadro(cuadro, alCerrar),
            CerrarCuadro,
            () => _bandeja,
            EsMioRansomwareAsync,
            false,
            () => _ultimoGloboEsDeDeteccion = false);

    internal PanelRansomware? PanelRansomwareAbierto => _avisoRansomware?.Panel;

    /// <summary>
    /// Static passthrough to AvisoRansomware.RevisionConAgente.
    /// </summary>
    internal static bool RevisionRansomwareConAgente
    {
        get => AvisoRansomware.RevisionConAgente;
        set => AvisoRansomware.RevisionConAgente = value;
    }

    /// <summary>
    /// Called after every agent poll with the suspended count; a non-empty hwid replaces the stored
    /// one, and the count is passed to the ransomware handler.
    /// </summary>
    private void NotarDefensaRansomware(int suspendidos, string hwid)
    {
        if (hwid.Length > 0)
        {
            _hwidAgente = hwid;
        }
        Ransomware.Notar(suspendidos);
    }

    internal void MostrarRansomware(IReadOnlyList<GrupoSuspendido> grupos)
    {
        Ransomware.Mostrar(grupos);
    }

    /// <summary>
    /// Runs only when the group can resume. It needs a danger confirmation and reauth, then adds a
    /// hash exclusion scoped to this machine's hwid, or null if none is known. If the server asks
    /// for confirmation, a threat dialog is shown and the request is resent with the confirm flag
    /// set.
    /// </summary>
    private async Task EsMioRansomwareAsync(GrupoSuspendido grupo)
    {
        if (!grupo.PuedeReanudar)
        {
            return;
        }
        if (!DialogoSysaDex.Confirmar(this, "Es mío, reanudar",
                "Vas a dejar que este programa siga y a excluirlo en este equipo. Hazlo solo si es tuyo y sabes por qué borra las copias de recuperación.",
                "Sí, es mío", "Cancelar", TipoDialogo.Peligro))
        {
            return;
        }
        var dialogo = new ReauthDialog(_reauth, "anadir_exclusion",
            "Vas a excluir este programa en este equipo para que pueda seguir.") { Owner = this };
        if (dialogo.ShowDialog() != true || dialogo.ReauthTokenObtenido == null)
        {
            return;
        }
        string? hwid = _hwidAgente.Length > 0 ? _hwidAgente : null;
        var resultado = await _configuracion.AnadirExclusionConfirmableAsync("Hash", grupo.Hash, hwid,
            dialogo.ReauthTokenObtenido, false, CancellationToken.None);
        if (resultado.RequiereConfirmacion)
        {
            var confirmar = new ConfirmarAmenazaDialog(grupo.Hash, null, null, null, ModoConfirmacion.Excluir) { Owner = this };
            if (confirmar.ShowDialog() != true)
            {
                return;
            }
            resultado = await _configuracion.AnadirExclusionConfirmableAsync("Hash", grupo.Hash, hwid,
                dialogo.ReauthTokenObtenido, true, CancellationToken.None);
        }
        // The panel may already be closed, hence the null checks. On success it shows a busy
        // message and the agent is asked to reload its exclusions, which is what lets the program
        // continue.
        var panel = _avisoRansomware?.Panel;
        if (!resultado.Exito)
        {
            panel?.Error(resultado.Mensaje);
            return;
        }
        panel?.Ocupado("Exclusión guardada. Reanudando el programa… (unos segundos)");
        await _agente.RefrescarExclusionesAsync(CancellationToken.None);
    }

    /// <summary>
    /// Tour requests open it on demand. Each agent state and the first render re-run the automatic
    /// decision, because RecorridoBienvenida.Decidir needs both a painted window and the agent
    /// state.
    /// </summary>
    private void IniciarRecorrido()
    {
        _bus.Suscribir<SolicitarRecorrido>(e =>
        {
            Dispatcher.BeginInvoke(new Action(AbrirRecorrido));
        });
        _esperaRecorrido = _bus.Suscribir<EstadoAgenteActualizado>(e =>
        {
            Dispatcher.BeginInvoke(new Action(RevisarRecorrido));
        });
        ContentRendered += (_, _) =>
        {
            _ventanaPintada = true;
            RevisarRecorrido();
        };
    }

    /// <summary>
    /// Esperar keeps the agent subscription so the next state tries again. Any other decision is
    /// final: the subscription is disposed, Mostrar opens the tour at idle priority, and
    /// MarcarSinMostrar writes the marker so later starts skip it.
    /// </summary>
    private void RevisarRecorrido()
    {
        if (_recorridoRevisado || !_ventanaPintada)
        {
            return;
        }
        var decision = RecorridoAutomatico
            ? RecorridoBienvenida.Decidir(MarcaRecorrido.Existe(), _ultimoEstadoAgente)
            : RecorridoBienvenida.Decision.Nada;
        if (decision == RecorridoBienvenida.Decision.Esperar)
        {
            return;
        }
        _recorridoRevisado = true;
        _esperaRecorrido?.Dispose();
        if (decision == RecorridoBienvenida.Decision.Mostrar)
        {
            Dispatcher.BeginInvoke(new Action(AbrirRecorrido), DispatcherPriority.ApplicationIdle);
            return;
        }
        if (decision == RecorridoBienvenida.Decision.MarcarSinMostrar)
        {
            MarcaRecorrido.Marcar();
        }
    }

    internal CapaRecorrido? RecorridoAbierto => _recorrido;

    /// <summary>
    /// A second request only focuses the open tour. When it closes, its slot is cleared, the marker
    /// is written, and the home module is selected if the window is still loaded and visible.
    /// </summary>
    internal void AbrirRecorrido()
    {
        if (_recorrido != null)
        {
            _recorrido.Focus();
            return;
        }
        _recorrido = new CapaRecorrido(id => IrAModulo(id), BuscarObjetivoDelRecorrido);
        _recorrido.Cerrado += () =>
        {
            HuecoRecorrido.Content = null;
            _recorrido = null;
            MarcaRecorrido.Marcar();
            if (IsLoaded && IsVisible)
            {
                IrAModulo("inicio");
            }
        };
        HuecoRecorrido.Content = _recorrido;
    }

    /// <summary>
    /// Finds the element the tour highlights: the menu item whose module id matches, the first
    /// EscudoGrande inside the current content, or the status pill only while it is visible;
    /// anything else gives null.
    /// </summary>
    private FrameworkElement? BuscarObjetivoDelRecorrido(RecorridoBienvenida.Objetivo objetivo, string idModulo)
    {
        return objetivo switch
        {
            RecorridoBienvenida.Objetivo.Menu => Menu.Items.OfType<ListBoxItem>()
                .FirstOrDefault(i => i.Tag is ModuloCargado { Manifiesto: { } manifiesto } && manifiesto.Id == idModulo),
            RecorridoBienvenida.Objetivo.Escudo => Descendiente<EscudoGrande>(Contenido),
            RecorridoBienvenida.Objetivo.Estado => PastillaCaja.IsVisible ? PastillaCaja : null,
            _ => null,
        };
    }

    /// <summary>El primer elemento de tipo <typeparamref name="T"/> bajo <paramref name="raiz"/> en el árbol visual, a lo ancho.</summary>
    private static T? Descendiente<T>(DependencyObject raiz) where T : FrameworkElement
    {
        // Breadth-first search starting from the root's children, so the root itself is never
        // returned and the shallowest match wins; it gives null when nothing matches, for example
        // before the content has been templated.
        var pendientes = new Queue<DependencyObject>();
        pendientes.Enqueue(raiz);
        while (pendientes.Count > 0)
        {
            var actual = pendientes.Dequeue();
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(actual); i++)
            {
                var hijo = VisualTreeHelper.GetChild(actual, i);
                if (hijo is T encontrado)
                {
                    return encontrado;
                }
                pendientes.Enqueue(hijo);
            }
        }
        return null;
    }

    /// <summary>
    /// Places the plan card in the sidebar. Clicking it opens the plans overlay or the Suscripción
    /// tab, depending on AbrePlanes. Successful subscription events are cached and painted, failed
    /// ones are ignored, and the coordinator gets a shell URL opener, a reauth callback and
    /// confirmation dialogs.
    /// </summary>
    private void IniciarSuscripcion(Uri urlBackend)
    {
        ZonaPlan.Content = _tarjetaPlan;
        _tarjetaPlan.Click += (_, _) =>
        {
            if (_tarjetaPlan.AbrePlanes)
            {
                AbrirPlanes();
                return;
            }
            IrAModulo("configuracion", "Suscripción");
        };
        _bus.Suscribir<SuscripcionActualizada>(e =>
        {
            if (e.Error == null)
            {
                _ultimaSuscripcion = e;
                _tarjetaPlan.Pintar(e);
            }
        });
        _bus.Suscribir<SolicitarVerPlanes>(e =>
        {
            Dispatcher.BeginInvoke(new Action(AbrirPlanes));
        });
        // The first refresh and the periodic plan timer start on Loaded, after the coordinator
        // created further down in this method exists.
        Loaded += (_, _) =>
        {
            _ = _coordinadorSuscripcion.ActualizarAsync();
            _relojPlan = new DispatcherTimer { Interval = IntervaloTarjetaPlan };
            _relojPlan.Tick += (_, _) => { _ = _coordinadorSuscripcion.ActualizarAsync(); };
            _relojPlan.Start();
        };
        _suscripcion = new SuscripcionClient(urlBackend, _token);
        // The reauth callback returns null when the dialog is cancelled, otherwise the token it
        // obtained.
        _coordinadorSuscripcion = new CoordinadorSuscripcion(
            _suscripcion,
            _bus,
            url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }),
            (accion, aviso) =>
            {
                var dialogo = new ReauthDialog(_reauth, accion, aviso) { Owner = this };
                if (dialogo.ShowDialog() != true)
                {
                    return null;
                }
                return dialogo.ReauthTokenObtenido;
            },
            texto => DialogoSysaDex.Confirmar(this, "Desactivar el cobro automático", texto, "Desactivar", "Cancelar", TipoDialogo.Aviso),
            null,
            (texto, boton) => DialogoSysaDex.Confirmar(this, "Cambiar de plan", texto, boton, "Cancelar", TipoDialogo.Aviso));
    }

    /// <summary>
    /// At most one plans overlay at a time. Opening it triggers a subscription refresh, and closing
    /// it releases the panel and clears the field so it can be opened again.
    /// </summary>
    private void AbrirPlanes()
    {
        if (_panelPlanes != null)
        {
            return;
        }
        var panel = new PanelPlanes(_bus, _ultimaSuscripcion);
        _panelPlanes = panel;
        panel.CerrarPedido += CerrarCuadro;
        _ = _coordinadorSuscripcion.ActualizarAsync();
        MostrarCuadro(panel, () =>
        {
            panel.Soltar();
            _panelPlanes = null;
        });
    }

    /// <summary>
    /// The time is stamped before the request, so activations while it is in flight are already
    /// inside the five-minute gap and do not start another check.
    /// </summary>
    private async Task RevisarTerminosAsync()
    {
        _ultimaRevisionTerminos = DateTime.UtcNow;
        var perfil = await _mfa.ObtenerPerfilAsync(CancellationToken.None);
        AtenderTerminos(perfil);
    }

    private void RevisarTerminosAlVolver()
    {
        if (DateTime.UtcNow - _ultimaRevisionTerminos < EsperaEntreRevisionesTerminos)
        {
            return;
        }
        _ = RevisarTerminosAsync();
    }

    /// <summary>
    /// Only a successful profile with pending terms shows the acceptance overlay, on the UI thread;
    /// errors are ignored and the next check retries.
    /// </summary>
    private void AtenderTerminos(PerfilActualizado perfil)
    {
        if (perfil.Error == null && perfil.TerminosPendientes)
        {
            Dispatcher.Invoke(MostrarAceptacion);
        }
    }

    /// <summary>
    /// The acceptance overlay is mandatory; declining routes to the normal logout flow, with its
    /// own confirmation.
    /// </summary>
    private void MostrarAceptacion()
    {
        MostrarCuadroObligatorio(PanelLegal.Aceptacion(AceptarTerminosAsync,
            () => AlCerrarSesion(this, new RoutedEventArgs())));
    }

    /// <summary>
    /// Returns the error text for the panel to show, or null after closing the mandatory overlay on
    /// success.
    /// </summary>
    private async Task<string?> AceptarTerminosAsync()
    {
        var (exito, error) = await _mfa.AceptarTerminosAsync("2026-11-12", CancellationToken.None);
        if (!exito)
        {
            return error;
        }
        CerrarCuadroObligatorio();
        return null;
    }

    /// <summary>
    /// A disconnected agent overrides the account state. Otherwise the account shield picks text
    /// and colours, and an unknown or missing state hides the pill. Brushes are resource
    /// references, while the background is built from a Color resource.
    /// </summary>
    private void PintarPastilla()
    {
        (string Texto, string Brocha, string Recurso)? pastilla;
        if (_ultimoEstadoAgente is { Conectado: false })
        {
            pastilla = ("Sin conexión con el agente", "Brocha.Advertencia", "Color.Pildora.Advertencia");
        }
        else
        {
            pastilla = _ultimoEstadoCuenta?.Estado switch
            {
                EstadoEscudo.Ok => ("Protegido", "Brocha.Exito", "Color.Pildora.Exito"),
                EstadoEscudo.Advertencia => ("Atención", "Brocha.Advertencia", "Color.Pildora.Advertencia"),
                EstadoEscudo.Amenaza => ("Amenaza activa", "Brocha.Amenaza", "Color.Pildora.Amenaza"),
                _ => null,
            };
        }
        if (pastilla is not { } valor)
        {
            Pastilla.Visibility = Visibility.Collapsed;
            return;
        }
        PastillaTexto.Text = valor.Texto;
        PastillaTexto.SetResourceReference(TextBlock.ForegroundProperty, valor.Brocha);
        PastillaPunto.SetResourceReference(Shape.FillProperty, valor.Brocha);
        Pastilla.Background = new SolidColorBrush((Color)FindResource(valor.Recurso));
        Pastilla.BorderBrush = Brushes.Transparent;
        Pastilla.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Async void click handler. The server is told about the logout on a best-effort basis; then
    /// the stored session is deleted, the window is marked as exiting, the single-instance lock is
    /// released so a new process can start, and the app relaunches itself and shuts down.
    /// </summary>
    private async void AlCerrarSesion(object sender, RoutedEventArgs e)
    {
        if (!DialogoSysaDex.Confirmar(this, "Cerrar sesión",
                "Se cerrará tu sesión en este equipo y tendrás que volver a iniciarla. La protección de SysaDex sigue funcionando.\n\n¿Cerrar sesión?",
                "Cerrar sesión", "Cancelar", TipoDialogo.Pregunta))
        {
            return;
        }
        BotonCerrarSesion.IsEnabled = false;
        try
        {
            await _auth.CerrarSesionAsync(_token.AccessToken, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Registro.Escribir("MainWindow: no se pudo avisar al servidor del cierre de sesión: " + ex.Message);
        }
        SesionPersistida.Borrar();
        _saliendo = true;
        App.SoltarInstanciaUnica();
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Starts a quick or full scan of the system roots and publishes the outcome on the UI thread.
    /// On success it refreshes the agent state, which starts scan polling, and the retained
    /// detections.
    /// </summary>
    private async Task EjecutarEscaneoDeRaicesAsync(TipoEscaneoRaices tipo)
    {
        var resultado = await _agente.IniciarEscaneoDeRaicesAsync(tipo, CancellationToken.None);
        string nombre = tipo == TipoEscaneoRaices.Completo ? "completo" : "rápido";
        Dispatcher.Invoke(() =>
        {
            string mensaje = resultado.Iniciado
                ? "Escaneo " + nombre + " iniciado. Lo que se encuentre quedará retenido 24 horas para que tú decidas."
                : resultado.Error ?? "No se pudo iniciar el escaneo.";
            _bus.Publicar(new EscaneoIniciado(resultado.Iniciado, mensaje));
        });
        if (resultado.Iniciado)
        {
            await ActualizarEstadoAgenteAsync();
            await ActualizarRetencionesAsync();
        }
    }

    /// <summary>
    /// Same flow as the root scan but for one folder; the success message says findings wait for
    /// the user's decision.
    /// </summary>
    private async Task EjecutarEscaneoAsync(string ruta)
    {
        var resultado = await _agente.IniciarEscaneoAsync(ruta, CancellationToken.None);
        Dispatcher.Invoke(() =>
        {
            string mensaje = resultado.Iniciado
                ? "Escaneo iniciado. Lo que se encuentre quedará pendiente para que tú decidas."
                : resultado.Error ?? "No se pudo iniciar el escaneo.";
            _bus.Publicar(new EscaneoIniciado(resultado.Iniciado, mensaje));
        });
        if (resultado.Iniciado)
        {
            await ActualizarEstadoAgenteAsync();
            await ActualizarRetencionesAsync();
        }
    }

    /// <summary>
    /// An unknown id does nothing. If the module is already selected, ModuloMostrado is republished
    /// only when a tab was requested and the module is loaded; otherwise the requested tab is set
    /// only while the selection changes.
    /// </summary>
    private void IrAModulo(string id, string? pestana = null)
    {
        foreach (var item in Menu.Items.OfType<ListBoxItem>())
        {
            if (item.Tag is not ModuloCargado modulo || modulo.Manifiesto is not { } manifiesto || manifiesto.Id != id)
            {
                continue;
            }
            if (Menu.SelectedItem == item)
            {
                if (pestana != null && modulo.Cargado)
                {
                    _bus.Publicar(new ModuloMostrado(manifiesto.Id, pestana));
                }
                return;
            }
            _pestanaPedida = pestana;
            Menu.SelectedItem = item;
            _pestanaPedida = null;
            return;
        }
    }

    /// <summary>
    /// Recent activity is the first page of 5 incidents across all machines (null hwid), mapped to
    /// home-screen activity lines.
    /// </summary>
    private async Task ActualizarActividadAsync()
    {
        var resultado = await _red.ListarIncidentesAsync(null, 1, 5, CancellationToken.None);
        var items = resultado.Items
            .Select(i => EstadoInicio.ActividadDeIncidente(i.Ruta, i.Accion, i.Fecha))
            .ToList();
        Dispatcher.Invoke(() => _bus.Publicar(new ActividadRecienteActualizada(items, resultado.Error)));
    }

    /// <summary>
    /// Missing fields default to empty text or 0, and automatic updates default to on; the error is
    /// kept only when the agent could not be reached. The snapshot is cached, polling is adjusted
    /// and the event published, all on the UI thread.
    /// </summary>
    private async Task ActualizarProgramaAsync()
    {
        var resultado = await _agente.ConsultarActualizacionAsync(CancellationToken.None);
        var datos = resultado.Datos;
        var evento = new ActualizacionProgramaActualizada(
            resultado.Conectado,
            datos?.Version ?? "",
            datos?.Automatica ?? true,
            datos?.Estado ?? "",
            datos?.VersionDisponible ?? "",
            datos?.Notas ?? "",
            datos?.Motivo ?? "",
            datos?.Ultima ?? "",
            datos?.UltimaVersion ?? "",
            datos?.UltimaMotivo ?? "",
            resultado.Conectado ? null : resultado.Error,
            datos?.Descargados ?? 0,
            datos?.Total ?? 0,
            datos?.MsDescarga ?? 0,
            datos?.Comprobada ?? 0);
        Dispatcher.Invoke(() =>
        {
            _ultimaActualizacionPrograma = evento;
            AjustarSondeoDeActualizacion(evento);
            _bus.Publicar(evento);
        });
    }

    /// <summary>
    /// The fast-polling window opens before the order is sent, so status reads that do not yet show
    /// the agent busy still keep polling. For example, an order at time T keeps 500 ms polling
    /// until T+30 s. The outcome is published, then status is refreshed.
    /// </summary>
    private async Task EjecutarOrdenActualizacionAsync(OrdenActualizacion orden, string mensajeOk)
    {
        Dispatcher.Invoke(() => { _sondeoActualizacionHasta = DateTime.UtcNow + VentanaSondeoTrasOrden; });
        var resultado = await _agente.EnviarOrdenActualizacionAsync(orden, CancellationToken.None);
        Dispatcher.Invoke(() =>
        {
            string mensaje = resultado.Exito ? mensajeOk : resultado.Error ?? "No se pudo completar la acción.";
            _bus.Publicar(new AccionActualizacionCompletada(resultado.Exito, mensaje));
        });
        await ActualizarProgramaAsync();
    }

    /// <summary>
    /// ??= keeps a single poller. Because every poll comes back here through
    /// ActualizarProgramaAsync, the poller stops itself once the agent is idle and the window has
    /// passed.
    /// </summary>
    private void AjustarSondeoDeActualizacion(ActualizacionProgramaActualizada e)
    {
        if (TextosActualizacion.Ocupado(e) || DateTime.UtcNow < _sondeoActualizacionHasta)
        {
            _sondeoActualizacion ??= new RefrescoPeriodico(ActualizarProgramaAsync, IntervaloSondeoActualizacion);
        }
        else if (_sondeoActualizacion != null)
        {
            _sondeoActualizacion.Dispose();
            _sondeoActualizacion = null;
        }
    }

    /// <summary>
    /// Uses the last known available version in the confirmation text, falling back to a generic
    /// phrase when none is known; on cancel a failed "Cancelado." result is published.
    /// </summary>
    private async Task EjecutarActualizarAhoraAsync()
    {
        string? disponible = _ultimaActualizacionPrograma?.VersionDisponible;
        string version = string.IsNullOrEmpty(disponible) ? "la nueva versión" : disponible;
        if (!DialogoSysaDex.Confirmar(this, "Actualizar SysaDex",
                "Se va a instalar " + version + ". La protección se reinicia durante unos segundos y, si algo falla, SysaDex vuelve solo a la versión anterior.\n\n¿Actualizar ahora?",
                "Actualizar", "Cancelar", TipoDialogo.Pregunta))
        {
            _bus.Publicar(new AccionActualizacionCompletada(false, "Cancelado."));
            return;
        }
        await EjecutarOrdenActualizacionAsync(OrdenActualizacion.ActualizarAhora,
            "Actualizando… la aplicación puede cerrarse un momento.");
    }

    /// <summary>
    /// Turning automatic updates on needs no confirmation; turning them off needs a danger
    /// confirmation. On cancel the status is fetched again, so views receive the unchanged setting.
    /// </summary>
    private async Task EjecutarCambiarAutomaticaAsync(bool activar)
    {
        if (!activar && !DialogoSysaDex.Confirmar(this, "Desactivar actualización automática",
                "Sin actualización automática, este equipo NO recibirá correcciones de seguridad ni nuevas reglas del programa hasta que pulses «Actualizar ahora». Un programa de seguridad desactualizado deja de proteger bien.\n\n¿Desactivar la actualización automática?",
                "Desactivar", "Cancelar", TipoDialogo.Peligro))
        {
            _bus.Publicar(new AccionActualizacionCompletada(false, "Cancelado."));
            await ActualizarProgramaAsync();
            return;
        }
        await EjecutarOrdenActualizacionAsync(
            activar ? OrdenActualizacion.AutomaticaSi : OrdenActualizacion.AutomaticaNo,
            activar ? "Actualización automática activada." : "Actualización automática desactivada.");
    }

    /// <summary>
    /// Caches and publishes the account state on the UI thread, then refreshes the tray, which also
    /// runs the detection balloon check.
    /// </summary>
    private async Task ActualizarEstadoCuentaAsync()
    {
        var estado = await _panel.ObtenerEstadoAsync(CancellationToken.None);
        Dispatcher.Invoke(() =>
        {
            _ultimoEstadoCuenta = estado;
            _bus.Publicar(estado);
            ActualizarBandeja();
        });
    }

    /// <summary>
    /// pendienteDeConfigurar is true only when the agent answers, is not configured and reports its
    /// backend ready. The last flag checks whether protection was removed, and only when the agent
    /// is unreachable.
    /// </summary>
    private async Task ActualizarEstadoAgenteAsync()
    {
        var resultado = await _agente.ConsultarEstadoAsync(CancellationToken.None);
        bool pendienteDeConfigurar = resultado.Conectado
            && resultado.Estado is { Configurado: false, BackendListo: true };
        var estado = new EstadoAgenteActualizado(
            resultado.Conectado,
            resultado.Estado?.MonitorActivo,
            resultado.Estado?.SesionActiva,
            resultado.Estado?.ProteccionDesactivada,
            resultado.Error,
            pendienteDeConfigurar,
            resultado.Estado?.UltimoEscaneo,
            resultado.Estado?.Escaneo,
            resultado.Estado?.PrimerAnalisisHecho,
            resultado.Estado?.Amsi,
            !resultado.Conectado && ReparadorSysaDex.ProteccionEliminada());
        // The filtered state is what is cached, published and used for the tray and scan polling;
        // the ransomware count and hwid come from the raw result.
        Dispatcher.Invoke(() =>
        {
            var filtrado = _toleranciaAgente.Filtrar(estado);
            _ultimoEstadoAgente = filtrado;
            _bus.Publicar(filtrado);
            ActualizarBandeja();
            AjustarSondeoDeEscaneo(filtrado.Escaneo);
            NotarDefensaRansomware(resultado.Estado?.RansomwareSuspendidos ?? 0, resultado.Estado?.Hwid ?? "");
        });
    }

    /// <summary>
    /// A poller exists only while a scan is in progress; each poll re-enters here through
    /// ActualizarEstadoAgenteAsync and stops the poller when the scan ends.
    /// </summary>
    private void AjustarSondeoDeEscaneo(AvanceEscaneo? avance)
    {
        if (avance is { EnCurso: true })
        {
            _sondeoEscaneo ??= new RefrescoPeriodico(ActualizarEstadoAgenteAsync, IntervaloSondeoEscaneo);
        }
        else if (_sondeoEscaneo != null)
        {
            _sondeoEscaneo.Dispose();
            _sondeoEscaneo = null;
        }
    }

    /// <summary>
    /// An error starting with "No hay ningún escaneo" means there was nothing to cancel and is not
    /// shown; other failures are published as EscaneoIniciado(false). The agent state is refreshed
    /// either way.
    /// </summary>
    private async Task CancelarEscaneoAsync()
    {
        var resultado = await _agente.CancelarEscaneoAsync(CancellationToken.None);
        if (!resultado.Iniciado
            && resultado.Error is { } error
            && !error.StartsWith("No hay ningún escaneo", StringComparison.Ordinal))
        {
            Dispatcher.Invoke(() => _bus.Publicar(new EscaneoIniciado(false, error)));
        }
        await ActualizarEstadoAgenteAsync();
    }

    /// <summary>
    /// The list is stored before publishing, so confirmation dialogs opened afterwards see the same
    /// items.
    /// </summary>
    private async Task ActualizarCuarentenaAsync()
    {
        var estado = await _cuarentena.ListarAsync(CancellationToken.None);
        _incidentesVistos = estado.Items;
        Dispatcher.Invoke(() => _bus.Publicar(estado));
    }

    /// <summary>
    /// Shows the restore confirmation with the incident's path, severity, method and local
    /// detection time when the id is in the last list, or a generic label otherwise; cancelling
    /// publishes "Cancelado.".
    /// </summary>
    private async Task EjecutarRestaurarIncidenteAsync(string incidenteId)
    {
        var incidente = _incidentesVistos.FirstOrDefault(i => i.Id == incidenteId);
        var confirmar = new ConfirmarAmenazaDialog(
            incidente?.RutaArchivoLocal ?? "Archivo en cuarentena",
            incidente?.NivelGravedad,
            incidente?.MetodoDeteccion,
            incidente == null ? null : EstadoInicio.FechaYHoraLocal(incidente.FechaDeteccion, CultureInfo.CurrentCulture),
            ModoConfirmacion.Restaurar)
        { Owner = this };
        if (confirmar.ShowDialog() != true)
        {
            _bus.Publicar(new AccionCuarentenaCompletada(incidenteId, false, "Cancelado."));
            return;
        }
        await EjecutarAccionCuarentenaAsync(incidenteId, "restaurar_cuarentena",
            "Vas a restaurar este archivo de la cuarentena.", _cuarentena.RestaurarAsync);
    }

    /// <summary>
    /// Shared reauth step for single quarantine actions: the token goes to the real action, the
    /// result is published, and the list is reloaded. After a success the periodic status refresh
    /// runs early.
    /// </summary>
    private async Task EjecutarAccionCuarentenaAsync(string incidenteId, string accion, string mensajeAccion,
        Func<string, string, CancellationToken, Task<(bool, string)>> accionReal)
    {
        var dialogo = new ReauthDialog(_reauth, accion, mensajeAccion) { Owner = this };
        if (dialogo.ShowDialog() != true || dialogo.ReauthTokenObtenido == null)
        {
            _bus.Publicar(new AccionCuarentenaCompletada(incidenteId, false, "Cancelado."));
            return;
        }
        var (exito, mensaje) = await accionReal(incidenteId, dialogo.ReauthTokenObtenido, CancellationToken.None);
        _bus.Publicar(new AccionCuarentenaCompletada(incidenteId, exito, mensaje));
        await ActualizarCuarentenaAsync();
        if (exito)
        {
            _refrescoEstado?.Disparar();
        }
    }

    /// <summary>
    /// Ids are deduplicated ordinally, so ["a","a","b"] becomes 2, then checked against 1 to
    /// MaximoLote. Paths for the confirmation come from the last list, with a generic label for
    /// unknown ids.
    /// </summary>
    private async Task EjecutarRestaurarLoteAsync(IReadOnlyList<string> incidenteIds)
    {
        var ids = incidenteIds.Distinct(StringComparer.Ordinal).ToList();
        if (ids.Count == 0 || ids.Count > MaximoLote)
        {
            _bus.Publicar(new AccionCuarentenaLoteCompletada(false, $"Elige entre 1 y {MaximoLote} archivos."));
            return;
        }
        var rutas = ids
            .Select(id => _incidentesVistos.FirstOrDefault(i => i.Id == id)?.RutaArchivoLocal ?? "Archivo en cuarentena")
            .ToList();
        var confirmar = new ConfirmarAmenazaDialog(rutas) { Owner = this };
        if (confirmar.ShowDialog() != true)
        {
            _bus.Publicar(new AccionCuarentenaLoteCompletada(false, "Cancelado."));
            return;
        }
        await EjecutarLoteCuarentenaAsync(ids, true,
            "Vas a restaurar " + CuarentenaEnLote.Archivos(ids.Count) + " de la cuarentena.",
            _cuarentena.RestaurarLoteAsync);
    }

    /// <summary>
    /// Batch delete uses a plain danger confirmation instead of the threat dialog, then the shared
    /// batch flow.
    /// </summary>
    private async Task EjecutarEliminarLoteAsync(IReadOnlyList<string> incidenteIds)
    {
        var ids = incidenteIds.Distinct(StringComparer.Ordinal).ToList();
        if (ids.Count == 0 || ids.Count > MaximoLote)
        {
            _bus.Publicar(new AccionCuarentenaLoteCompletada(false, $"Elige entre 1 y {MaximoLote} archivos."));
            return;
        }
        if (!DialogoSysaDex.Confirmar(this, "Eliminar de cuarentena",
                "Esto borra " + CuarentenaEnLote.Archivos(ids.Count) + " de la cuarentena para siempre. ¿Continuar?",
                "Eliminar", "Cancelar", TipoDialogo.Peligro))
        {
            _bus.Publicar(new AccionCuarentenaLoteCompletada(false, "Cancelado."));
            return;
        }
        await EjecutarLoteCuarentenaAsync(ids, false,
            "Vas a eliminar " + CuarentenaEnLote.Archivos(ids.Count) + " de la cuarentena para siempre.",
            _cuarentena.EliminarLoteAsync);
    }

    /// <summary>
    /// The reauth action name depends on the direction. The success message is built from done and
    /// skipped counts, and the early status refresh runs only when at least one file was processed.
    /// </summary>
    private async Task EjecutarLoteCuarentenaAsync(List<string> ids, bool restaurar, string mensajeAccion,
        Func<IReadOnlyList<string>, string, CancellationToken, Task<ResultadoLoteCuarentena>> accionReal)
    {
        var dialogo = new ReauthDialog(_reauth, restaurar ? "restaurar_cuarentena_lote" : "eliminar_cuarentena_lote",
            mensajeAccion) { Owner = this };
        if (dialogo.ShowDialog() != true || dialogo.ReauthTokenObtenido == null)
        {
            _bus.Publicar(new AccionCuarentenaLoteCompletada(false, "Cancelado."));
            return;
        }
        var resultado = await accionReal(ids, dialogo.ReauthTokenObtenido, CancellationToken.None);
        string mensaje = resultado.Exito
            ? CuarentenaEnLote.Resultado(restaurar, resultado.Hechos, resultado.Omitidos)
            : resultado.Error ?? "No se pudo completar la acción.";
        _bus.Publicar(new AccionCuarentenaLoteCompletada(resultado.Exito, mensaje));
        await ActualizarCuarentenaAsync();
        if (resultado.Exito && resultado.Hechos > 0)
        {
            _refrescoEstado?.Disparar();
        }
    }

    /// <summary>
    /// Fetches configuration and publishes it on the UI thread.
    /// </summary>
    private async Task ActualizarConfiguracionAsync()
    {
        var estado = await _configuracion.ObtenerAsync(CancellationToken.None);
        Dispatcher.Invoke(() => _bus.Publicar(estado));
    }

    /// <summary>
    /// Saving policies needs no reauth; the result is published, then configuration is reloaded.
    /// </summary>
    private async Task GuardarPoliticasAsync(string modoOperacion, string nivelHeuristico)
    {
        var (exito, mensaje) = await _configuracion.GuardarPoliticasAsync(modoOperacion, nivelHeuristico, CancellationToken.None);
        _bus.Publicar(new AccionConfiguracionCompletada(exito, mensaje));
        await ActualizarConfiguracionAsync();
    }

    /// <summary>
    /// Shared reauth step for configuration actions; after any non-cancelled attempt configuration
    /// is reloaded, so the view shows the server state.
    /// </summary>
    private async Task EjecutarAccionConfiguracionAsync(string accion, string mensajeAccion,
        Func<string, Task<(bool, string)>> accionReal)
    {
        var dialogo = new ReauthDialog(_reauth, accion, mensajeAccion) { Owner = this };
        if (dialogo.ShowDialog() != true || dialogo.ReauthTokenObtenido == null)
        {
            _bus.Publicar(new AccionConfiguracionCompletada(false, "Cancelado."));
            return;
        }
        var (exito, mensaje) = await accionReal(dialogo.ReauthTokenObtenido);
        _bus.Publicar(new AccionConfiguracionCompletada(exito, mensaje));
        await ActualizarConfiguracionAsync();
    }

    /// <summary>
    /// Two-step exclusion: the first request is sent without the confirm flag. If the server asks
    /// for confirmation, the threat dialog is shown and the same request, with the same reauth
    /// token, is resent with the flag set.
    /// </summary>
    private async Task EjecutarAnadirExclusionAsync(string tipo, string valor, string equipoHwid)
    {
        var dialogo = new ReauthDialog(_reauth, "anadir_exclusion", "Vas a añadir una exclusión real a tu cuenta.") { Owner = this };
        if (dialogo.ShowDialog() != true || dialogo.ReauthTokenObtenido == null)
        {
            _bus.Publicar(new AccionConfiguracionCompletada(false, "Cancelado."));
            return;
        }
        var resultado = await _configuracion.AnadirExclusionConfirmableAsync(tipo, valor, equipoHwid,
            dialogo.ReauthTokenObtenido, false, CancellationToken.None);
        if (resultado.RequiereConfirmacion)
        {
            var confirmar = new ConfirmarAmenazaDialog(valor, null, null, null, ModoConfirmacion.Excluir) { Owner = this };
            if (confirmar.ShowDialog() != true)
            {
                _bus.Publicar(new AccionConfiguracionCompletada(false, "Cancelado."));
                return;
            }
            resultado = await _configuracion.AnadirExclusionConfirmableAsync(tipo, valor, equipoHwid,
                dialogo.ReauthTokenObtenido, true, CancellationToken.None);
        }
        _bus.Publicar(new AccionConfiguracionCompletada(resultado.Exito, resultado.Mensaje));
        await ActualizarConfiguracionAsync();
    }

    /// <summary>
    /// Both passwords go to the backend together with the reauth token; nothing is reloaded
    /// afterwards.
    /// </summary>
    private async Task EjecutarCambioPasswordAsync(string passwordActual, string passwordNueva)
    {
        var dialogo = new ReauthDialog(_reauth, "cambiar_password", "Vas a cambiar tu contraseña.") { Owner = this };
        if (dialogo.ShowDialog() != true || dialogo.ReauthTokenObtenido == null)
        {
            _bus.Publicar(new CambioPasswordCompletado(false, "Cancelado."));
            return;
        }
        var (exito, mensaje) = await _configuracion.CambiarPasswordAsync(passwordActual, passwordNueva,
            dialogo.ReauthTokenObtenido, CancellationToken.None);
        _bus.Publicar(new CambioPasswordCompletado(exito, mensaje));
    }

    /// <summary>
    /// The machine's hwid is read from a live agent query before reauth, so the user is not asked
    /// for credentials when the agent cannot be reached.
    /// </summary>
    private async Task EjecutarDesactivarProteccionAsync(int duracionMinutos)
    {
        var agente = await _agente.ConsultarEstadoAsync(CancellationToken.None);
        if (!agente.Conectado || agente.Estado == null || string.IsNullOrEmpty(agente.Estado.Hwid))
        {
            _bus.Publicar(new AccionProteccionCompletada(false, "No se pudo consultar el agente local de este equipo."));
            return;
        }
        var dialogo = new ReauthDialog(_reauth, "desactivar_proteccion",
            "Vas a desactivar temporalmente la protección en tiempo real de este equipo.") { Owner = this };
        if (dialogo.ShowDialog() != true || dialogo.ReauthTokenObtenido == null)
        {
            _bus.Publicar(new AccionProteccionCompletada(false, "Cancelado."));
            return;
        }
        var (exito, mensaje) = await _configuracion.DesactivarProteccionAsync(agente.Estado.Hwid, duracionMinutos,
            dialogo.ReauthTokenObtenido, CancellationToken.None);
        _bus.Publicar(new AccionProteccionCompletada(exito, mensaje));
    }

    /// <summary>
    /// Maps the agent's retained items to DeteccionRetenida; the error is kept only when the agent
    /// could not be reached.
    /// </summary>
    private async Task ActualizarRetencionesAsync()
    {
        var resultado = await _agente.ListarRetencionesAsync(CancellationToken.None);
        var items = resultado.Items
            .Select(i => new DeteccionRetenida(i.Id, i.Ruta, i.Hash, i.VenceEn, i.TipoAmenaza, i.Familia))
            .ToList();
        Dispatcher.Invoke(() =>
            _bus.Publicar(new RetencionesActualizadas(items, resultado.Conectado ? null : resultado.Error)));
    }

    /// <summary>
    /// Skipping needs the hwid from a live agent query and reauth. On success a note that the file
    /// returns shortly is appended, then the agent is synced before the list is reloaded.
    /// </summary>
    private async Task EjecutarOmitirDeteccionAsync(long id, string hashSha256)
    {
        var agente = await _agente.ConsultarEstadoAsync(CancellationToken.None);
        if (!agente.Conectado || agente.Estado == null || string.IsNullOrEmpty(agente.Estado.Hwid))
        {
            _bus.Publicar(new AccionRetencionCompletada(id, false, "No se pudo consultar el agente local de este equipo."));
            return;
        }
        var dialogo = new ReauthDialog(_reauth, "omitir_deteccion",
            "Vas a omitir esta detección: el archivo volverá a tu equipo y no se avisará de nuevo.") { Owner = this };
        if (dialogo.ShowDialog() != true || dialogo.ReauthTokenObtenido == null)
        {
            _bus.Publicar(new AccionRetencionCompletada(id, false, "Cancelado."));
            return;
        }
        var (exito, mensaje) = await _escaneo.OmitirAsync(agente.Estado.Hwid, hashSha256,
            dialogo.ReauthTokenObtenido, CancellationToken.None);
        _bus.Publicar(new AccionRetencionCompletada(id, exito,
            exito ? mensaje + " El archivo vuelve a tu equipo en unos segundos." : mensaje));
        await SincronizarYActualizarRetencionesAsync(exito);
    }

    /// <summary>
    /// Empty hashes are dropped and the rest deduplicated case-insensitively, so "AB", "ab" and ""
    /// count as 1. The result uses id 0 because it covers several detections.
    /// </summary>
    private async Task EjecutarOmitirLoteAsync(IReadOnlyList<DeteccionRetenida> items)
    {
        var hashes = items
            .Select(i => i.HashSha256)
            .Where(h => !string.IsNullOrEmpty(h))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (hashes.Count == 0 || hashes.Count > MaximoLote)
        {
            _bus.Publicar(new AccionRetencionCompletada(0, false,
                $"Elige entre 1 y {MaximoLote} detecciones para omitir de una vez."));
            return;
        }
        var agente = await _agente.ConsultarEstadoAsync(CancellationToken.None);
        if (!agente.Conectado || agente.Estado == null || string.IsNullOrEmpty(agente.Estado.Hwid))
        {
            _bus.Publicar(new AccionRetencionCompletada(0, false, "No se pudo consultar el agente local de este equipo."));
            return;
        }
        var dialogo = new ReauthDialog(_reauth, "omitir_deteccion",
            $"Vas a omitir {hashes.Count} detecciones: los archivos volverán a tu equipo y no se avisará de nuevo.") { Owner = this };
        if (dialogo.ShowDialog() != true || dialogo.ReauthTokenObtenido == null)
        {
            _bus.Publicar(new AccionRetencionCompletada(0, false, "Cancelado."));
            return;
        }
        var (exito, mensaje) = await _escaneo.OmitirLoteAsync(agente.Estado.Hwid, hashes,
            dialogo.ReauthTokenObtenido, CancellationToken.None);
        _bus.Publicar(new AccionRetencionCompletada(0, exito,
            exito ? mensaje + " Los archivos vuelven a tu equipo en unos segundos." : mensaje));
        await SincronizarYActualizarRetencionesAsync(exito);
    }

    /// <summary>
    /// Only after an accepted skip: ask the agent to sync; if it reports failure, wait 11 seconds
    /// and try once more, ignoring that result; then pause 3 seconds before reloading retentions.
    /// </summary>
    private async Task SincronizarYActualizarRetencionesAsync(bool omisionAceptada)
    {
        if (omisionAceptada)
        {
            if (!await _agente.SincronizarAsync(CancellationToken.None))
            {
                await Task.Delay(TimeSpan.FromSeconds(11));
                await _agente.SincronizarAsync(CancellationToken.None);
            }
            await Task.Delay(TimeSpan.FromSeconds(3));
        }
        await ActualizarRetencionesAsync();
    }

    /// <summary>
    /// Confirms each distinct id in turn. todas is true when every one succeeded; an empty list
    /// gives 0 of 0, which counts as all. The agent is synced only if at least one was confirmed.
    /// </summary>
    private async Task EjecutarConfirmarLoteAsync(IReadOnlyList<long> ids)
    {
        int confirmadas = 0;
        foreach (long id in ids.Distinct())
        {
            if ((await _agente.ConfirmarAsync(id, CancellationToken.None)).Confirmado)
            {
                confirmadas++;
            }
        }
        int total = ids.Distinct().Count();
        bool todas = confirmadas == total;
        _bus.Publicar(new AccionRetencionCompletada(0, todas,
            todas ? $"Confirmadas {confirmadas}: enviadas a cuarentena." : $"Se confirmaron {confirmadas} de {total}."));
        await ActualizarRetencionesAsync();
        if (confirmadas > 0)
        {
            await SincronizarYActualizarTrasConfirmarAsync();
        }
    }

    /// <summary>
    /// Publishes the agent's result for one detection, reloads retentions, and syncs only after a
    /// successful confirmation.
    /// </summary>
    private async Task EjecutarConfirmarDeteccionAsync(long id)
    {
        var resultado = await _agente.ConfirmarAsync(id, CancellationToken.None);
        string mensaje = resultado.Confirmado
            ? "Confirmada: enviada a cuarentena."
            : resultado.Error ?? "No se pudo confirmar.";
        _bus.Publicar(new AccionRetencionCompletada(id, resultado.Confirmado, mensaje));
        await ActualizarRetencionesAsync();
        if (resultado.Confirmado)
        {
            await SincronizarYActualizarTrasConfirmarAsync();
        }
    }

    /// <summary>
    /// Hands the sync, delay and reload steps to SincronizacionTrasDecision, which decides when to
    /// call each; the reload covers quarantine and retentions.
    /// </summary>
    private Task SincronizarYActualizarTrasConfirmarAsync()
    {
        return SincronizacionTrasDecision.EjecutarAsync(
            () => _agente.SincronizarAsync(CancellationToken.None),
            pausa => Task.Delay(pausa),
            async () =>
            {
                await ActualizarCuarentenaAsync();
                await ActualizarRetencionesAsync();
            });
    }

    /// <summary>
    /// Network lists are fetched and published on the UI thread; incidents and alerts use pages of
    /// 15 per machine.
    /// </summary>
    private async Task ActualizarEquiposAsync()
    {
        var estado = await _red.ListarEquiposAsync(CancellationToken.None);
        Dispatcher.Invoke(() => _bus.Publicar(estado));
    }

    private async Task ActualizarIncidentesRedAsync(string hwid, int pagina)
    {
        var estado = await _red.ListarIncidentesAsync(hwid, pagina, 15, CancellationToken.None);
        Dispatcher.Invoke(() => _bus.Publicar(estado));
    }

    private async Task ActualizarAlertasRedAsync(string hwid, int pagina)
    {
        var estado = await _red.ListarAlertasRedAsync(hwid, pagina, 15, CancellationToken.None);
        Dispatcher.Invoke(() => _bus.Publicar(estado));
    }

    /// <summary>
    /// Shared reauth step for equipment actions; every outcome, including cancel, is published with
    /// the hwid and action name, and the equipment list is reloaded after an attempt.
    /// </summary>
    private async Task EjecutarAccionEquipoAsync(string hwid, string nombreAccion, string accionReauth,
        string mensajeReauth, Func<string, Task<(bool, string)>> accionReal)
    {
        var dialogo = new ReauthDialog(_reauth, accionReauth, mensajeReauth) { Owner = this };
        if (dialogo.ShowDialog() != true || dialogo.ReauthTokenObtenido == null)
        {
            _bus.Publicar(new AccionEquipoCompletada(hwid, nombreAccion, false, "Cancelado."));
            return;
        }
        var (exito, mensaje) = await accionReal(dialogo.ReauthTokenObtenido);
        _bus.Publicar(new AccionEquipoCompletada(hwid, nombreAccion, exito, mensaje));
        await ActualizarEquiposAsync();
    }

    private async Task ActualizarDetalleEquipoAsync(string hwid)
    {
        var estado = await _red.ObtenerDetalleAsync(hwid, CancellationToken.None);
        Dispatcher.Invoke(() => _bus.Publicar(estado));
    }

    private async Task ActualizarSolicitudesAsync()
    {
        var estado = await _red.ListarSolicitudesAsync(CancellationToken.None);
        Dispatcher.Invoke(() => _bus.Publicar(estado));
    }

    private async Task GenerarCodigoVinculacionAsync()
    {
        var resultado = await _red.GenerarCodigoAsync(CancellationToken.None);
        Dispatcher.Invoke(() => _bus.Publicar(resultado));
    }

    /// <summary>
    /// Approving a join request needs reauth; both equipment and requests are reloaded because an
    /// approved request adds a machine.
    /// </summary>
    private async Task EjecutarAprobarSolicitudAsync(string id, string nombrePc)
    {
        var dialogo = new ReauthDialog(_reauth, "aprobar_equipo",
            "Vas a aprobar que el equipo \"" + nombrePc + "\" se una a tu red.") { Owner = this };
        if (dialogo.ShowDialog() != true || dialogo.ReauthTokenObtenido == null)
        {
            _bus.Publicar(new AccionSolicitudCompletada(id, "aprobar", false, "Cancelado."));
            return;
        }
        var (exito, mensaje) = await _red.AprobarSolicitudAsync(id, dialogo.ReauthTokenObtenido, CancellationToken.None);
        _bus.Publicar(new AccionSolicitudCompletada(id, "aprobar", exito, mensaje));
        await ActualizarEquiposAsync();
        await ActualizarSolicitudesAsync();
    }

    private async Task ActualizarRevisionesAsync()
    {
        var estado = await _red.ListarRevisionesAsync(CancellationToken.None);
        Dispatcher.Invoke(() => _bus.Publicar(estado));
    }

    /// <summary>
    /// A restore approval first shows the threat confirmation for the path, then reauth; a deletion
    /// approval goes straight to reauth, whose message warns that it cannot be undone.
    /// </summary>
    private async Task EjecutarAprobarRevisionAsync(string id, string tipo, string nombrePc, string ruta)
    {
        bool esEliminacion = tipo == "Eliminacion";
        string accion = esEliminacion ? "aprobar_eliminacion" : "aprobar_restauracion";
        string mensaje = esEliminacion
            ? $"Vas a aprobar que \"{nombrePc}\" elimine para siempre la copia en cuarentena de {ruta}. No se podrá restaurar; el registro queda en tu historial."
            : $"Vas a aprobar que \"{nombrePc}\" recupere {ruta}: volverá a su carpeta y dejará de detectarse como amenaza en tu cuenta.";
        if (!esEliminacion)
        {
            var confirmar = new ConfirmarAmenazaDialog(ruta, null, null, null, ModoConfirmacion.Restaurar) { Owner = this };
            if (confirmar.ShowDialog() != true)
            {
                _bus.Publicar(new AccionRevisionCompletada(id, "aprobar", false, "Cancelado."));
                return;
            }
        }
        var dialogo = new ReauthDialog(_reauth, accion, mensaje) { Owner = this };
        if (dialogo.ShowDialog() != true || dialogo.ReauthTokenObtenido == null)
        {
            _bus.Publicar(new AccionRevisionCompletada(id, "aprobar", false, "Cancelado."));
            return;
        }
        var (exito, respuesta) = await _red.AprobarRevisionAsync(id, tipo, dialogo.ReauthTokenObtenido, CancellationToken.None);
        _bus.Publicar(new AccionRevisionCompletada(id, "aprobar", exito, respuesta));
        await ActualizarRevisionesAsync();
    }

    /// <summary>
    /// Rejections call the backend without reauth and then reload their list.
    /// </summary>
    private async Task EjecutarRechazarRevisionAsync(string id)
    {
        var (exito, mensaje) = await _red.RechazarRevisionAsync(id, CancellationToken.None);
        _bus.Publicar(new AccionRevisionCompletada(id, "rechazar", exito, mensaje));
        await ActualizarRevisionesAsync();
    }

    private async Task EjecutarRechazarSolicitudAsync(string id)
    {
        var (exito, mensaje) = await _red.RechazarSolicitudAsync(id, CancellationToken.None);
        _bus.Publicar(new AccionSolicitudCompletada(id, "rechazar", exito, mensaje));
        await ActualizarSolicitudesAsync();
    }

    /// <summary>
    /// Any profile refresh also runs the terms check, so it can raise the mandatory acceptance
    /// overlay.
    /// </summary>
    private async Task ActualizarPerfilAsync()
    {
        var perfil = await _mfa.ObtenerPerfilAsync(CancellationToken.None);
        Dispatcher.Invoke(() => _bus.Publicar(perfil));
        AtenderTerminos(perfil);
    }

    /// <summary>
    /// Publishes the otpauth URI and secret the setup view needs to show the enrolment code.
    /// </summary>
    private async Task ActivarMfaAsync()
    {
        var (exito, otpauth, secreto, mensaje) = await _mfa.ActivarAsync(CancellationToken.None);
        _bus.Publicar(new MfaActivacionIniciada(exito, otpauth, secreto, mensaje));
    }

    /// <summary>
    /// The profile is refreshed only after a successful confirmation.
    /// </summary>
    private async Task ConfirmarMfaAsync(string codigoTotp)
    {
        var (exito, mensaje) = await _mfa.ConfirmarAsync(codigoTotp, CancellationToken.None);
        _bus.Publicar(new AccionMfaCompletada(exito, mensaje, null));
        if (exito)
        {
            await ActualizarPerfilAsync();
        }
    }

    /// <summary>
    /// Shared reauth step for two-step verification actions; the profile is reloaded after any
    /// non-cancelled attempt.
    /// </summary>
    private async Task EjecutarAccionMfaAsync(string accion, string mensajeAccion,
        Func<string, Task<(bool, string)>> accionReal)
    {
        var dialogo = new ReauthDialog(_reauth, accion, mensajeAccion) { Owner = this };
        if (dialogo.ShowDialog() != true || dialogo.ReauthTokenObtenido == null)
        {
            _bus.Publicar(new AccionMfaCompletada(false, "Cancelado.", null));
            return;
        }
        var (exito, mensaje) = await accionReal(dialogo.ReauthTokenObtenido);
        _bus.Publicar(new AccionMfaCompletada(exito, mensaje, null));
        await ActualizarPerfilAsync();
    }

    /// <summary>
    /// New backup codes come back in the result event, with null for the codes when the generation
    /// step is cancelled.
    /// </summary>
    private async Task EjecutarGenerarCodigosRespaldoAsync()
    {
        var dialogo = new ReauthDialog(_reauth, "regenerar_codigos_respaldo",
            "Vas a generar nuevos códigos de respaldo. Los anteriores dejarán de servir.") { Owner = this };
        if (dialogo.ShowDialog() != true || dialogo.ReauthTokenObtenido == null)
        {
            _bus.Publicar(new AccionMfaCompletada(false, "Cancelado.", null));
            return;
        }
        var (exito, mensaje, codigos) = await _mfa.GenerarCodigosRespaldoAsync(dialogo.ReauthTokenObtenido, CancellationToken.None);
        _bus.Publicar(new AccionMfaCompletada(exito, mensaje, codigos));
    }

    /// <summary>
    /// Ticket list is published on the UI thread; after a successful new ticket the list is
    /// reloaded.
    /// </summary>
    private async Task ActualizarTicketsAsync()
    {
        var estado = await _ayuda.ListarAsync(CancellationToken.None);
        Dispatcher.Invoke(() => _bus.Publicar(estado));
    }

    private async Task CrearTicketAsync(string tema, string mensaje)
    {
        var (exito, respuesta) = await _ayuda.CrearTicketAsync(tema, mensaje, CancellationToken.None);
        _bus.Publicar(new TicketCreado(exito, respuesta));
        if (exito)
        {
            await ActualizarTicketsAsync();
        }
    }

    /// <summary>
    /// Called from the Closed handler; cancels the renewal loop first, then disposes the backend
    /// clients and the subscription coordinator.
    /// </summary>
    public void Dispose()
    {
        _ctsRenovacion.Cancel();
        _ctsRenovacion.Dispose();
        _auth.Dispose();
        _panel.Dispose();
        _cuarentena.Dispose();
        _reauth.Dispose();
        _configuracion.Dispose();
        _ayuda.Dispose();
        _relojPlan?.Stop();
        _coordinadorSuscripcion.Dispose();
        _suscripcion.Dispose();
        _mfa.Dispose();
        _escaneo.Dispose();
        _red.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Renews the access token ahead of expiry until cancelled. A network error retries after 60
    /// seconds; a rejected refresh token deletes the stored session and ends the loop.
    /// </summary>
    private async Task BucleRenovacionAsync(long expiraEnSegundos, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Integer arithmetic: a 3600-second lifetime waits 2880 seconds (80%); any lifetime of
            // 60 or less waits 60 seconds.
            long espera = expiraEnSegundos > 60 ? expiraEnSegundos * 8 / 10 : 60;
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(espera), ct).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                break;
            }
            // Cancellation can arrive just as the delay finishes; checking again avoids a renewal
            // request after Dispose.
            if (ct.IsCancellationRequested)
            {
                return;
            }
            var resultado = await _auth.RefrescarAsync(_refreshToken, ct).ConfigureAwait(false);
            if (!resultado.Exito || resultado.AccessToken == null || resultado.RefreshToken == null)
            {
                if (resultado.ErrorDeRed)
                {
                    Registro.Escribir("MainWindow: no se pudo renovar la sesión (sin conexión); se reintentará.");
                    expiraEnSegundos = 60;
                }
                else
                {
                    Registro.Escribir("MainWindow: el backend rechazó el refresh_token; la sesión guardada se borra.");
                    SesionPersistida.Borrar();
                    return;
                }
            }
            else
            {
                // The new access token goes into the shared holder and the refresh token is
                // replaced; the stored session is rewritten only if one exists, so an unstored
                // session stays unstored.
                _token.AccessToken = resultado.AccessToken;
                _refreshToken = resultado.RefreshToken;
                if (SesionPersistida.Leer() != null)
                {
                    SesionPersistida.Guardar(resultado.RefreshToken);
                }
                expiraEnSegundos = resultado.ExpiraEnSegundos;
            }
        }
    }

    /// <summary>
    /// SelectionChanged handler for the menu: ignores items without a module, shows the module's
    /// view, and announces it with the requested tab only when the module loaded.
    /// </summary>
    private void AlCambiarModulo(object sender, SelectionChangedEventArgs e)
    {
        if (Menu.SelectedItem is not ListBoxItem { Tag: ModuloCargado modulo })
        {
            return;
        }
        _actual = modulo;
        Contenido.Content = VistaDe(modulo);
        if (modulo.Cargado)
        {
            _bus.Publicar(new ModuloMostrado(modulo.Manifiesto.Id, _pestanaPedida));
        }
    }

    /// <summary>
    /// Modules that failed to load get the failure panel. Views are created once and cached; right
    /// after creation the cached snapshots are republished, so the new view gets current state
    /// without waiting for the next poll.
    /// </summary>
    private FrameworkElement VistaDe(ModuloCargado modulo)
    {
        var manifiesto = modulo.Manifiesto;
        if (!modulo.Cargado)
        {
            return PanelDeFallo();
        }
        if (_vistas.TryGetValue(manifiesto.Id, out var vista))
        {
            return vista;
        }
        try
        {
            vista = modulo.Instancia.CrearVista(new ContextoModulo(manifiesto, _bus, false));
            _vistas[manifiesto.Id] = vista;
            if (_ultimoEstadoCuenta != null)
            {
                _bus.Publicar(_ultimoEstadoCuenta);
            }
            if (_ultimoEstadoAgente != null)
            {
                _bus.Publicar(_ultimoEstadoAgente);
            }
            if (_ultimaActualizacionPrograma != null)
            {
                _bus.Publicar(_ultimaActualizacionPrograma);
            }
            if (_ultimaSuscripcion != null)
            {
                _bus.Publicar(_ultimaSuscripcion);
            }
            return vista;
        }
        catch (Exception ex)
        {
            Registro.Escribir($"el módulo '{manifiesto.Id}' falló al crear su vista: {ex}");
            return PanelDeFallo();
        }
    }

    /// <summary>
    /// Public entry point that replaces the current content with the failure panel and drops the
    /// cached view, so selecting the module again rebuilds it.
    /// </summary>
    public void MostrarFalloDelPanelActual()
    {
        var manifiesto = _actual?.Manifiesto;
        if (manifiesto != null)
        {
            _vistas.Remove(manifiesto.Id);
        }
        Contenido.Content = PanelDeFallo();
    }

    private static TextBlock PanelDeFallo()
    {
        return Mensaje("Este módulo no pudo cargar. El resto de SysaDex sigue funcionando.");
    }

    /// <summary>
    /// Builds the wrapped secondary-colour text used for the "no modules" message and for failed
    /// module panels.
    /// </summary>
    private static TextBlock Mensaje(string texto)
    {
        var bloque = new TextBlock
        {
            Text = texto,
            Margin = new Thickness(32),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        };
        bloque.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");
        return bloque;
    }
}
