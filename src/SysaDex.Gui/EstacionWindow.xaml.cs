using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using SysaDex.Gui.Ipc;
using SysaDex.Gui.Nucleo;
using WpfAutomation = System.Windows.Automation.AutomationProperties;

namespace SysaDex.Gui;

/// <summary>Ventana de una Estación: un equipo gestionado por un administrador.
/// No decide nada en local —la protección y la restauración las llevan el agente
/// y el servidor al que la Estación está vinculada— y aquí se pinta su estado y
/// se le hacen peticiones al administrador.</summary>
public partial class EstacionWindow : Window
{
    /// <summary>A qué ritmo se relee el estado mientras la ventana está abierta.</summary>
    internal static TimeSpan IntervaloDeRefresco { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>Desde dónde se pide el estado al agente. Inyectable para pruebas.</summary>
    private readonly AgenteIpcClient _agente;
    /// <summary>
    /// Null until the first status that yields an icon, since it is created lazily in
    /// ActualizarBandeja. It is disposed and set back to null when the window closes.
    /// </summary>
    private IconoDeBandeja? _bandeja;
    private PreferenciasBandeja _preferenciasBandeja = null!; // se crea en el constructor, antes que cualquier evento
    /// <summary>
    /// Last icon handed to the tray. The menu factory lambda reads it each time the tray menu is
    /// built, so the menu matches the current state.
    /// </summary>
    private IconoBandeja _iconoActual = IconoBandeja.Protegido;
    /// <summary>
    /// Null when the process path is unknown. In that case both start-with-Windows toggles report
    /// an error instead of acting.
    /// </summary>
    private InicioConWindows? _inicioConWindows;
    /// <summary>
    /// Set by the tray's exit entry or by session end. It is passed as the exiting flag to
    /// EstadoBandeja.AlCerrar so a real exit is not turned into a hide.
    /// </summary>
    private bool _saliendo;
    /// <summary>
    /// One-shot flag, so the "program updated" tray notice is evaluated once per window.
    /// </summary>
    private bool _avisoActualizacionRevisado;
    private readonly BusDeEventos _bus = new();
    /// <summary>
    /// Last filtered agent state, kept to replay into a module view created later and to repaint
    /// the pill when the held count changes.
    /// </summary>
    private EstadoAgenteActualizado? _ultimoAgente;
    private ActualizacionProgramaActualizada? _ultimaActualizacion;
    private EstadoCuentaActualizado? _ultimaCuarentena;
    /// <summary>
    /// Count of held files from the last connected retention listing. It stays null until then, and
    /// a disconnected listing leaves the previous value in place.
    /// </summary>
    private int? _porRevisar;
    /// <summary>
    /// Keyed by manifest Id with ordinal comparison. Only "inicio" and "configuracion" are added,
    /// and the view stays null until the first time it is asked for.
    /// </summary>
    private readonly Dictionary<string, (ModuloCargado Modulo, FrameworkElement? Vista)> _modulos =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Tab requested through IrA. MostrarModulo consumes it exactly once, then clears it.
    /// </summary>
    private string? _pestanaPedida;
    private readonly ToleranciaAgente _toleranciaAgente = new();
    private RefrescoPeriodico? _sondeoEscaneo;
    private RefrescoPeriodico? _sondeoActualizacion;
    /// <summary>
    /// UTC deadline set by OrdenActualizacionAsync. Until it passes, update status keeps being
    /// polled fast even if the agent does not yet report busy.
    /// </summary>
    private DateTime _sondeoActualizacionHasta;
    private DispatcherTimer? _relojActualizacion;
    private readonly string _carpetaModulos;
    private readonly string? _carpetaPreferencias;
    private AvisoRansomware? _avisoRansomware;
    /// <summary>
    /// Partial-failure message from a batch decision. The next fill of the "Por revisar" panel
    /// shows it once, then clears it.
    /// </summary>
    private string? _resultadoPorRevisar;
    /// <summary>
    /// Page size of the held-files list inside the review panel, not of the quarantine table.
    /// </summary>
    internal const int MaxPorRevisarVisibles = 50;
    private int _paginaPorRevisar = 1;
    /// <summary>
    /// The review panel while it is open. ConstruirPorRevisarAsync reuses it so a rebuild refreshes
    /// the open panel in place instead of creating a new one.
    /// </summary>
    private MarcoCuadro? _panelPorRevisar;
    private GestorCuadros? _gestorCuadros;
    /// <summary>
    /// Incremented on each section change. MostrarInicio, MostrarCuarentena and
    /// MostrarConfiguracion capture it before awaiting and abandon their work if it has changed.
    /// </summary>
    private int _generacion;


    /// <summary>Avisos que hay mostrándose: el de ransomware y el de cuarentena.</summary>
    private GestorCuadros Cuadros => _gestorCuadros ??= new GestorCuadros(
        this, CapaCuadro, VeloCuadro, DesplazableCuadro, ContenidoCuadro,
        c => c is PanelRansomware p ? p.PrimerControl() : null);

    /// <summary>Cuántos archivos por página en la cuarentena de este equipo.</summary>
    internal const int PorPagina = 10;
    /// <summary>
    /// The interval is read from IntervaloDeRefresco when the field initializer runs, so changing
    /// the property later does not affect a window that already exists.
    /// </summary>
    private readonly DispatcherTimer _refresco = new() { Interval = IntervaloDeRefresco };
    /// <summary>
    /// Tag of the selected menu entry. The timer uses it to decide whether to repaint the built-in
    /// home page.
    /// </summary>
    private string _seccion = "";

    /// <summary>Constructor normal: extensiones y preferencias en sus carpetas por defecto.</summary>
    public EstacionWindow(AgenteIpcClient agente) : this(agente, null, null) { }
    /// <param name="carpetaModulos">Dónde buscar extensiones; <c>null</c> la carpeta por defecto.
    /// <paramref name="carpetaPreferencias"/>, la carpeta propia del usuario; <c>null</c>, la
    /// por defecto. Solo para pruebas, que las llevan a una carpeta suya.</param>
    internal EstacionWindow(AgenteIpcClient agente, string? carpetaModulos, string? carpetaPreferencias)
    {
        _agente = agente;
        // Without an override, extensions are looked for in a "modulos" folder next to the
        // executable.
        _carpetaModulos = carpetaModulos ?? Path.Combine(AppContext.BaseDirectory, "modulos");
        _carpetaPreferencias = carpetaPreferencias;
        // Must run before anything that touches the named XAML elements, such as Menu, Pie or
        // Contenido.
        InitializeComponent();
        IniciarBandeja();
        IniciarModulos();
        EscalaDeTexto.Aplicar(this);

        // Replaces each menu entry's plain string content with the element MenuLateral.Contenido
        // builds from that text and the entry's tag.
        foreach (var item in Menu.Items.OfType<ListBoxItem>())
            item.Content = MenuLateral.Contenido(item.Content as string, item.Tag as string);

        Pie.Text = "Versión " + typeof(EstacionWindow).Assembly.GetName().Version?.ToString(3) + " · Estación";

        // Every tick, the built-in home page (when no extension covers it) is repainted quietly.
        // Any other section gets the full status refresh, which goes to the bus.
        _refresco.Tick += (_, _) =>
        {
            // The quiet repaint of MostrarInicio keeps the current page on screen instead of
            // showing the loading text first.
            if (_seccion == "inicio" && !UsaModulos("inicio")) MostrarInicio(silencioso: true);
            else _ = ActualizarEstadoAgenteCompletoAsync();
            // Pending review requests are checked only when the pending file has entries, so an
            // empty list costs one file read and no agent call.
            if (LeerLiberaciones().Count > 0) _ = ActualizarActividadAsync();
        };
        // A status read is started at load, so the first state does not wait for the first 15 s
        // tick.
        Loaded += (_, _) => { _refresco.Start(); _ = ActualizarEstadoAgenteCompletoAsync(); };
        // Stops the periodic refresh and disposes whichever fast polls are running, so no refresh
        // keeps firing into a closed window.
        Closed += (_, _) =>
        {
            _refresco.Stop();
            _sondeoEscaneo?.Dispose();
            _sondeoActualizacion?.Dispose();
        };

        // Selecting the first menu entry is the last step, after the tray, the modules and every
        // handler are in place.
        Menu.SelectedIndex = 0;
    }

    /// <summary>Prepara las preferencias de la bandeja, el inicio con Windows y
    /// el comportamiento al cerrar la ventana.</summary>
    private void IniciarBandeja()
    {
        // Tray preferences are read from the default preferences folder.
        _preferenciasBandeja = new PreferenciasBandeja(MainWindow.CarpetaDePreferencias());
        // Environment.ProcessPath can be null, and then start-with-Windows cannot be set up.
        string? ejecutable = Environment.ProcessPath;
        _inicioConWindows = string.IsNullOrEmpty(ejecutable)
            ? null
            : new InicioConWindows(MainWindow.FabricaAlmacenInicio(), ejecutable);
        // Closing is hooked so the X can hide the window to the tray instead of closing it.
        Closing += AlIntentarCerrar;
        // Disposing and clearing the tray on close removes the icon, and its callbacks no longer
        // find a tray to use.
        Closed += (_, _) =>
        {
            _bandeja?.Dispose();
            _bandeja = null;
        };
        // At logoff or shutdown the window is marked as exiting, so AlIntentarCerrar lets the
        // close go through instead of hiding.
        if (Application.Current is { } app)
            app.SessionEnding += (_, _) => _saliendo = true;
    }

    /// <summary>Arranque sin ventana: solo el icono junto al reloj. Si al cabo de
    /// 30 s no hay icono, se enseña la ventana para que no quede nada invisible.</summary>
    internal void IniciarEscondida()
    {
        // Without a tray there is nowhere to hide to, so the window starts normally.
        if (!MainWindow.UsarBandeja) return;
        ShowInTaskbar = false;
        ShowActivated = false;
        // One-shot watchdog: the first Tick stops it. It shows the window 30 s later only if the
        // window is still hidden and no active tray icon exists.
        var vigia = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        vigia.Tick += (_, _) =>
        {
            vigia.Stop();
            if (!IsVisible && _bandeja is not { Activo: true }) MostrarDesdeBandeja();
        };
        vigia.Start();
    }

    private void ActualizarBandeja(EstadoAgenteActualizado estado)
    {
        // When the tray is off, or EstadoBandeja.CalcularEstacion gives no icon for this state,
        // nothing changes and the previous icon stays.
        if (!MainWindow.UsarBandeja || EstadoBandeja.CalcularEstacion(estado) is not { } icono) return;
        _iconoActual = icono;
        // Built on first use with three callbacks: a menu factory that reads the current icon and
        // close preference each time the menu opens, the menu selection handler, and a show action
        // run through the application dispatcher.
        _bandeja ??= new IconoDeBandeja(
            () => MenuDeEstacion.Crear(_iconoActual, _preferenciasBandeja.AlCerrar),
            ElegidoEnBandeja,
            () => Application.Current?.Dispatcher.Invoke(MostrarDesdeBandeja));
        // Called on every status, so the icon and tooltip follow each new state.
        _bandeja.Mostrar(icono, EstadoBandeja.Tooltip(icono));
        // Runs after Mostrar so the update notice has an active icon to attach to.
        AvisarDeActualizacionEstacion();
    }

    /// <summary>Una vez por ventana, y solo con el icono ya puesto, avisa de que el
    /// programa se ha actualizado.</summary>
    private void AvisarDeActualizacionEstacion()
    {
        // The flag is set only once the tray is active, so a window without an icon keeps checking
        // on later statuses.
        if (_avisoActualizacionRevisado || _bandeja is not { Activo: true }) return;
        _avisoActualizacionRevisado = true;
        var version = typeof(EstacionWindow).Assembly.GetName().Version;
        // The test preferences folder, when given, overrides the default, so tests keep the
        // version marker in their own folder.
        if (DebeAvisarActualizacion(_carpetaPreferencias ?? MainWindow.CarpetaDePreferencias(),
                AvisoActualizacion.VersionCorta(version), App.ArrancoTrasActualizar))
            _bandeja.MostrarAviso("SysaDex se actualizó", ArranqueEscondido.TextoTrasActualizar(version));
    }

    /// <summary>Criterio para el aviso de actualización: solo cuando la ventana es
    /// la que ha arrancado tras actualizar, y una vez por versión (el marcador
    /// queda guardado y la siguiente apertura ya no avisa). Expuesto en static
    /// para probarlo sin una ventana de por medio.</summary>
    internal static bool DebeAvisarActualizacion(string carpeta, string version, bool arrancoTrasActualizar)
    {
        // The || short-circuits: when the app started right after an update, the stored version is
        // not even read.
        bool aviso = arrancoTrasActualizar
            || AvisoActualizacion.HuboActualizacion(NotaAvisoActualizacion.LeerUltimaVersion(carpeta), version);
        // The version is saved on every call, whether or not a notice is due, so the next
        // comparison is made against this version.
        NotaAvisoActualizacion.GuardarUltimaVersion(carpeta, version);
        return aviso;
    }

    private void ElegidoEnBandeja(IdMenuBandeja id)
    {
        // Each entry that touches the window goes through the application dispatcher. The
        // close-preference toggle only changes a preference and runs directly.
        switch (id)
        {
            case IdMenuBandeja.Abrir:
                Application.Current?.Dispatcher.Invoke(MostrarDesdeBandeja);
                break;
            case IdMenuBandeja.AbrirCuarentena:
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    MostrarDesdeBandeja();
                    // Shows the window, then selects the menu entry tagged "cuarentena", which
                    // switches the page to the quarantine.
                    foreach (ListBoxItem item in Menu.Items)
                        if (item.Tag is string tag && tag == "cuarentena") Menu.SelectedItem = item;
                });
                break;
            case IdMenuBandeja.SeguirEnBandeja:
                // Flips between staying in the tray and exiting. The choice is saved through the
                // preferences object.
                _preferenciasBandeja.AlCerrar = _preferenciasBandeja.AlCerrar == AlCerrarVentana.SeguirEnBandeja
                    ? AlCerrarVentana.Salir
                    : AlCerrarVentana.SeguirEnBandeja;
                break;
            case IdMenuBandeja.Salir:
                // The flag is set before Close so AlIntentarCerrar treats this as a real exit and
                // does not hide.
                _saliendo = true;
                Application.Current?.Dispatcher.Invoke(Close);
                break;
        }
    }

    internal void EsconderRecienMostrada()
    {
        // Without a tray, hiding would leave no way back to the window, so it stays visible.
        if (!MainWindow.UsarBandeja) return;
        Hide();
    }

    internal void MostrarDesdeBandeja()
    {
        // Restores taskbar presence and activation, which IniciarEscondida turned off.
        ShowInTaskbar = true;
        ShowActivated = true;
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Topmost de ida y vuelta: la trae al frente sin dejarla siempre encima.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void AlIntentarCerrar(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // A dispatcher shutdown also counts as exiting, even if the flag was never set.
        bool saliendo = _saliendo || Dispatcher.HasShutdownStarted;
        // Without an active tray icon the close proceeds, so the window is never hidden with no
        // icon to bring it back.
        if (_bandeja is not { Activo: true }) return;
        if (EstadoBandeja.AlCerrar(_preferenciasBandeja.AlCerrar, saliendo) != AccionAlCerrar.Ocultar) return;
        // Cancelling the close keeps the window object and its timers alive while it is hidden.
        e.Cancel = true;
        Hide();
        // The explanatory balloon is shown the first time only. The shown flag is kept in the tray
        // preferences.
        if (!_preferenciasBandeja.AvisoMostrado)
        {
            _preferenciasBandeja.AvisoMostrado = true;
            _bandeja.MostrarAviso("SysaDex sigue protegiendo tu equipo",
                "Cerraste la ventana, pero SysaDex sigue activo junto al reloj (bandeja del sistema). Haz clic en su icono para abrirlo.");
        }
    }

    /// <summary>Preferencias propias de este usuario: abrir con Windows y qué hace la X.</summary>
    private StackPanel GrupoAplicacion()
    {
        // The negative top margin pulls the error line up under the group, next to the switch it
        // refers to.
        var estado = Parrafo("", "Brocha.Amenaza", new Thickness(4, -14, 0, 22));
        estado.FontSize = 12.5;
        var inicio = InterruptorDeAjuste("Abrir SysaDex al iniciar Windows", InicioConWindowsActivo());
        // WPF has already flipped IsChecked when Click fires, so IsChecked is the state the user
        // asked for.
        inicio.Click += (_, _) =>
        {
            bool activar = inicio.IsChecked == true;
            estado.Text = "";
            try
            {
                // Of these exceptions only argument, IO, access and security errors are caught and
                // shown. Anything else propagates out of the handler.
                if (_inicioConWindows is null) estado.Text = "✗ No se pudo saber dónde está instalado SysaDex.";
                else if (activar) _inicioConWindows.Activar();
                else _inicioConWindows.Desactivar();
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                Registro.Escribir("inicio con Windows (Estación): no se pudo cambiar: " + ex.Message);
                estado.Text = activar
                    ? "✗ No se pudo activar el inicio con Windows en este equipo."
                    : "✗ No se pudo desactivar el inicio con Windows en este equipo.";
            }
            // The switch is re-read from the real state afterwards, so a failed change snaps back
            // instead of showing a wrong position.
            inicio.IsChecked = InicioConWindowsActivo();
        };
        var alCerrar = InterruptorDeAjuste("Seguir en la bandeja al cerrar la ventana",
            _preferenciasBandeja.AlCerrar == AlCerrarVentana.SeguirEnBandeja);
        alCerrar.Click += (_, _) =>
        {
            // Written to the preference and then read back into the switch, so the switch shows
            // what was stored.
            _preferenciasBandeja.AlCerrar = alCerrar.IsChecked == true ? AlCerrarVentana.SeguirEnBandeja : AlCerrarVentana.Salir;
            alCerrar.IsChecked = _preferenciasBandeja.AlCerrar == AlCerrarVentana.SeguirEnBandeja;
        };
        var grupo = Grupo("Aplicación",
            FilaConInterruptor("Abrir SysaDex al iniciar Windows",
                "Se abre solo, minimizado junto al reloj, cuando inicias sesión. La protección ya arranca sola con Windows: esto solo abre la ventana y su icono.",
                inicio),
            FilaConInterruptor("Seguir en la bandeja al cerrar la ventana",
                "Con esto activado, la X deja SysaDex junto al reloj para volver a abrirlo con un clic; apagado, cierra la ventana y el icono. En los dos casos la protección sigue activa.",
                alCerrar));
        var panel = new StackPanel();
        panel.Children.Add(grupo);
        panel.Children.Add(estado);
        return panel;
    }

    private static ToggleButton InterruptorDeAjuste(string nombre, bool activo)
    {
        // Takes the "Interruptor" style as a resource reference, and gets an automation name
        // because the switch has no visible text of its own.
        var interruptor = new ToggleButton { IsChecked = activo, VerticalAlignment = VerticalAlignment.Top };
        interruptor.SetResourceReference(StyleProperty, "Interruptor");
        WpfAutomation.SetName(interruptor, nombre);
        return interruptor;
    }

    /// <summary>
    /// Two columns: the title and description stretch, and the switch takes only its own width on
    /// the right.
    /// </summary>
    private static Grid FilaConInterruptor(string titulo, string descripcion, ToggleButton interruptor)
    {
        var cabecera = new TextBlock { Text = titulo, FontSize = 13.5, FontWeight = FontWeights.SemiBold };
        cabecera.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        var texto = Parrafo(descripcion, "Brocha.Texto.Secundario", new Thickness(0, 2, 0, 0));
        texto.FontSize = 12;
        var textos = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        textos.Children.Add(cabecera);
        textos.Children.Add(texto);
        var fila = new Grid { Margin = new Thickness(18, 14, 18, 14) };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(textos, 0);
        Grid.SetColumn(interruptor, 1);
        fila.Children.Add(textos);
        fila.Children.Add(interruptor);
        return fila;
    }

    /// <summary>Carga las extensiones de su carpeta y atiende en el bus lo que sus vistas
    /// piden y una Estación sabe servir, como hace la ventana principal: escaneos,
    /// políticas, actualización del programa, preferencias, retenciones, actividad y cuadros.</summary>
    private void IniciarModulos()
    {
        // Every folder is loaded. Failed ones are only logged, so one broken extension does not
        // stop the window.
        var cargados = CargadorDeModulos.CargarTodos(_carpetaModulos);
        foreach (var fallido in cargados.Where(m => m.Error is not null))
            Registro.Escribir("Estación: módulo '" + fallido.Carpeta + "' no cargó: " + fallido.Error);
        // Only visible, loaded extensions whose manifest Id is "inicio" or "configuracion" are
        // kept. The empty set passed to Visibles hides nothing.
        foreach (var modulo in CargadorDeModulos.Visibles(cargados, new HashSet<string>())
                     .Where(m => m.Cargado && m.Manifiesto!.Id is "inicio" or "configuracion"))
            _modulos[modulo.Manifiesto!.Id] = (modulo, null);

        // A subscriber that throws is logged with its event type. The bus keeps delivering to the
        // other subscribers.
        _bus.ErrorEnSuscriptor += (tipo, ex) =>
            Registro.Escribir("Estación: un suscriptor de " + tipo.Name + " falló (aislado): " + ex.Message);
        // Handlers that change the UI are run through Dispatcher.Invoke. The agent calls below are
        // fire-and-forget tasks that marshal their own results.
        _bus.Suscribir<SolicitarMostrarCuadro>(e => Dispatcher.Invoke(() => Cuadros.Mostrar(e.Cuadro, e.AlCerrar, false)));
        _bus.Suscribir<SolicitarCerrarCuadro>(e => Dispatcher.Invoke(Cuadros.Cerrar));
        _bus.Suscribir<SolicitarIrAModulo>(e => Dispatcher.Invoke(() => IrA(e.IdModulo, e.Pestana)));
        _bus.Suscribir<SolicitarEscaneoRaices>(e => { _ = EscanearRaicesAsync(e.Tipo); });
        _bus.Suscribir<SolicitarEscanearCarpeta>(e => { _ = EscanearCarpetaAsync(e.Ruta); });
        _bus.Suscribir<SolicitarCancelarEscaneo>(e => { _ = CancelarEscaneoAsync(); });
        _bus.Suscribir<SolicitarConfiguracion>(e => { _ = ActualizarPoliticasAsync(); });
        _bus.Suscribir<SolicitarListaRetenciones>(e => { _ = ActualizarRetencionesAsync(); });
        _bus.Suscribir<SolicitarActividadReciente>(e => { _ = ActualizarActividadAsync(); });
        _bus.Suscribir<SolicitarEstadoActualizacion>(e => { _ = ActualizarProgramaAsync(); });
        _bus.Suscribir<SolicitarBuscarActualizacion>(e =>
        {
            _ = OrdenActualizacionAsync(OrdenActualizacion.Buscar, "Buscando actualizaciones…");
        });
        // Runs on the UI thread because it opens a modal confirmation dialog.
        _bus.Suscribir<SolicitarActualizarAhora>(e => Dispatcher.Invoke(ActualizarAhora));
        _bus.Suscribir<SolicitarActualizacionAutomatica>(e =>
        {
            _ = OrdenActualizacionAsync(e.Activar ? OrdenActualizacion.AutomaticaSi : OrdenActualizacion.AutomaticaNo,
                e.Activar ? "Actualización automática activada." : "Actualización automática desactivada.");
        });
        _bus.Suscribir<SolicitarPreferenciasAplicacion>(e => PublicarPreferenciasAplicacion(null));
        // Changing the close preference publishes the preferences again, so the view that asked
        // sees the stored value.
        _bus.Suscribir<SolicitarCambiarAlCerrar>(e =>
        {
            _preferenciasBandeja.AlCerrar = e.Valor;
            PublicarPreferenciasAplicacion(null);
        });
        _bus.Suscribir<SolicitarCambiarInicioConWindows>(e => CambiarInicioConWindows(e.Activar));

        // The update status is re-read every 60 s for as long as the window is open.
        _relojActualizacion = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _relojActualizacion.Tick += (_, _) => { _ = ActualizarProgramaAsync(); };
        _relojActualizacion.Start();
        Closed += (_, _) => _relojActualizacion.Stop();
    }

    internal bool UsaModulos(string id) => _modulos.ContainsKey(id);

    /// <summary>Vista de una extensión, creada la primera vez que se pide. Si falla,
    /// la extensión se descarta y se usa la pantalla propia.</summary>
    private FrameworkElement? VistaDeModulo(string id)
    {
        // Returns null for any Id not registered, which makes the caller fall back to the built-in
        // page.
        if (!_modulos.TryGetValue(id, out var entrada)) return null;
        // A view is created once and reused on later visits.
        if (entrada.Vista is not null) return entrada.Vista;
        try
        {
            // The true flag in ContextoModulo marks the context as coming from a workstation.
            var vista = entrada.Modulo.Instancia.CrearVista(new ContextoModulo(entrada.Modulo.Manifiesto, _bus, true));
            _modulos[id] = (entrada.Modulo, vista);
            // A new view has missed the events published before it existed, so the last cached
            // agent, update and quarantine events are published again for it.
            if (_ultimoAgente is not null) _bus.Publicar(_ultimoAgente);
            if (_ultimaActualizacion is not null) _bus.Publicar(_ultimaActualizacion);
            if (_ultimaCuarentena is not null) _bus.Publicar(_ultimaCuarentena);
            return vista;
        }
        catch (Exception ex)
        {
            Registro.Escribir($"Estación: el módulo '{id}' falló al crear su vista (se usa la pantalla propia): {ex}");
            // Removing the entry makes UsaModulos false from now on, so later visits and the timer
            // use the built-in page.
            _modulos.Remove(id);
            return null;
        }
    }

    private bool MostrarModulo(string id)
    {
        var vista = VistaDeModulo(id);
        if (vista is null) return false;
        Contenido.Content = vista;
        // The pending tab is handed to this one ModuloMostrado event and then forgotten.
        string? pestana = _pestanaPedida;
        _pestanaPedida = null;
        _bus.Publicar(new ModuloMostrado(id, pestana));
        return true;
    }

    private void IrA(string id, string? pestana)
    {
        // Looks up the menu entry by tag. If none matches, nothing happens and the requested tab
        // stays pending.
        foreach (ListBoxItem item in Menu.Items)
        {
            if ((string?)item.Tag != id) continue;
            _pestanaPedida = pestana;
            // Re-selecting the current entry does not change the selection, so the page is shown
            // directly. AlCambiarSeccion reads only Menu.SelectedItem, so its null argument is
            // never used.
            if (Menu.SelectedItem == item)
            {
                if (_modulos.ContainsKey(id)) MostrarModulo(id);
                else AlCambiarSeccion(Menu, null!);
                return;
            }
            Menu.SelectedItem = item;
            return;
        }
    }

    /// <summary>Lee el estado entero del agente, lo reparte a las extensiones y
    /// sondea más a menudo mientras haya un escaneo en curso.</summary>
    private async Task ActualizarEstadoAgenteCompletoAsync()
    {
        // A failed call still returns a result with Conectado false and an error, and that is
        // published like any other state.
        var r = await _agente.ConsultarEstadoAsync();
        var estado = new EstadoAgenteActualizado(
            r.Conectado,
            r.Estado?.MonitorActivo,
            r.Estado?.SesionActiva,
            r.Estado?.ProteccionDesactivada,
            r.Error,
            r is { Conectado: true, Estado: { Configurado: false } e } && e.BackendListo,
            r.Estado?.UltimoEscaneo,
            r.Estado?.Escaneo,
            r.Estado?.PrimerAnalisisHecho,
            r.Estado?.Amsi,
            !r.Conectado && ReparadorSysaDex.ProteccionEliminada());
        Dispatcher.Invoke(() =>
        {
            // Everything from here on uses the filtered state from ToleranciaAgente, including the
            // cache used for replays.
            var filtrado = _toleranciaAgente.Filtrar(estado);
            _ultimoAgente = filtrado;
            _bus.Publicar(filtrado);
            ActualizarBandeja(filtrado);
            Ransomware.Notar(r.Estado?.RansomwareSuspendidos ?? 0);
            PintarPastilla(EstadoInicio.CalcularEstacion(filtrado, _porRevisar));
            // While a scan is in progress, a faster poll re-runs this method. It is created once
            // and reused by later refreshes.
            if (filtrado.Escaneo is { EnCurso: true })
            {
                _sondeoEscaneo ??= new RefrescoPeriodico(ActualizarEstadoAgenteCompletoAsync, MainWindow.IntervaloSondeoEscaneo);
            }
            else if (_sondeoEscaneo is not null)
            {
                // When the scan ends, the fast poll stops and the held files are re-read, since a
                // finished scan may have held new ones.
                _sondeoEscaneo.Dispose();
                _sondeoEscaneo = null;
                _ = ActualizarRetencionesAsync();
            }
        });
    }

    private async Task EscanearRaicesAsync(TipoEscaneoRaices tipo)
    {
        var r = await _agente.IniciarEscaneoDeRaicesAsync(tipo);
        string nombre = tipo == TipoEscaneoRaices.Completo ? "completo" : "rápido";
        // The start result is always published, success or error. Status and retentions are
        // refreshed one after the other only when the scan actually started.
        Dispatcher.Invoke(() => _bus.Publicar(new EscaneoIniciado(r.Iniciado,
            r.Iniciado
                ? "Escaneo " + nombre + " iniciado. Lo que se encuentre quedará retenido 24 horas para que decidas."
                : r.Error ?? "No se pudo iniciar el escaneo.")));
        if (r.Iniciado)
        {
            await ActualizarEstadoAgenteCompletoAsync();
            await ActualizarRetencionesAsync();
        }
    }

    private async Task EscanearCarpetaAsync(string ruta)
    {
        var r = await _agente.IniciarEscaneoAsync(ruta);
        Dispatcher.Invoke(() => _bus.Publicar(new EscaneoIniciado(r.Iniciado,
            r.Iniciado
                ? "Escaneo iniciado. Lo que se encuentre quedará pendiente para que decidas."
                : r.Error ?? "No se pudo iniciar el escaneo.")));
        if (r.Iniciado)
        {
            await ActualizarEstadoAgenteCompletoAsync();
            await ActualizarRetencionesAsync();
        }
    }

    private async Task CancelarEscaneoAsync()
    {
        var r = await _agente.CancelarEscaneoAsync();
        // "No scan running" errors are not shown, because there was nothing to cancel. Status is
        // refreshed in every case.
        if (!r.Iniciado && r.Error is { } error && !error.StartsWith("No hay ningún escaneo", StringComparison.Ordinal))
            Dispatcher.Invoke(() => _bus.Publicar(new EscaneoIniciado(false, error)));
        await ActualizarEstadoAgenteCompletoAsync();
    }

    private async Task ActualizarRetencionesAsync()
    {
        var r = await _agente.ListarRetencionesAsync();
        var items = r.Items
            .Select(i => new DeteccionRetenida(i.Id, i.Ruta, i.Hash, i.VenceEn, i.TipoAmenaza, i.Familia))
            .ToList();
        Dispatcher.Invoke(() =>
        {
            // A failed listing leaves the last count, and its error is passed along to the views.
            if (r.Conectado) _porRevisar = items.Count;
            _bus.Publicar(new RetencionesActualizadas(items, r.Conectado ? null : r.Error));
            if (_ultimoAgente is not null) PintarPastilla(EstadoInicio.CalcularEstacion(_ultimoAgente, _porRevisar));
        });
    }

    /// <summary>Lo último que ha llegado a la cuarentena de este equipo; de paso,
    /// manda las peticiones de revisión que esperaban a que el archivo llegase.</summary>
    private async Task ActualizarActividadAsync()
    {
        // Reads quarantine page 1 and keeps up to its first 5 entries as recent activity.
        var r = await _agente.ListarCuarentenaEstacionAsync(1);
        var items = r.Exito
            ? r.Items.Take(5).Select(i => EstadoInicio.ActividadDeIncidente(i.Ruta, "Enviado a Cuarentena", i.Fecha)).ToList()
            : new List<ActividadReciente>();
        Dispatcher.Invoke(() =>
        {
            _bus.Publicar(new ActividadRecienteActualizada(items,
                r.Exito ? null : r.Error ?? "No se pudo leer la actividad de este equipo."));
            if (r.Exito)
            {
                // Only a successful read replaces the cached quarantine event, which carries the
                // total count.
                _ultimaCuarentena = new EstadoCuentaActualizado(EstadoEscudo.Ok, 1, r.Total, null);
                _bus.Publicar(_ultimaCuarentena);
            }
        });
        // Page 1 is reused to match pending review requests, so no extra request is made when
        // everything matches there.
        if (r.Exito) await ProcesarLiberacionesAsync(r.Items);
    }

    private async Task ActualizarPoliticasAsync()
    {
        var r = await _agente.ObtenerPoliticasEstacionAsync();
        // A workstation has no exclusions of its own, so an empty list is always sent. A failure
        // sends empty mode and level with the error.
        Dispatcher.Invoke(() => _bus.Publicar(r.Exito
            ? new ConfiguracionActualizada(r.ModoOperacion ?? "", r.NivelHeuristico ?? "", Array.Empty<Exclusion>(), null)
            : new ConfiguracionActualizada("", "", Array.Empty<Exclusion>(), r.Error ?? "No se pudo leer la configuración de la red.")));
    }

    private async Task ActualizarProgramaAsync()
    {
        var r = await _agente.ConsultarActualizacionAsync();
        var d = r.Datos;
        // Missing fields get neutral defaults. Automatic updates default to true and the numeric
        // progress fields to 0.
        var evento = new ActualizacionProgramaActualizada(
            r.Conectado,
            d?.Version ?? "",
            d?.Automatica ?? true,
            d?.Estado ?? "",
            d?.VersionDisponible ?? "",
            d?.Notas ?? "",
            d?.Motivo ?? "",
            d?.Ultima ?? "",
            d?.UltimaVersion ?? "",
            d?.UltimaMotivo ?? "",
            r.Conectado ? null : r.Error,
            d?.Descargados ?? 0L,
            d?.Total ?? 0L,
            d?.MsDescarga ?? 0L,
            d?.Comprobada ?? 0L);
        Dispatcher.Invoke(() =>
        {
            _ultimaActualizacion = evento;
            _bus.Publicar(evento);
            // Fast polling goes on while the update reports busy or until the deadline after an
            // order. It is disposed as soon as neither holds.
            if (TextosActualizacion.Ocupado(evento) || DateTime.UtcNow < _sondeoActualizacionHasta)
            {
                _sondeoActualizacion ??= new RefrescoPeriodico(ActualizarProgramaAsync, MainWindow.IntervaloSondeoActualizacion);
            }
            else if (_sondeoActualizacion is not null)
            {
                _sondeoActualizacion.Dispose();
                _sondeoActualizacion = null;
            }
        });
    }

    private async Task OrdenActualizacionAsync(OrdenActualizacion orden, string mensajeOk)
    {
        // The deadline is set before sending, so the refresh that follows the order already polls
        // fast.
        Dispatcher.Invoke(() => _sondeoActualizacionHasta = DateTime.UtcNow + MainWindow.VentanaSondeoTrasOrden);
        var r = await _agente.EnviarOrdenActualizacionAsync(orden);
        Dispatcher.Invoke(() => _bus.Publicar(new AccionActualizacionCompletada(r.Exito,
            r.Exito ? mensajeOk : r.Error ?? "No se pudo completar la acción.")));
        await ActualizarProgramaAsync();
    }

    private void ActualizarAhora()
    {
        // Uses the cached available version when it is non-empty, otherwise a generic phrase.
        string version = _ultimaActualizacion is { VersionDisponible.Length: > 0 } u
            ? u.VersionDisponible
            : "la nueva versión";
        if (!DialogoSysaDex.Confirmar(this, "Actualizar SysaDex",
                "Se va a instalar " + version + ". La protección se reinicia durante unos segundos y, si algo falla, SysaDex vuelve solo a la versión anterior.\n\n¿Actualizar ahora?",
                "Actualizar", "Cancelar", TipoDialogo.Pregunta))
        {
            // Cancelling is reported as a failed action with the text "Cancelado." so the view
            // that asked can reset its state.
            _bus.Publicar(new AccionActualizacionCompletada(false, "Cancelado."));
            return;
        }
        _ = OrdenActualizacionAsync(OrdenActualizacion.ActualizarAhora, "Actualizando… la aplicación puede cerrarse un momento.");
    }

    private bool InicioConWindowsActivo()
    {
        try
        {
            // Reports false both when the path is unknown and when reading the state fails.
            return _inicioConWindows?.Activo ?? false;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    private void PublicarPreferenciasAplicacion(string? error) =>
        _bus.Publicar(new PreferenciasAplicacionActualizadas(_preferenciasBandeja.AlCerrar, InicioConWindowsActivo(), error));

    /// <summary>
    /// Mirrors the switch handler of GrupoAplicacion, but the error goes back on the bus instead of
    /// into a text line.
    /// </summary>
    private void CambiarInicioConWindows(bool activar)
    {
        string? error = null;
        try
        {
            if (_inicioConWindows is null) error = "No se pudo saber dónde está instalado SysaDex.";
            else if (activar) _inicioConWindows.Activar();
            else _inicioConWindows.Desactivar();
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Registro.Escribir("inicio con Windows (Estación): no se pudo cambiar: " + ex.Message);
            error = activar
                ? "No se pudo activar el inicio con Windows en este equipo."
                : "No se pudo desactivar el inicio con Windows en este equipo.";
        }
        PublicarPreferenciasAplicacion(error);
    }

    /// <summary>
    /// Created on first use. It shares the dialog manager and the tray with this window, and reads
    /// the tray lazily since the tray may not exist yet.
    /// </summary>
    private AvisoRansomware Ransomware => _avisoRansomware ??= new AvisoRansomware(
        this, _agente,
        () => Cuadros.Abierto is not null,
        (c, alCerrar) => Cuadros.Mostrar(c, alCerrar, false),
        Cuadros.Cerrar,
        () => _bandeja,
        null, true, null);

    internal PanelRansomware? PanelRansomwareAbierto => _avisoRansomware?.Panel;

    internal bool HayCuadroEstacion => _gestorCuadros?.Abierto is not null;

    internal void MostrarRansomware(IReadOnlyList<GrupoSuspendido> grupos) => Ransomware.Mostrar(grupos);

    /// <summary>Archivos que el usuario cree seguros y que esperan a llegar a la
    /// cuarentena para pedir su revisión al administrador.</summary>
    private string RutaLiberaciones() =>
        Path.Combine(_carpetaPreferencias ?? MainWindow.CarpetaDePreferencias(), "liberaciones-pendientes.txt");

    private List<LiberacionesEstacion.Pendiente> LeerLiberaciones()
    {
        try
        {
            var archivo = new FileInfo(RutaLiberaciones());
            // A missing file, or one over 512 KiB (524288 bytes), reads as an empty list. Read
            // errors do too.
            if (!archivo.Exists || archivo.Length > 512 * 1024) return new List<LiberacionesEstacion.Pendiente>();
            return LiberacionesEstacion.Leer(File.ReadAllText(archivo.FullName)).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new List<LiberacionesEstacion.Pendiente>();
        }
    }

    private void GuardarLiberaciones(List<LiberacionesEstacion.Pendiente> pendientes)
    {
        try
        {
            string ruta = RutaLiberaciones();
            // An empty list deletes the file instead of writing an empty one.
            if (pendientes.Count == 0)
            {
                if (File.Exists(ruta)) File.Delete(ruta);
                return;
            }
            // The preferences folder is created if needed before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            File.WriteAllText(ruta, LiberacionesEstacion.Serializar(pendientes));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Registro.Escribir("Estación: no se pudieron guardar las revisiones pendientes: " + ex.Message);
        }
    }

    /// <summary>Las fechas sin zona se toman por UTC.</summary>
    private static DateTime ComoUtc(DateTime d) => d.Kind switch
    {
        DateTimeKind.Unspecified => DateTime.SpecifyKind(d, DateTimeKind.Utc),
        DateTimeKind.Local => d.ToUniversalTime(),
        _ => d,
    };

    /// <summary>Para cada petición pendiente busca su archivo en la cuarentena y,
    /// si está, pide la revisión. Las que no encuentran archivo siguen guardadas
    /// hasta que caducan.</summary>
    private async Task ProcesarLiberacionesAsync(IReadOnlyList<IncidenteEstacion> cuarentena)
    {
        var pendientes = LeerLiberaciones();
        if (pendientes.Count == 0) return;
        var enCuarentena = cuarentena
            .Select(i => new LiberacionesEstacion.EnCuarentena(i.Id, i.Ruta, ComoUtc(i.Fecha)))
            .ToList();
        // The extra pages fetched grow with the number of requests. With 23 pending and PorPagina
        // 10, hasta is 2 + 2 = 4, so pages 2 to 4 are read after the given page 1.
        for (int pagina = 2, hasta = 2 + pendientes.Count / PorPagina; pagina <= hasta; pagina++)
        {
            var r = await _agente.ListarCuarentenaEstacionAsync(pagina);
            // Stops at the first failed or empty page. Requests not found in the pages read simply
            // stay pending.
            if (!r.Exito || r.Items.Count == 0) break;
            enCuarentena.AddRange(r.Items.Select(i => new LiberacionesEstacion.EnCuarentena(i.Id, i.Ruta, ComoUtc(i.Fecha))));
        }
        var quedan = new List<LiberacionesEstacion.Pendiente>();
        foreach (var p in pendientes)
        {
            // Expired requests are dropped and logged, without a review being sent.
            if (LiberacionesEstacion.Caducada(p, DateTime.UtcNow))
            {
                Registro.Escribir("Estación: una petición de revisión caducó sin encontrar el archivo en la cuarentena.");
                continue;
            }
            string? id = LiberacionesEstacion.Emparejar(enCuarentena, p);
            // A request stays saved when it has no match yet, or when sending its review fails.
            if (id is null || !(await _agente.PedirRevisionAsync(id)).Exito) quedan.Add(p);
        }
        // Las que se apuntaron mientras se pedían estas revisiones también se guardan.
        GuardarLiberaciones([.. quedan, .. LeerLiberaciones().Except(pendientes)]);
    }

    private Task ConfirmarRetenidaAsync(RetencionIpc item, bool creoQueEsSeguro, TextBlock resultado, Action recargar) =>
        ConfirmarRetenidasAsync([item], creoQueEsSeguro, resultado, recargar);

    /// <summary>Manda a la cuarentena los archivos retenidos. Si el usuario cree que
    /// son seguros, se apuntan para pedir su revisión en cuanto lleguen.</summary>
    private async Task ConfirmarRetenidasAsync(List<RetencionIpc> items, bool creoQueEsSeguro, TextBlock resultado, Action recargar)
    {
        int hechas = 0;
        string? primerError = null;
        var pendientes = new List<LiberacionesEstacion.Pendiente>();
        for (int i = 0; i < items.Count; i++)
        {
            // Progress text appears only for batches. A single file goes straight to its result.
            if (items.Count > 1)
            {
                resultado.Text = $"Mandando a la cuarentena {i + 1} de {items.Count}…";
                resultado.Visibility = Visibility.Visible;
            }
            var r = await _agente.ConfirmarAsync(items[i].Id);
            if (!r.Confirmado)
            {
                // Only the first error is kept. It is the one shown for a total failure and in the
                // partial-failure message.
                primerError ??= r.Error ?? "No se pudo mandar a la cuarentena.";
            }
            else
            {
                hechas++;
                if (creoQueEsSeguro) pendientes.Add(new LiberacionesEstacion.Pendiente(items[i].Ruta, DateTime.UtcNow));
            }
        }
        // Se relee al guardar: mientras tanto un refresco pudo atender y quitar otras peticiones.
        if (creoQueEsSeguro && hechas > 0) GuardarLiberaciones([.. LeerLiberaciones(), .. pendientes]);
        // If none succeeded, the error is shown on the spot and nothing is synced or reloaded.
        if (hechas == 0)
        {
            resultado.Text = "✗ " + (items.Count == 1 ? primerError : "No se pudo mandar ninguno a la cuarentena: " + primerError);
            resultado.Visibility = Visibility.Visible;
            return;
        }
        if (primerError is not null)
            _resultadoPorRevisar = $"✗ {items.Count - hechas} de {items.Count} no se pudieron mandar a la cuarentena y siguen aquí: {primerError}";
        // Sync first, then re-read the held list, then rebuild the page, so the rebuilt page
        // reflects what was just sent.
        await _agente.SincronizarAsync();
        await ActualizarRetencionesAsync();
        recargar();
        if (creoQueEsSeguro)
        {
            // Two later checks, at about 5 s and 20 s, look for the files in quarantine so their
            // review requests go out soon.
            foreach (int segundos in new[] { 5, 15 })
            {
                await Task.Delay(TimeSpan.FromSeconds(segundos));
                await ActualizarActividadAsync();
            }
        }
    }

    /// <summary>Tarjeta "Por revisar" de la cuarentena; <c>null</c> si no hay nada
    /// retenido ni ninguna petición esperando.</summary>
    private async Task<FrameworkElement?> ConstruirPorRevisarAsync(Action recargar)
    {
        var r = await _agente.ListarRetencionesAsync();
        var liberaciones = LeerLiberaciones();
        // When the agent confirms nothing is held and the review panel is the open dialog, that
        // dialog is closed.
        if (r.Conectado && r.Items.Count == 0 && Cuadros.Abierto == _panelPorRevisar) Cuadros.Cerrar();
        // Returns null when there is nothing to show: no held files known and no pending review
        // requests.
        if ((!r.Conectado || r.Items.Count == 0) && liberaciones.Count == 0) return null;

        var contenido = new StackPanel();
        if (r.Items.Count > 0)
        {
            string titulo = r.Items.Count == 1 ? "1 archivo por revisar" : $"{r.Items.Count} archivos por revisar";
            var cabecera = new TextBlock { Text = titulo, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
            cabecera.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
            var explicacion = Parrafo("Un análisis los dejó apartados. Si nadie decide, pasan solos a la cuarentena al vencer el plazo.",
                "Brocha.Texto.Secundario", new Thickness(0));
            explicacion.FontSize = 12.5;
            var textos = new StackPanel();
            textos.Children.Add(cabecera);
            string? tipos = TiposAmenaza.Resumen(r.Items.Select(i => i.TipoAmenaza));
            if (tipos is not null)
            {
                var linea = Parrafo(tipos + ".", "Brocha.Texto.Principal", new Thickness(0, 0, 0, 2));
                linea.FontSize = 12.5;
                textos.Children.Add(linea);
            }
            textos.Children.Add(explicacion);
            var verDetalle = new Button
            {
                Content = "Ver más detalle",
                Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(14, 6, 14, 6),
            };
            verDetalle.SetResourceReference(StyleProperty, "BotonPrimario");
            var fila = new DockPanel();
            DockPanel.SetDock(verDetalle, Dock.Right);
            fila.Children.Add(verDetalle);
            fila.Children.Add(textos);
            contenido.Children.Add(fila);

            // Reusing the open panel updates the dialog on screen. Otherwise a new 760-wide panel
            // is prepared, shown only when the button is clicked.
            var panel = _panelPorRevisar ?? new MarcoCuadro("Por revisar", 760);
            panel.Titulo.Text = titulo;
            LlenarPanelPorRevisar(panel, r.Items, recargar);
            // Each opening subscribes the close request once, and the closing callback
            // unsubscribes it and forgets the panel, so handlers do not pile up.
            verDetalle.Click += (_, _) =>
            {
                panel.CerrarPedido += Cuadros.Cerrar;
                _panelPorRevisar = panel;
                Cuadros.Mostrar(panel, () =>
                {
                    panel.CerrarPedido -= Cuadros.Cerrar;
                    _panelPorRevisar = null;
                }, false);
            };
        }
        if (liberaciones.Count > 0)
        {
            // One request names the file, shortened to 50 characters. Several give a count.
            var aviso = Parrafo(liberaciones.Count == 1
                    ? "Pidiendo al administrador que revise «" + EstadoInicio.NombreCorto(liberaciones[0].Ruta, 50) + "»: en cuanto llegue a la cuarentena se le enviará la petición."
                    : $"Pidiendo al administrador que revise {liberaciones.Count} archivos: en cuanto lleguen a la cuarentena se le enviarán las peticiones.",
                "Brocha.Texto.Secundario", new Thickness(0, r.Items.Count > 0 ? 10 : 0, 0, 0));
            aviso.FontSize = 12.5;
            contenido.Children.Add(aviso);
        }
        // The warning border is used only when files are actually held. Pending requests alone get
        // the normal border.
        var tarjeta = Tarjeta(contenido, r.Items.Count > 0 ? "Brocha.Advertencia" : "Brocha.Borde", new Thickness(20, 16, 20, 14));
        tarjeta.Margin = new Thickness(0, 0, 0, 18);
        WpfAutomation.SetName(tarjeta, "Por revisar");
        return tarjeta;
    }

    /// <summary>Cuadro con la lista de archivos retenidos, por páginas y, si hay
    /// más de uno, con selección para decidir varios a la vez.</summary>
    private void LlenarPanelPorRevisar(MarcoCuadro panel, IReadOnlyList<RetencionIpc> items, Action recargar)
    {
        panel.Subtitulo.Text = "Si es una amenaza, mándalo a la cuarentena. Si crees que es seguro, irá a la cuarentena y le pediremos al administrador de la red que lo revise: si lo aprueba, vuelve a su sitio.";
        var cuerpo = new StackPanel();
        // The stored batch message is shown once here and cleared.
        if (_resultadoPorRevisar is { } previo)
        {
            var texto = Parrafo(previo, "Brocha.Advertencia", new Thickness(0, 0, 0, 8));
            texto.FontSize = 12.5;
            cuerpo.Children.Add(texto);
            _resultadoPorRevisar = null;
        }
        // Multi-select controls appear only with two or more held files.
        bool multiple = items.Count >= 2;
        // Selection is by held-item Id and is shared by every page, so choices survive page
        // changes.
        var seleccion = new HashSet<long>();
        var casillas = new List<(RetencionIpc Item, CheckBox Casilla)>();
        var botonesFila = new List<Button>();
        var casillaTodo = new CheckBox
        {
            Content = "Seleccionar todo",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 18, 0),
        };
        var amenazaSel = new Button
        {
            Content = "Es una amenaza",
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(14, 6, 14, 6),
            IsEnabled = false,
        };
        amenazaSel.SetResourceReference(StyleProperty, "BotonPeligro");
        var seguroSel = new Button
        {
            Content = "Creo que es seguro",
            Padding = new Thickness(14, 6, 14, 6),
            IsEnabled = false,
        };
        WpfAutomation.SetName(amenazaSel, "Es una amenaza: las marcadas");
        WpfAutomation.SetName(seguroSel, "Creo que es seguro: las marcadas");
        var resultadoLote = Parrafo("", "Brocha.Texto.Secundario", new Thickness(0, 6, 0, 0));
        resultadoLote.FontSize = 12;
        resultadoLote.Visibility = Visibility.Collapsed;
        var filas = new StackPanel();

        void ActualizarSeleccion()
        {
            foreach (var (item, casilla) in casillas) casilla.IsChecked = seleccion.Contains(item.Id);
            // The select-all box is three-state. With 5 items, 0 selected is false, 5 is true, and
            // 2 gives null (indeterminate).
            casillaTodo.IsChecked = seleccion.Count == 0 ? false : seleccion.Count == items.Count ? true : (bool?)null;
            int n = seleccion.Count;
            amenazaSel.Content = n > 0 ? $"Es una amenaza ({n})" : "Es una amenaza";
            seguroSel.Content = n > 0 ? $"Creo que es seguro ({n})" : "Creo que es seguro";
            amenazaSel.IsEnabled = seguroSel.IsEnabled = n > 0;
        }

        void Bloquear(bool bloquear)
        {
            foreach (var boton in botonesFila) boton.IsEnabled = !bloquear;
            foreach (var (_, casilla) in casillas) casilla.IsEnabled = !bloquear;
            casillaTodo.IsEnabled = !bloquear;
            // Unlocking rebuilds the batch buttons from the selection, so they come back enabled
            // only if something is still selected.
            if (bloquear) amenazaSel.IsEnabled = seguroSel.IsEnabled = false;
            else ActualizarSeleccion();
        }

        async Task ConfirmarSeleccionAsync(bool creoQueEsSeguro)
        {
            // Only Ids still present in this list are sent, in list order. An empty result does
            // nothing.
            var elegidas = items.Where(i => seleccion.Contains(i.Id)).ToList();
            if (elegidas.Count == 0) return;
            string cuantos = elegidas.Count == 1 ? "1 archivo" : $"{elegidas.Count} archivos";
            bool seguir = creoQueEsSeguro
                ? DialogoSysaDex.Confirmar(this, "Pedir al administrador",
                    cuantos + " pasarán a la cuarentena (cifrados: no pueden ejecutarse) y le pediremos al administrador de la red que los revise. Los que él apruebe vuelven a su sitio.\n\n¿Continuar?",
                    "Pedir revisión", "Cancelar", TipoDialogo.Pregunta)
                : DialogoSysaDex.Confirmar(this, "Mandar a la cuarentena",
                    cuantos + " saldrán de sus carpetas y pasarán a la cuarentena (cifrados: no pueden ejecutarse). El administrador de la red puede devolverlos si hace falta.\n\n¿Continuar?",
                    "Mandar a la cuarentena", "Cancelar", TipoDialogo.Pregunta);
            if (!seguir) return;
            // Every button and checkbox is locked while the batch runs, so the same files cannot
            // be sent twice.
            Bloquear(true);
            await ConfirmarRetenidasAsync(elegidas, creoQueEsSeguro, resultadoLote, recargar);
            Bloquear(false);
        }

        void Pintar()
        {
            filas.Children.Clear();
            casillas.Clear();
            botonesFila.Clear();
            // The page is clamped first, so a page left out of range after items went away falls
            // back to a valid one.
            _paginaPorRevisar = Paginacion.Acotar(_paginaPorRevisar, items.Count, MaxPorRevisarVisibles);
            foreach (var item in Paginacion.Trozo(items, _paginaPorRevisar, MaxPorRevisarVisibles))
                filas.Children.Add(FilaPorRevisar(item, multiple, seleccion, casillas, botonesFila, ActualizarSeleccion, recargar));
            ActualizarSeleccion();
            // The pager callback stores the new page, repaints and scrolls the dialog to the top.
            panel.Pie = Paginacion.Barra(_paginaPorRevisar, Paginacion.TotalPaginas(items.Count, MaxPorRevisarVisibles), p =>
            {
                _paginaPorRevisar = p;
                Pintar();
                panel.IrArriba();
            });
        }

        if (multiple)
        {
            casillaTodo.Click += (_, _) =>
            {
                if (casillaTodo.IsChecked == true)
                    foreach (var item in items) seleccion.Add(item.Id);
                else
                    seleccion.Clear();
                ActualizarSeleccion();
            };
            amenazaSel.Click += async (_, _) => await ConfirmarSeleccionAsync(false);
            seguroSel.Click += async (_, _) => await ConfirmarSeleccionAsync(true);
            var barra = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            barra.Children.Add(casillaTodo);
            barra.Children.Add(amenazaSel);
            barra.Children.Add(seguroSel);
            cuerpo.Children.Add(barra);
            cuerpo.Children.Add(resultadoLote);
        }
        cuerpo.Children.Add(filas);
        Pintar();
        panel.Cuerpo = cuerpo;
    }

    private StackPanel FilaPorRevisar(RetencionIpc item, bool multiple, HashSet<long> seleccion,
        List<(RetencionIpc Item, CheckBox Casilla)> casillas, List<Button> botonesFila,
        Action actualizarSeleccion, Action recargar)
    {
        string nombre = EstadoInicio.NombreCorto(item.Ruta, 60);
        var titulo = new TextBlock
        {
            Text = nombre,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = item.Ruta,
        };
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        string carpeta = FiltroCuarentena.Carpeta(item.Ruta) is { Length: > 0 } c ? c : "—";
        // Deadline text from the time left. 3.2 h shows "4 h" (rounded up), 0.3 h shows "1 h" (the
        // minimum), past the deadline it says soon, and over 48 h it gives the local day/month.
        TimeSpan queda = item.VenceEn - DateTime.UtcNow;
        string plazo = queda <= TimeSpan.Zero
            ? "pasa a la cuarentena en breve"
            : queda.TotalHours <= 48
                ? $"decide en las próximas {Math.Max(1, (int)Math.Ceiling(queda.TotalHours))} h"
                : $"decide antes del {item.VenceEn.ToLocalTime():d/M}";
        string? clasificacion = TiposAmenaza.Clasificacion(item.TipoAmenaza, item.Familia);
        var detalle = Parrafo((clasificacion is null ? "" : clasificacion + " · ") + carpeta + " · " + plazo,
            "Brocha.Texto.Secundario", new Thickness(0, 2, 0, 0));
        detalle.FontSize = 12;
        detalle.TextTrimming = TextTrimming.CharacterEllipsis;
        detalle.TextWrapping = TextWrapping.NoWrap;
        var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textos.Children.Add(titulo);
        textos.Children.Add(detalle);

        var amenaza = new Button
        {
            Content = "Es una amenaza",
            Margin = new Thickness(12, 0, 8, 0),
            Padding = new Thickness(14, 6, 14, 6),
        };
        amenaza.SetResourceReference(StyleProperty, "BotonPeligro");
        var seguro = new Button { Content = "Creo que es seguro", Padding = new Thickness(14, 6, 14, 6) };
        WpfAutomation.SetName(amenaza, "Es una amenaza: " + nombre);
        WpfAutomation.SetName(seguro, "Creo que es seguro: " + nombre);
        var resultado = Parrafo("", "Brocha.Texto.Secundario", new Thickness(0, 4, 0, 0));
        resultado.FontSize = 12;
        resultado.Visibility = Visibility.Collapsed;
        // "Es una amenaza" sends without asking. "Creo que es seguro" asks first, because it also
        // records a review request.
        amenaza.Click += async (_, _) =>
        {
            amenaza.IsEnabled = seguro.IsEnabled = false;
            await ConfirmarRetenidaAsync(item, false, resultado, recargar);
            amenaza.IsEnabled = seguro.IsEnabled = true;
        };
        seguro.Click += async (_, _) =>
        {
            if (!DialogoSysaDex.Confirmar(this, "Pedir al administrador",
                    "«" + nombre + "» pasará a la cuarentena (cifrado: no puede ejecutarse) y le pediremos al administrador de la red que lo revise. Si él lo aprueba, el archivo vuelve a su sitio.\n\n¿Continuar?",
                    "Pedir revisión", "Cancelar", TipoDialogo.Pregunta))
                return;
            amenaza.IsEnabled = seguro.IsEnabled = false;
            await ConfirmarRetenidaAsync(item, true, resultado, recargar);
            amenaza.IsEnabled = seguro.IsEnabled = true;
        };

        var fila = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
        var botones = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        botones.Children.Add(amenaza);
        botones.Children.Add(seguro);
        DockPanel.SetDock(botones, Dock.Right);
        fila.Children.Add(botones);
        botonesFila.Add(amenaza);
        botonesFila.Add(seguro);
        // Checkboxes exist only in multi-select mode, and each one updates the shared selection.
        if (multiple)
        {
            var casilla = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            WpfAutomation.SetName(casilla, "Marcar: " + nombre);
            casilla.Click += (_, _) =>
            {
                if (casilla.IsChecked == true) seleccion.Add(item.Id);
                else seleccion.Remove(item.Id);
                actualizarSeleccion();
            };
            casillas.Add((item, casilla));
            DockPanel.SetDock(casilla, Dock.Left);
            fila.Children.Add(casilla);
        }
        fila.Children.Add(textos);
        var conResultado = new StackPanel();
        conResultado.Children.Add(fila);
        conResultado.Children.Add(resultado);
        return conResultado;
    }

    private void AlCambiarSeccion(object sender, SelectionChangedEventArgs e)
    {
        // Entries without a string tag are ignored and the section stays unchanged.
        if (Menu.SelectedItem is not ListBoxItem { Tag: string seccion }) return;
        _seccion = seccion;
        // Invalidates any page still loading for the previous section.
        _generacion++;

        switch (seccion)
        {
            case "inicio":
                // Modules are tried first. The built-in page is used when no extension view exists
                // or creating one failed.
                if (!MostrarModulo("inicio")) MostrarInicio();
                break;
            case "cuarentena":
                MostrarCuarentena(pagina: 1);
                break;
            case "configuracion":
                if (!MostrarModulo("configuracion")) MostrarConfiguracion();
                break;
            default:
                Contenido.Content = ConstruirAyuda();
                break;
        }
    }

    /// <summary>Consulta el estado y pinta la pastilla de la esquina y el icono de
    /// la bandeja. Si el agente no responde, se pinta como sin conexión.</summary>
    private async Task ActualizarPastillaAsync()
    {
        var r = await _agente.ConsultarEstadoAsync();
        var estado = r is { Conectado: true, Estado: { } e }
            ? Resumen(e)
            : new EstadoAgenteActualizado(false, null, null, null, r.Error, false, null, null, null, null, false);
        ActualizarBandeja(estado);
        PintarPastilla(EstadoInicio.CalcularEstacion(estado, _porRevisar));
    }

    /// <summary>Estado de cuenta y vigilancia en la forma que pinta la pantalla.
    /// Una Estación no tiene plan propio: su estado lo ponen el servidor y su
    /// administrador.</summary>
    private static EstadoAgenteActualizado Resumen(EstadoAgenteIpc e) => new(
        true,
        e.MonitorActivo,
        e.SesionActiva,
        e.ProteccionDesactivada,
        null,
        false,
        null,
        null,
        null,
        null,
        false);

    /// <summary>
    /// Maps the level to text and colours. Atencion shows the no-connection text when the title
    /// starts with that phrase.
    /// </summary>
    private void PintarPastilla(VistaInicio v)
    {
        (string Texto, string Brocha, string Fondo)? aspecto = v.Nivel switch
        {
            NivelEscudo.Ok => ("Protegido", "Brocha.Exito", "Color.Pildora.Exito"),
            NivelEscudo.Atencion => (v.Titulo.StartsWith("Sin conexión con el agente", StringComparison.Ordinal)
                    ? "Sin conexión con el agente"
                    : "Atención",
                "Brocha.Advertencia", "Color.Pildora.Advertencia"),
            NivelEscudo.Amenaza => ("Amenaza activa", "Brocha.Amenaza", "Color.Pildora.Amenaza"),
            _ => null,
        };
        // Any other level hides the pill.
        if (aspecto is not { } a)
        {
            Pastilla.Visibility = Visibility.Collapsed;
            return;
        }
        PastillaTexto.Text = a.Texto;
        PastillaTexto.SetResourceReference(TextBlock.ForegroundProperty, a.Brocha);
        PastillaPunto.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, a.Brocha);
        // A new brush is built from the Color resource, which FindResource throws for if it is
        // missing.
        Pastilla.Background = new SolidColorBrush((Color)FindResource(a.Fondo));
        Pastilla.Visibility = Visibility.Visible;
    }

    private async void MostrarInicio(bool silencioso = false)
    {
        // Captured before awaiting, so a section change during the call drops this page.
        int gen = _generacion;
        if (!silencioso)
        {
            var espera = NuevoPanel("Inicio");
            espera.Children.Add(Parrafo("Comprobando el estado de este equipo…", "Brocha.Texto.Secundario"));
            Contenido.Content = espera;
        }
        var r = await _agente.ConsultarEstadoAsync();
        if (gen != _generacion) return;
        var estado = r is { Conectado: true, Estado: { } e }
            ? Resumen(e)
            : new EstadoAgenteActualizado(false, null, null, null, r.Error, false, null, null, null, null, false);
        // The big shield is computed without the held count, while the pill further down includes
        // it.
        var vista = EstadoInicio.CalcularEstacion(estado, null);
        ActualizarBandeja(estado);
        Ransomware.Notar(r.Estado?.RansomwareSuspendidos ?? 0);
        PintarPastilla(EstadoInicio.CalcularEstacion(estado, _porRevisar));

        var escudo = new EscudoGrande();
        escudo.Pintar(vista.Nivel);
        var titulo = new TextBlock
        {
            Text = vista.Titulo,
            FontSize = 26,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        };
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        var subtitulo = Parrafo(vista.Subtitulo, "Brocha.Texto.Secundario", new Thickness(0, 0, 0, 4));
        subtitulo.HorizontalAlignment = HorizontalAlignment.Center;
        subtitulo.TextAlignment = TextAlignment.Center;
        subtitulo.MaxWidth = 460;
        subtitulo.FontSize = 14;
        var centro = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        centro.Children.Add(escudo);
        centro.Children.Add(titulo);
        centro.Children.Add(subtitulo);
        var tarjeta = Tarjeta(centro, "Brocha.Borde", new Thickness(32));
        tarjeta.MinHeight = 400;

        var datos = new StackPanel();
        // Connection, monitoring and device identifier are shown only when the agent answered with
        // a state. The identifier goes in a copyable box.
        if (r is { Conectado: true, Estado: { } ipc })
        {
            datos.Children.Add(Dato("CONEXIÓN CON LA RED", ipc.SesionActiva ? "Conectada" : "Sin sesión por ahora"));
            datos.Children.Add(Dato("VIGILANCIA DE ARCHIVOS", ipc.MonitorActivo ? "Activa" : "Inactiva"));
            datos.Children.Add(Dato("IDENTIFICADOR DE ESTE EQUIPO", ipc.Hwid.Length > 0 ? ipc.Hwid : "—", true));
        }
        var nota = Parrafo("Este equipo es una Estación: el administrador de la red gestiona su protección. Desde aquí puedes ver la cuarentena de este equipo y pedirle que revise un archivo.",
            "Brocha.Texto.Secundario", new Thickness(0, 12, 0, 0));
        var lateral = new StackPanel { Margin = new Thickness(0, 8, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        lateral.Children.Add(datos);
        lateral.Children.Add(nota);
        var columnas = new PanelDosColumnas { AnchoLateral = 300, AnchoMinimoPrincipal = 360, Separacion = 20 };
        columnas.Children.Add(tarjeta);
        columnas.Children.Add(lateral);
        var pagina = new StackPanel { Margin = new Thickness(32, 60, 28, 24) };
        pagina.Children.Add(columnas);
        Contenido.Content = pagina;
    }

    /// <summary>Cuarentena de este equipo, por páginas, con el detalle del archivo
    /// elegido al lado.</summary>
    private async void MostrarCuarentena(int pagina)
    {
        // The loading text replaces the page right away, and the generation check after each await
        // drops stale results.
        int gen = _generacion;
        var espera = NuevoPanel("Bóveda de Cuarentena");
        espera.Children.Add(Parrafo("Cargando la cuarentena de este equipo…", "Brocha.Texto.Secundario"));
        Contenido.Content = espera;
        var r = await _agente.ListarCuarentenaEstacionAsync(pagina);
        if (gen != _generacion) return;

        var panel = NuevoPanel("Bóveda de Cuarentena");
        if (!r.Exito)
        {
            panel.Children.Add(Parrafo(r.Error ?? "No se pudo leer la cuarentena.", "Brocha.Amenaza"));
            var reintentar = new Button
            {
                Content = "Actualizar",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0),
            };
            // Retry reloads the same page that failed.
            reintentar.Click += (_, _) => MostrarCuarentena(pagina);
            panel.Children.Add(reintentar);
            Contenido.Content = panel;
            return;
        }

        // The review card is awaited separately, so a second generation check follows it.
        var porRevisar = await ConstruirPorRevisarAsync(() => MostrarCuarentena(pagina));
        if (gen != _generacion) return;
        if (porRevisar is not null) panel.Children.Add(porRevisar);
        // Las peticiones se emparejan desde la primera página (la de lo último en llegar).
        if (pagina == 1) _ = ProcesarLiberacionesAsync(r.Items);

        var resumen = new TextBlock
        {
            Text = FiltroCuarentena.Resumen(r.Total),
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 4, 0, 4),
        };
        resumen.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        var explicacion = Parrafo(r.Total == 0
                ? "No hay nada en cuarentena en este equipo."
                : "Si crees que alguno es seguro, pide al administrador que lo revise; si quieres quitarlo, pide su eliminación. Solo él decide.",
            "Brocha.Texto.Secundario", new Thickness(0, 0, 0, 14));
        explicacion.FontSize = 12.5;
        var detalle = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(22),
            VerticalAlignment = VerticalAlignment.Top,
        };
        detalle.SetResourceReference(Border.BackgroundProperty, "Brocha.Panel");
        detalle.SetResourceReference(Border.BorderBrushProperty, "Brocha.Borde");
        // The first item is selected by default. On an empty page nothing is selected and the
        // detail shows its placeholder.
        string? elegidaId = r.Items.Count > 0 ? r.Items[0].Id : null;
        var cuerpo = new StackPanel();

        // Choosing a row changes elegidaId and repaints every row and the detail, so exactly one
        // row carries the highlight.
        void PintarFilas()
        {
            cuerpo.Children.Clear();
            foreach (var item in r.Items)
            {
                cuerpo.Children.Add(FilaDeTabla(item, item.Id == elegidaId, () =>
                {
                    elegidaId = item.Id;
                    PintarFilas();
                    PintarDetalle();
                }));
            }
        }

        void PintarDetalle()
        {
            var elegida = r.Items.FirstOrDefault(i => i.Id == elegidaId);
            if (elegida is not null)
                detalle.Child = DetalleDe(elegida);
            else
                detalle.Child = Parrafo("Cuando algo llegue a cuarentena, aquí verás sus detalles.", "Brocha.Texto.Terciario");
        }

        PintarFilas();
        PintarDetalle();

        var cabecera = FilaColumnas();
        cabecera.Margin = new Thickness(12, 0, 12, 4);
        AñadirColumna(cabecera, 0, Encabezado("Archivo"));
        AñadirColumna(cabecera, 1, Encabezado("Amenaza"));
        AñadirColumna(cabecera, 2, Encabezado("Gravedad"));
        AñadirColumna(cabecera, 3, Encabezado("Fecha"));
        cabecera.Visibility = r.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        var principal = new StackPanel();
        principal.Children.Add(resumen);
        principal.Children.Add(explicacion);
        principal.Children.Add(cabecera);
        principal.Children.Add(cuerpo);
        // The pager's callback is MostrarCuarentena itself, so each page change is a full reload.
        principal.Children.Add(Paginacion.Barra(pagina, Paginacion.TotalPaginas(r.Total, PorPagina), MostrarCuarentena));
        var columnas = new PanelDosColumnas { AnchoLateral = 320, AnchoMinimoPrincipal = 420, Separacion = 20 };
        columnas.Children.Add(principal);
        columnas.Children.Add(detalle);
        panel.Children.Add(columnas);
        Contenido.Content = panel;
    }

    private static Button FilaDeTabla(IncidenteEstacion item, bool elegida, Action alElegir)
    {
        var fila = FilaColumnas();
        var archivo = new TextBlock
        {
            Text = EstadoInicio.NombreCorto(item.Ruta, 38),
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = item.Ruta,
        };
        archivo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        var amenaza = Parrafo(TiposAmenaza.Clasificacion(item.TipoAmenaza, item.Familia) ?? item.Metodo ?? "—",
            "Brocha.Texto.Secundario", new Thickness(0));
        amenaza.FontSize = 12.5;
        amenaza.TextTrimming = TextTrimming.CharacterEllipsis;
        amenaza.TextWrapping = TextWrapping.NoWrap;
        amenaza.ToolTip = "Método: " + (item.Metodo ?? "—");
        // DateTime.MinValue marks a missing date and is shown as a dash.
        var fecha = Parrafo(item.Fecha == DateTime.MinValue ? "—" : EstadoInicio.FechaCorta(item.Fecha, DateTime.Now),
            "Brocha.Texto.Secundario", new Thickness(0));
        fecha.FontSize = 12.5;
        fecha.TextWrapping = TextWrapping.NoWrap;
        AñadirColumna(fila, 0, archivo);
        AñadirColumna(fila, 1, amenaza);
        AñadirColumna(fila, 2, Pildora(item.Gravedad));
        AñadirColumna(fila, 3, fecha);
        var boton = new Button { Content = fila, Margin = new Thickness(0, 1, 0, 1) };
        boton.SetResourceReference(StyleProperty, "FilaTabla");
        if (elegida) boton.SetResourceReference(Control.BackgroundProperty, "Brocha.Wash.Alto");
        // The automation name combines the short name and the severity, because the row is one
        // button.
        WpfAutomation.SetName(boton, EstadoInicio.NombreCorto(item.Ruta, 38) + ", " + FiltroCuarentena.NombreGravedad(item.Gravedad));
        boton.Click += (_, _) => alElegir();
        return boton;
    }

    /// <summary>Detalle de un archivo en cuarentena, con las dos peticiones que una
    /// Estación puede hacer al administrador: revisión o eliminación.</summary>
    private StackPanel DetalleDe(IncidenteEstacion item)
    {
        var icono = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 14),
            Child = Icono("Icono.File", 20, "Brocha.Texto.Secundario"),
        };
        icono.SetResourceReference(Border.BackgroundProperty, "Brocha.Wash");
        var nombre = new TextBlock
        {
            Text = EstadoInicio.NombreCorto(item.Ruta, 60),
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        };
        nombre.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        var metodo = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        var textoMetodo = Parrafo((item.Metodo ?? "Método desconocido") + " · ", "Brocha.Texto.Secundario", new Thickness(0));
        textoMetodo.FontSize = 12.5;
        textoMetodo.VerticalAlignment = VerticalAlignment.Center;
        metodo.Children.Add(textoMetodo);
        metodo.Children.Add(Pildora(item.Gravedad));
        var cifrado = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        cifrado.Children.Add(Icono("Icono.Lock", 14, "Brocha.Acento"));
        var textoCifrado = Parrafo("Cifrado en cuarentena · no puede ejecutarse", "Brocha.Acento", new Thickness(6, 0, 0, 0));
        textoCifrado.FontSize = 12;
        cifrado.Children.Add(textoCifrado);

        var resultado = Parrafo("", "Brocha.Texto.Secundario", new Thickness(0, 10, 0, 0));
        resultado.FontSize = 12;
        resultado.Visibility = Visibility.Collapsed;
        var pedir = new Button
        {
            Content = "Pedir revisión",
            Margin = new Thickness(0, 0, 0, 8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(16, 8, 16, 8),
        };
        var pedirEliminar = new Button
        {
            Content = "Pedir eliminación",
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(16, 8, 16, 8),
        };
        pedirEliminar.SetResourceReference(StyleProperty, "BotonPeligro");

        // Both buttons are disabled while sending. On success they stay disabled with the done
        // text, and on failure both come back with the original text.
        async Task EnviarAsync(Button boton, string textoInicial, string textoHecho, Func<string, Task<ResultadoRevision>> peticion)
        {
            pedir.IsEnabled = false;
            pedirEliminar.IsEnabled = false;
            boton.Content = "Enviando…";
            var r = await peticion(item.Id);
            boton.Content = r.Exito ? textoHecho : textoInicial;
            if (!r.Exito)
            {
                pedir.IsEnabled = true;
                pedirEliminar.IsEnabled = true;
            }
            resultado.Text = (r.Exito ? "✓ " : "✗ ") + r.Mensaje;
            resultado.Visibility = Visibility.Visible;
        }

        // Both buttons share one helper and differ only in labels and the agent call.
        pedir.Click += async (_, _) =>
            await EnviarAsync(pedir, "Pedir revisión", "Revisión pedida", id => _agente.PedirRevisionAsync(id));
        pedirEliminar.Click += async (_, _) =>
            await EnviarAsync(pedirEliminar, "Pedir eliminación", "Eliminación pedida", id => _agente.PedirEliminacionAsync(id));

        var detalle = new StackPanel();
        detalle.Children.Add(icono);
        detalle.Children.Add(nombre);
        detalle.Children.Add(metodo);
        detalle.Children.Add(cifrado);
        detalle.Children.Add(pedir);
        detalle.Children.Add(pedirEliminar);
        detalle.Children.Add(resultado);
        var datos = new StackPanel { Margin = new Thickness(0, 20, 0, 0) };
        // The threat type row appears only when a classification exists.
        if (TiposAmenaza.Clasificacion(item.TipoAmenaza, item.Familia) is { } tipo)
            datos.Children.Add(Dato("TIPO DE AMENAZA", tipo));
        datos.Children.Add(Dato("CARPETA", FiltroCuarentena.Carpeta(item.Ruta) is { Length: > 0 } carpeta ? carpeta : "—"));
        datos.Children.Add(Dato("DETECTADO", item.Fecha == DateTime.MinValue ? "—" : EstadoInicio.FechaCorta(item.Fecha, DateTime.Now)));
        datos.Children.Add(Dato("REFERENCIA DE SOPORTE", item.Referencia.Length > 0 ? item.Referencia : "—", true));
        detalle.Children.Add(datos);
        return detalle;
    }

    /// <summary>Políticas de la red, de solo lectura, y las preferencias propias de
    /// la aplicación.</summary>
    private async void MostrarConfiguracion()
    {
        int gen = _generacion;
        var espera = NuevoPanel("Configuración");
        espera.Children.Add(Parrafo("Leyendo la configuración de la red…", "Brocha.Texto.Secundario"));
        Contenido.Content = espera;
        var r = await _agente.ObtenerPoliticasEstacionAsync();
        if (gen != _generacion) return;

        var panel = NuevoPanel("Configuración");
        var aviso = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        aviso.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        aviso.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var candado = Icono("Icono.Lock", 15, "Brocha.Texto.Secundario");
        candado.VerticalAlignment = VerticalAlignment.Top;
        candado.Margin = new Thickness(0, 2, 0, 0);
        var texto = Parrafo("Gestionado por el administrador de la red. Una Estación no puede cambiar estos valores ni desactivar la protección.",
            "Brocha.Texto.Secundario", new Thickness(8, 0, 0, 0));
        texto.FontSize = 12.5;
        Grid.SetColumn(texto, 1);
        aviso.Children.Add(candado);
        aviso.Children.Add(texto);
        panel.Children.Add(aviso);
        if (!r.Exito)
        {
            panel.Children.Add(Parrafo(r.Error ?? "No se pudo leer la configuración.", "Brocha.Amenaza"));
        }
        else
        {
            // An empty mode label falls back to the cleaned raw value, and to a dash if that is
            // empty too.
            string modo = TextosConfiguracion.EtiquetaModo(r.ModoOperacion);
            string nivel = string.IsNullOrEmpty(r.NivelHeuristico) ? "—" : LimpiarCorto(r.NivelHeuristico);
            if (modo.Length <= 0) modo = LimpiarCorto(r.ModoOperacion) is { Length: > 0 } m ? m : "—";
            panel.Children.Add(Grupo("Protección",
                FilaConfig("Modo de operación", modo, TextosConfiguracion.DescripcionModo(r.ModoOperacion)),
                FilaConfig("Nivel heurístico", nivel, TextosConfiguracion.DescripcionNivel(r.NivelHeuristico))));
        }
        // The application preferences are added even when the policies could not be read.
        panel.Children.Add(GrupoAplicacion());
        Contenido.Content = panel;
    }

    /// <summary>Valor corto y limpio; el texto genérico de "un archivo" se queda en vacío.</summary>
    private static string LimpiarCorto(string s)
    {
        string corto = EstadoInicio.NombreCorto(s, 40);
        // The generic "un archivo" that NombreCorto can return counts as no value here.
        return corto == "un archivo" ? "" : corto;
    }

    private static StackPanel ConstruirAyuda()
    {
        var panel = NuevoPanel("Ayuda");
        var preguntas = new StackPanel();
        preguntas.Children.Add(Pregunta("¿Qué es una Estación?",
            "Es un equipo vinculado a la red de un administrador. Se protege solo, pero no tiene cuenta propia: la configuración y las decisiones sensibles las toma el administrador."));
        preguntas.Children.Add(Pregunta("Un archivo seguro quedó en cuarentena",
            "En Cuarentena elige el archivo y pulsa «Pedir revisión». El administrador recibirá la solicitud y decidirá si lo restaura. Si lo que quieres es quitarlo de la cuarentena, pulsa «Pedir eliminación». En los dos casos decide el administrador: tú no puedes restaurar ni eliminar archivos de la cuarentena."));
        preguntas.Children.Add(Pregunta("¿Qué hago si la protección aparece incompleta o sin conexión?",
            "Comprueba que este equipo tenga internet y espera unos minutos. Si sigue igual, avisa al administrador de tu red: puede que haya revocado o cambiado el acceso de este equipo."));
        panel.Children.Add(Grupo("Preguntas frecuentes", preguntas));
        return panel;
    }

    private static StackPanel NuevoPanel(string titulo)
    {
        var panel = new StackPanel { Margin = new Thickness(32, 18, 28, 24) };
        var cabecera = new TextBlock
        {
            Text = titulo,
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 14),
        };
        cabecera.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        panel.Children.Add(cabecera);
        return panel;
    }

    private static TextBlock Parrafo(string texto, string brocha, Thickness? margen = null)
    {
        var parrafo = new TextBlock
        {
            Text = texto,
            TextWrapping = TextWrapping.Wrap,
            Margin = margen ?? new Thickness(0, 0, 0, 8),
        };
        parrafo.SetResourceReference(TextBlock.ForegroundProperty, brocha);
        return parrafo;
    }

    private static Border Tarjeta(UIElement contenido, string borde, Thickness relleno)
    {
        var tarjeta = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Padding = relleno,
            Child = contenido,
        };
        tarjeta.SetResourceReference(Border.BackgroundProperty, "Brocha.Panel");
        tarjeta.SetResourceReference(Border.BorderBrushProperty, borde);
        return tarjeta;
    }

    /// <summary>Etiqueta y valor; si es seleccionable, el valor va en una caja de
    /// solo lectura para poder copiarlo.</summary>
    private static StackPanel Dato(string etiqueta, string valor, bool seleccionable = false)
    {
        var cabecera = new TextBlock
        {
            Text = etiqueta,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 10.5,
        };
        cabecera.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
        FrameworkElement contenido;
        // Values that may need copying go in a borderless read-only TextBox, since a TextBlock's
        // text cannot be selected.
        if (seleccionable)
        {
            var caja = new TextBox
            {
                Text = SoloTexto(valor, 300),
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Thickness(0, 2, 0, 12),
            };
            caja.SetResourceReference(Control.ForegroundProperty, "Brocha.Texto.Principal");
            contenido = caja;
        }
        else
        {
            var texto = new TextBlock
            {
                Text = SoloTexto(valor, 300),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 12),
            };
            texto.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
            contenido = texto;
        }
        var dato = new StackPanel();
        dato.Children.Add(cabecera);
        dato.Children.Add(contenido);
        return dato;
    }

    /// <summary>Quita los caracteres de control y recorta con puntos suspensivos.</summary>
    private static string SoloTexto(string? s, int maximo)
    {
        // Null and empty both give an empty string.
        if (string.IsNullOrEmpty(s)) return "";
        var limpio = new StringBuilder();
        foreach (char c in s)
            if (!char.IsControl(c)) limpio.Append(c);
        string texto = limpio.ToString();
        // Longer text is cut to maximo characters including the ellipsis. With maximo 5, "abcdefg"
        // becomes "abcd…".
        return texto.Length <= maximo ? texto : texto.Substring(0, maximo - 1) + "…";
    }

    private static Viewbox Icono(string clave, double tamano, string colorClave)
    {
        // The geometry is looked up in application resources when the icon is built, while the
        // stroke stays a live resource reference.
        var trazo = new System.Windows.Shapes.Path { Data = (Geometry)Application.Current.FindResource(clave) };
        trazo.SetResourceReference(StyleProperty, "Icono");
        trazo.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, colorClave);
        return new Viewbox { Width = tamano, Height = tamano, Child = trazo };
    }

    private static TextBlock Encabezado(string texto)
    {
        var encabezado = new TextBlock
        {
            Text = texto.ToUpperInvariant(),
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 10.5,
        };
        encabezado.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
        return encabezado;
    }

    /// <summary>Columnas de la tabla de cuarentena: archivo, amenaza, gravedad y fecha.</summary>
    private static Grid FilaColumnas()
    {
        var fila = new Grid();
        // File column stretches with a 90 minimum. Threat, severity and date have fixed widths of
        // 120, 92 and 92.
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 90 });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        return fila;
    }

    private static void AñadirColumna(Grid g, int columna, UIElement e)
    {
        // The right margin of 10 replaces any margin the element already had.
        if (e is FrameworkElement elemento) elemento.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(e, columna);
        g.Children.Add(e);
    }

    private static Border Pildora(string? gravedad)
    {
        // Rank 3 or higher is painted as a threat, 2 as a warning, and anything else, unknown
        // severity included, as neutral.
        var (brocha, fondo) = FiltroCuarentena.Rango(gravedad) switch
        {
            >= 3 => ("Brocha.Amenaza", "Color.Pildora.Amenaza"),
            2 => ("Brocha.Advertencia", "Color.Pildora.Advertencia"),
            _ => ("Brocha.Texto.Secundario", "Color.Pildora.Neutro"),
        };
        var punto = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Margin = new Thickness(0, 1, 6, 0) };
        punto.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brocha);
        var texto = new TextBlock
        {
            Text = FiltroCuarentena.NombreGravedad(gravedad),
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
        };
        texto.SetResourceReference(TextBlock.ForegroundProperty, brocha);
        var contenido = new StackPanel { Orientation = Orientation.Horizontal };
        contenido.Children.Add(punto);
        contenido.Children.Add(texto);
        return new Border
        {
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(9, 2, 9, 2),
            Child = contenido,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush((Color)Application.Current.FindResource(fondo)),
        };
    }

    /// <summary>Grupo con título y filas separadas por una línea fina.</summary>
    private static StackPanel Grupo(string etiqueta, params UIElement[] filas)
    {
        var lista = new StackPanel();
        for (int i = 0; i < filas.Length; i++)
        {
            // A thin line goes between rows, so n rows get n − 1 separators and a single row gets
            // none.
            if (i > 0)
            {
                var separador = new Border { Height = 1, Margin = new Thickness(18, 0, 18, 0) };
                separador.SetResourceReference(Border.BackgroundProperty, "Brocha.Borde");
                lista.Children.Add(separador);
            }
            lista.Children.Add(filas[i]);
        }
        var titulo = new TextBlock
        {
            Text = etiqueta.ToUpperInvariant(),
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 10.5,
            Margin = new Thickness(4, 0, 0, 8),
        };
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");
        var marco = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Child = lista,
        };
        marco.SetResourceReference(Border.BackgroundProperty, "Brocha.Panel");
        marco.SetResourceReference(Border.BorderBrushProperty, "Brocha.Borde");
        var grupo = new StackPanel { Margin = new Thickness(0, 0, 0, 22) };
        grupo.Children.Add(titulo);
        grupo.Children.Add(marco);
        return grupo;
    }

    private static Grid FilaConfig(string titulo, string valor, string descripcion)
    {
        var cabecera = new TextBlock { Text = titulo, FontSize = 13.5, FontWeight = FontWeights.SemiBold };
        cabecera.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        var texto = Parrafo(descripcion, "Brocha.Texto.Secundario", new Thickness(0, 2, 0, 0));
        texto.FontSize = 12;
        var textos = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        textos.Children.Add(cabecera);
        textos.Children.Add(texto);
        var valorTexto = new TextBlock
        {
            Text = SoloTexto(valor, 60),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Top,
        };
        valorTexto.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Acento");
        var fila = new Grid { Margin = new Thickness(18, 14, 18, 14) };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(textos, 0);
        Grid.SetColumn(valorTexto, 1);
        fila.Children.Add(textos);
        fila.Children.Add(valorTexto);
        return fila;
    }

    private static StackPanel Pregunta(string pregunta, string respuesta)
    {
        var titulo = new TextBlock
        {
            Text = pregunta,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        var texto = Parrafo(respuesta, "Brocha.Texto.Secundario", new Thickness(0, 4, 0, 0));
        texto.FontSize = 12.5;
        var bloque = new StackPanel { Margin = new Thickness(18, 12, 18, 12) };
        bloque.Children.Add(titulo);
        bloque.Children.Add(texto);
        return bloque;
    }
}
