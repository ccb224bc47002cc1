/*
 * Runs the sign-in dialog, which covers login, account registration with email verification,
 * password recovery, the two-step and emailed-code login challenges, and joining this computer as
 * a workstation through the local agent. All six views share one card: IrA slides from one to
 * another, and the flags _modoSegundoFactor, _modoCodigoCorreo and _modoRecuperacion decide what
 * the shared verification view's Verify and Resend buttons do. Network steps are wrapped in
 * Ocupar(true) before the await and Ocupar(false) after it, so _ocupado blocks navigation, Enter
 * and resend while a request is pending. A successful login stores the tokens, saves or clears the
 * persisted refresh token, and closes with DialogResult true. The join flow instead polls the
 * agent on a timer until a role appears.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using System.Windows.Media.Animation;
using System.Windows.Threading;

using SysaDex.Gui.Auth;

using SysaDex.Gui.Ipc;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui;

/// <summary>
/// Inicio de sesión y registro de SysaDex. La ventana cierra con
/// <c>DialogResult == true</c> al completar el inicio de sesión
/// (<see cref="CompletarInicioDeSesion"/>) o cuando este equipo queda unido como estación.
/// </summary>
public partial class AuthWindow : Window, IDisposable
{
    // Cada cuánto se consulta al agente si este equipo ya fue aprobado.
    private static readonly TimeSpan IntervaloSondeo = TimeSpan.FromSeconds(2);

    // Si la vinculación llega a "Configurada" pero el rol no aparece en este tiempo,
    // deja de esperar y muestra un aviso.
    private static readonly TimeSpan PlazoRol = TimeSpan.FromMinutes(3);

    /// <summary>
    /// True while the verification view is handling the emailed login code. AlVerificar checks it
    /// after the two-step flag and before recovery mode.
    /// </summary>
    private bool _modoCodigoCorreo;
    /// <summary>
    /// UTC instants built from the server's relative seconds in EmpezarCodigoCorreo.
    /// ActualizarRelojCodigo counts down against this and against _reenvioEn.
    /// </summary>
    private DateTime _venceEn;
    private DateTime _reenvioEn;
    /// <summary>
    /// Created on first use in EmpezarCodigoCorreo and reused by later challenges.
    /// </summary>
    private DispatcherTimer? _relojCodigo;
    /// <summary>
    /// Set on the first tick that finds the code expired, so the boxes are cleared and disabled
    /// only once. ComprobarCodigoCorreoAsync refuses to submit while it is true.
    /// </summary>
    private bool _codigoVencido;
    private bool _modoRecuperacion;
    private bool _modoSegundoFactor;
    /// <summary>
    /// In two-step mode, moves input from the six boxes to the free-text VerMfa field, and the code
    /// is sent as a backup code instead of an app code.
    /// </summary>
    private bool _usandoRespaldo;
    /// <summary>
    /// Recovery state kept between verifying the code and setting the new password.
    /// RestablecerAsync receives this email, _codigoRecuperacion and _segundoFactor.
    /// </summary>
    private string _correoRecuperacion = "";
    private string _codigoRecuperacion = "";
    private string _segundoFactor = "";
    /// <summary>
    /// Not cleared by LimpiarRecuperacion, so reopening the forgot-password view prefills the last
    /// email used whenever the login email field is empty.
    /// </summary>
    private string _correoRecuperacionAnterior = "";
    /// <summary>
    /// Running count of failed logins. TextosAcceso updates it from each result code and uses it to
    /// word the failure message.
    /// </summary>
    private int _fallosDeLogin;
    private readonly AgenteIpcClient? _agente;
    /// <summary>
    /// The order is significant: IrA compares positions in this array to decide whether the new
    /// view slides in from the right or from the left.
    /// </summary>
    private readonly FrameworkElement[] _vistas;
    private readonly AuthClient _auth = new(ConfiguracionBackend.ObtenerUrlBase());
    /// <summary>
    /// Set only by Ocupar. While true, navigation handlers, Enter, the backup toggle and the
    /// emailed-code resend do nothing.
    /// </summary>
    private bool _ocupado;
    private DispatcherTimer? _sondeo;
    /// <summary>
    /// Re-entrancy guard for SondearAsync, cleared in its finally block.
    /// </summary>
    private bool _consultando;
    /// <summary>
    /// Set by DetenerUnirse when the window is disposed. Code that resumes after an agent call
    /// checks it before touching any control.
    /// </summary>
    private bool _cerrada;
    /// <summary>
    /// UTC time when the agent first reported the phase "Configurada". Null means polling is still
    /// asking for the join phase; once set, it starts the PlazoRol deadline.
    /// </summary>
    private DateTime? _configuradaDesde;
    /// <summary>
    /// Email of the account just registered. It is used to verify the account, to resend its code,
    /// and to prefill the login field afterwards.
    /// </summary>
    private string _correoPendiente = "";
    private GestorCuadros? _cuadros;

    /// <summary>
    /// <see cref="AgenteIpcClient"/> usado para consultar el estado del agente y
    /// solicitar la unión de este equipo a la red de estaciones. Null deja oculto el
    /// acceso al panel de unión.
    /// </summary>
    public AuthWindow(AgenteIpcClient? agente = null, bool ofrecerUnirse = false, bool yaEsperando = false)
    {
        // Must run first: _vistas, the event hookups and ConfigurarCasillas all reference controls
        // that InitializeComponent creates.
        InitializeComponent();
        EscalaDeTexto.Aplicar(this);
        _agente = agente;
        // Login comes first and new password last, so moving forward through a flow slides the new
        // view in from the right.
        _vistas = new FrameworkElement[] { VistaLogin, VistaRegistro, VistaUnirse, VistaOlvido, VistaVerificar, VistaNuevaClave };

        // The link to the join panel appears only when both an agent client and the offer flag are
        // given. AlIrAUnirse also re-checks that the agent is not null.
        if (agente is not null && ofrecerUnirse)
        {
            LoginPieUnirse.Visibility = Visibility.Visible;
        }

        // Hooks paste, typing and arrow-key handling onto the six code boxes; it expects
        // VerCasillas to hold exactly six TextBox children.
        ConfigurarCasillas();
        InicializarUnirse();

        // El aviso rojo desaparece apenas el campo cambia.
        RegUsuario.TextChanged += (_, _) => RegErrorUsuario.Visibility = Visibility.Collapsed;
        RegCorreo.TextChanged += (_, _) => RegErrorCorreo.Visibility = Visibility.Collapsed;
        // Changing the password puts the hint back on its neutral brush, undoing the red
        // "Brocha.Amenaza" set by a rejected password.
        RegClave.PasswordChanged += (_, _) =>
            RegHintClave.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");


        // Closing disposes the window, which stops join polling and raises _cerrada so pending
        // awaits leave the controls alone.
        Closed += (_, _) => Dispose();
        Loaded += (_, _) =>
        {
            // When a join is already in progress, the window opens straight on the waiting panel
            // without animation. The back link is hidden and polling starts at once.
            if (yaEsperando && agente is not null)
            {
                MostrarSinAnimar(VistaUnirse);
                UnirsePieVolver.Visibility = Visibility.Collapsed;
                IniciarEspera();
                return;
            }
            LoginCorreo.Focus();
        };
    }

    /// <summary>
    /// Releases the auth client and stops join polling. Because it is wired to Closed, it runs when
    /// the window closes.
    /// </summary>
    public void Dispose()
    {
        _auth.Dispose();
        DetenerUnirse();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Filled only by CompletarInicioDeSesion just before the window closes with DialogResult true.
    /// After any other close they stay null and zero.
    /// </summary>
    public string? AccessTokenObtenido { get; private set; }
    public string? RefreshTokenObtenido { get; private set; }
    public long ExpiraEnSegundosObtenido { get; private set; }

    /// <summary>
    /// Indica si la ventana cerró porque este equipo quedó unido a la red de estaciones
    /// de trabajo con el rol de estación.
    /// </summary>
    public bool UnidoComoEstacion { get; private set; }

    // ---- vistas: login ⇄ registro ----------------------------------------

    private void LimpiarRecuperacion()
    {
        // Resets every flow that shares the verification view: it leaves two-step and emailed-code
        // modes and restores the default title, button and password hint. Each flow calls it on
        // entry so flags left over from an earlier flow cannot redirect the Verify button.
        _modoRecuperacion = false;
        SalirDelSegundoFactor();
        SalirDelCodigoCorreo();
        // Chained assignment: all three recovery strings become empty.
        _correoRecuperacion = _codigoRecuperacion = _segundoFactor = "";
        VerTitulo.Text = "Verifica tu correo";
        VerBoton.Content = "Verificar";
        VerPanelMfa.Visibility = Visibility.Collapsed;
        VerMfa.Text = "";
        LimpiarCasillas();
        NueClave.Password = "";
        NueClave2.Password = "";
        NueAviso.Visibility = OlvAviso.Visibility = Visibility.Collapsed;
        NueHint.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
    }

    private void AlIrAOlvido(object sender, RoutedEventArgs e)
    {
        if (_ocupado)
        {
            return;
        }
        LimpiarRecuperacion();
        var correo = LoginCorreo.Text.Trim();
        // Prefers whatever is in the login email. For example, an empty login field after an
        // earlier recovery with some address brings that address back.
        OlvCorreo.Text = correo.Length > 0 ? correo : _correoRecuperacionAnterior;
        IrA(VistaOlvido);
    }

    private async void AlEnviarRecuperacion(object sender, RoutedEventArgs e)
    {
        var correo = OlvCorreo.Text.Trim();
        // A light local check: not empty, at most 254 characters, and containing '@'. For example
        // "ana" is rejected here without contacting the server.
        if (correo.Length == 0 || correo.Length > 254 || !correo.Contains('@'))
        {
            Mostrar(OlvAviso, "Escribe el correo de tu cuenta.");
            return;
        }
        Ocupar(true, OlvBoton, "Enviando…", "Enviar código", OlvAviso, OlvCorreo);
        // The UI is locked only for this request; the Ocupar(false) that follows always runs,
        // whatever the result.
        var res = await _auth.PedirRecuperacionAsync(correo);
        Ocupar(false, OlvBoton, "Enviando…", "Enviar código", OlvAviso, OlvCorreo);
        if (!res.Exito)
        {
            Mostrar(OlvAviso, res.Mensaje ?? "No se pudo pedir el código.");
            return;
        }
        // Reached only when the request succeeded. The message shown next does not say whether the
        // account exists.
        EmpezarRecuperacion(correo);
    }

    /// <summary>
    /// Switches the verification view into recovery mode: title, button and text change, and the
    /// email is saved both for this flow and for prefilling later visits.
    /// </summary>
    private void EmpezarRecuperacion(string correo)
    {
        LimpiarRecuperacion();
        _modoRecuperacion = true;
        _correoRecuperacion = correo;
        _correoRecuperacionAnterior = correo;
        VerTitulo.Text = "Escribe tu código";
        VerBoton.Content = "Continuar";
        VerTexto.Text = $"Si {correo} corresponde a una cuenta, le enviamos un código de 6 dígitos. Vale 15 minutos.";
        VerReenviado.Visibility = Visibility.Collapsed;
        VerAviso.Visibility = Visibility.Collapsed;
        LimpiarCasillas();
        IrA(VistaVerificar);
    }

    /// <summary>
    /// Recovery step one, confirming the emailed code. The server may ask for a second factor
    /// first; in that case the user stays on this view with the extra field shown.
    /// </summary>
    private async Task ComprobarRecuperacionAsync()
    {
        var codigo = Codigo();
        if (codigo.Length != 6)
        {
            Mostrar(VerAviso, "El código tiene 6 dígitos.");
            return;
        }
        var mfa = VerMfa.Text.Trim();
        // The second-factor field is required only after a Requiere2FA answer has made its panel
        // visible.
        if (VerPanelMfa.Visibility == Visibility.Visible && mfa.Length == 0)
        {
            Mostrar(VerAviso, "Escribe también el código de tu app autenticadora (o uno de respaldo).");
            return;
        }
        Ocupar(true, VerBoton, "Comprobando…", "Continuar", VerAviso, VerMfa);
        var res = await _auth.VerificarRecuperacionAsync(_correoRecuperacion, codigo, mfa);
        Ocupar(false, VerBoton, "Comprobando…", "Continuar", VerAviso, VerMfa);
        switch (res.Paso)
        {
            // The accepted code and second factor are kept so AlRestablecer can send them again
            // with the new password.
            case PasoRecuperacion.Listo:
                _codigoRecuperacion = codigo;
                _segundoFactor = mfa;
                NueClave.Password = "";
                NueClave2.Password = "";
                NueAviso.Visibility = Visibility.Collapsed;
                NueHint.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
                IrA(VistaNuevaClave);
                break;
            case PasoRecuperacion.Requiere2FA:
                VerPanelMfa.Visibility = Visibility.Visible;
                Mostrar(VerAviso, "Tu cuenta tiene verificación en dos pasos: escribe el código de tu app autenticadora (o uno de respaldo) y pulsa Continuar.");
                VerMfa.Focus();
                break;
            case PasoRecuperacion.SegundoFactorInvalido:
                Mostrar(VerAviso, "El código de verificación en dos pasos no es válido.");
                VerMfa.Text = "";
                VerMfa.Focus();
                break;
            // An invalid or expired code clears all six boxes and puts focus back on the first
            // one.
            case PasoRecuperacion.CodigoInvalido:
                Mostrar(VerAviso, "El código no es válido o ya venció. Pide uno nuevo con «Reenviar código».");
                LimpiarCasillas();
                Casilla(0).Focus();
                break;
            default:
                Mostrar(VerAviso, res.Mensaje);
                break;
        }
    }

    private async Task ReenviarRecuperacionAsync()
    {
        if (_correoRecuperacion.Length == 0)
        {
            return;
        }
        // The button stays disabled for 60 seconds after each request, whether it succeeded or
        // failed, and only then turns back on.
        VerReenviar.IsEnabled = false;
        var res = await _auth.PedirRecuperacionAsync(_correoRecuperacion);
        if (res.Exito)
        {
            VerReenviado.Text = "Listo. Si ya pasó un minuto desde el último código, te llegará uno nuevo en un momento.";
            VerReenviado.Visibility = Visibility.Visible;
            VerAviso.Visibility = Visibility.Collapsed;
        }
        else
        {
            Mostrar(VerAviso, res.Mensaje ?? "No se pudo pedir un código nuevo.");
        }
        await Task.Delay(TimeSpan.FromSeconds(60));
        VerReenviar.IsEnabled = true;
    }

    /// <summary>
    /// Final recovery step. The new password must not be empty and must match its confirmation; the
    /// server then checks it together with the stored code and second factor.
    /// </summary>
    private async void AlRestablecer(object sender, RoutedEventArgs e)
    {
        var clave = NueClave.Password;
        NueAviso.Visibility = Visibility.Collapsed;
        NueHint.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
        if (clave.Length == 0)
        {
            Mostrar(NueAviso, "Escribe la contraseña nueva.");
            return;
        }
        if (clave != NueClave2.Password)
        {
            Mostrar(NueAviso, "Las contraseñas no coinciden.");
            return;
        }
        Ocupar(true, NueBoton, "Cambiando…", "Cambiar contraseña", NueAviso, NueClave, NueClave2);
        var res = await _auth.RestablecerAsync(_correoRecuperacion, _codigoRecuperacion, clave, _segundoFactor);
        Ocupar(false, NueBoton, "Cambiando…", "Cambiar contraseña", NueAviso, NueClave, NueClave2);
        switch (res.Paso)
        {
            case PasoRecuperacion.Listo:
                // The email is copied before LimpiarRecuperacion empties it, so the login view can
                // be prefilled with it.
                var correo = _correoRecuperacion;
                LimpiarRecuperacion();
                await MostrarExitoYVolverAsync("Contraseña cambiada. Inicia sesión con la nueva.", correo);
                break;
            case PasoRecuperacion.ContrasenaInvalida:
                // A rejected password only turns the hint red; no separate message is shown.
                NueHint.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Amenaza");
                NueClave.Focus();
                break;
            case PasoRecuperacion.ContrasenaReutilizada:
                Mostrar(NueAviso, "No puedes reutilizar ninguna de tus últimas 5 contraseñas.");
                NueClave.Password = "";
                NueClave2.Password = "";
                NueClave.Focus();
                break;
            case PasoRecuperacion.Requiere2FA:
            case PasoRecuperacion.SegundoFactorInvalido:
            // Any code-related answer means the stored code no longer works. Both stored values
            // are cleared, so the user has to restart from the forgot-password view.
            case PasoRecuperacion.CodigoInvalido:
                _codigoRecuperacion = "";
                _segundoFactor = "";
                Mostrar(NueAviso, "El código ya no es válido (vence a los 15 minutos). Vuelve a pedir uno desde «¿Olvidaste tu contraseña?».");
                break;
            default:
                Mostrar(NueAviso, res.Mensaje);
                break;
        }
    }

    /// <summary>
    /// Paso 2 de la verificación en dos pasos: la contraseña fue válida pero el backend
    /// pide el código de la app autenticadora (o uno de respaldo) antes de dar tokens. El
    /// inicio de sesión se repite con el mismo correo y contraseña más ese código.
    /// </summary>
    private void EmpezarSegundoFactor()
    {
        // LimpiarRecuperacion runs first; the SalirDelSegundoFactor it calls does nothing yet
        // because the flags are still false.
        LimpiarRecuperacion();
        _modoSegundoFactor = true;
        _usandoRespaldo = false;
        VerTitulo.Text = "Confirma que eres tú";
        VerBoton.Content = "Verificar";
        VerTexto.Text = "Abre tu app autenticadora e ingresa el código de 6 dígitos.";
        VerPieReenvio.Visibility = Visibility.Collapsed;
        VerPieRespaldo.Visibility = Visibility.Visible;
        VerEnlaceRespaldo.Content = "Usar un código de respaldo";
        VerReenviado.Visibility = Visibility.Collapsed;
        VerAviso.Visibility = Visibility.Collapsed;
        VerCasillas.Visibility = Visibility.Visible;
        VerPanelMfa.Visibility = Visibility.Collapsed;
        VerMfa.Text = "";
        LimpiarCasillas();
        IrA(VistaVerificar);
    }

    /// <summary>
    /// Sale del paso de verificación en dos pasos y deja la vista de verificación como
    /// estaba para el código del correo.
    /// </summary>
    private void SalirDelSegundoFactor()
    {
        // Nothing to undo unless one of the two-step flags is set. This keeps texts from being
        // reset when the view is in another mode.
        if (!_modoSegundoFactor && !_usandoRespaldo)
        {
            return;
        }
        _modoSegundoFactor = false;
        _usandoRespaldo = false;
        VerTitulo.Text = "Verifica tu correo";
        VerPieReenvio.Visibility = Visibility.Visible;
        VerPieRespaldo.Visibility = Visibility.Collapsed;
        VerCasillas.Visibility = Visibility.Visible;
        VerPanelMfa.Visibility = Visibility.Collapsed;
        VerMfa.Text = "";
        VerEtiquetaMfa.Text = "Código de tu app autenticadora (o uno de respaldo)";
        LimpiarCasillas();
    }

    private void AlCambiarRespaldo(object sender, RoutedEventArgs e)
    {
        if (_ocupado)
        {
            return;
        }
        // Switches between the six app-code boxes and the free-text backup field. Whatever was
        // typed in either is cleared on each switch.
        _usandoRespaldo = !_usandoRespaldo;
        VerAviso.Visibility = Visibility.Collapsed;
        LimpiarCasillas();
        VerMfa.Text = "";
        if (_usandoRespaldo)
        {
            VerTexto.Text = "Escribe uno de los códigos de respaldo que guardaste al activar la verificación en dos pasos. Cada uno sirve una sola vez.";
            VerEtiquetaMfa.Text = "Código de respaldo";
            VerCasillas.Visibility = Visibility.Collapsed;
            VerPanelMfa.Visibility = Visibility.Visible;
            VerEnlaceRespaldo.Content = "Usar el código de mi app";
            VerMfa.Focus();
        }
        else
        {
            VerTexto.Text = "Abre tu app autenticadora e ingresa el código de 6 dígitos.";
            VerCasillas.Visibility = Visibility.Visible;
            VerPanelMfa.Visibility = Visibility.Collapsed;
            VerEnlaceRespaldo.Content = "Usar un código de respaldo";
            Casilla(0).Focus();
        }
    }

    private async Task ComprobarSegundoFactorAsync()
    {
        // Backup codes come from VerMfa as typed, without a length rule. App codes come from the
        // boxes and must be exactly six digits.
        var codigo = _usandoRespaldo ? VerMfa.Text.Trim() : Codigo();
        if (!_usandoRespaldo && codigo.Length != 6)
        {
            Mostrar(VerAviso, "El código tiene 6 dígitos.");
            return;
        }
        if (_usandoRespaldo && codigo.Length == 0)
        {
            Mostrar(VerAviso, "Escribe un código de respaldo.");
            return;
        }
        Ocupar(true, VerBoton, "Verificando…", "Verificar", VerAviso, VerMfa);
        // Repeats the login with the email and password still in the login fields. The app code
        // goes in the third argument and a backup code in the fourth; the other one is left empty.
        var res = await _auth.IniciarSesionAsync(
            LoginCorreo.Text.Trim(), LoginClave.Password,
            _usandoRespaldo ? "" : codigo,
            _usandoRespaldo ? codigo : "");
        // On success the window closes, so the busy state is deliberately not released.
        if (res.Exito)
        {
            CompletarInicioDeSesion(res);
            return;
        }
        Ocupar(false, VerBoton, "Verificando…", "Verificar", VerAviso, VerMfa);
        // RequiereCodigoMfa on a failed attempt means the code itself was rejected; any other
        // failure shows the server's message.
        Mostrar(VerAviso, res.RequiereCodigoMfa ? "El código no es válido o ya venció. Inténtalo de nuevo." : (res.Mensaje ?? "No se pudo iniciar sesión."));
        LimpiarCasillas();
        VerMfa.Text = "";
        if (_usandoRespaldo)
        {
            VerMfa.Focus();
        }
        else
        {
            Casilla(0).Focus();
        }
    }

    // ---- unirse como estación ---------------------------------------------

    private void InicializarUnirse()
    {
        // Created here but started only by IniciarEspera, and ticks every IntervaloSondeo (two
        // seconds).
        _sondeo = new DispatcherTimer { Interval = IntervaloSondeo };
        _sondeo.Tick += async (_, _) => await SondearAsync();
    }

    private void DetenerUnirse()
    {
        _cerrada = true;
        _sondeo?.Stop();
    }

    private async void AlUnirse(object sender, RoutedEventArgs e)
    {
        if (_agente is null)
        {
            return;
        }

        // Format check only. The raw text of the field, not the normalized value, is what goes to
        // the agent.
        if (!ValidacionEstacion.TryNormalizarCodigo(UnirseCodigo.Text, out _))
        {
            Mostrar(UnirseAviso, "Escribe el código completo: 4 caracteres, un guion y 8 más (por ejemplo ABCD-EFGH2345).");
            return;
        }

        Ocupar(true, UnirseBoton, "Enviando…", "Unirse", UnirseAviso, UnirseCodigo);
        // The window may close while this call is pending. The _cerrada check below keeps the
        // continuation away from controls that belong to a closed window.
        var res = await _agente.UnirseAsync(UnirseCodigo.Text);
        // Mientras se esperaba la respuesta la ventana pudo cerrarse: entonces no se
        // tocan sus controles.
        if (_cerrada)
        {
            return;
        }
        Ocupar(false, UnirseBoton, "Enviando…", "Unirse", UnirseAviso, UnirseCodigo);

        if (!res.Iniciado)
        {
            // "EN_CURSO" means a join is already running, so the window goes straight to waiting,
            // as on success.
            if (res.Codigo == "EN_CURSO")
            {
                IniciarEspera();
                return;
            }
            Mostrar(UnirseAviso, res.Mensaje);
            UnirseCodigo.Focus();
            return;
        }
        IniciarEspera();
    }

    private void IniciarEspera()
    {
        UnirsePanelCodigo.Visibility = Visibility.Collapsed;
        UnirsePanelEspera.Visibility = Visibility.Visible;
        UnirseTextoEspera.Text = "Esperando que el administrador apruebe este equipo…";
        // Resets the role deadline so polling starts again from the join-phase stage.
        _configuradaDesde = null;
        _sondeo?.Start();
        // Runs the first poll at once instead of waiting a full interval. The discard keeps it
        // fire-and-forget.
        _ = SondearAsync();
    }

    private async Task SondearAsync()
    {
        // Las consultas pueden solaparse con un intento ya en vuelo (p. ej. el tick del
        // intervalo llega mientras el anterior sigue esperando respuesta del agente):
        // en ese caso no se lanza otra.
        if (_consultando || _cerrada || _agente is null)
        {
            return;
        }
        _consultando = true;
        try
        {
            // First stage: until the agent reports "Configurada", each tick asks only for the join
            // phase. Later ticks skip this block and ask only for the state.
            if (_configuradaDesde is null)
            {
                var union = await _agente.ConsultarUnionAsync();
                if (_cerrada)
                {
                    return;
                }
                if (!union.Conectado)
                {
                    UnirseTextoEspera.Text = "Sin contacto con el agente local. Reintentando…";
                    return;
                }
                switch (union.Fase)
                {
                    case "Uniendo":
                        UnirseTextoEspera.Text = "Esperando que el administrador apruebe este equipo…";
                        return;
                    // Records when approval was seen, then breaks out of the switch so the role
                    // check below runs in this same tick.
                    case "Configurada":
                        _configuradaDesde = DateTime.UtcNow;
                        UnirseTextoEspera.Text = "Aprobado. Terminando de configurar este equipo…";
                        break;
                    // Any other phase counts as a failed join: polling stops, the code panel
                    // returns, and the agent client turns the phase and code into a message.
                    default:
                        _sondeo?.Stop();
                        UnirsePanelEspera.Visibility = Visibility.Collapsed;
                        UnirsePanelCodigo.Visibility = Visibility.Visible;
                        Mostrar(UnirseAviso, AgenteIpcClient.MensajeDeUnionFallida(union.Fase, union.Codigo));
                        UnirseCodigo.Focus();
                        return;
                }
            }

            var resultado = await _agente.ConsultarEstadoAsync();
            if (_cerrada)
            {
                return;
            }
            if (resultado.Conectado)
            {
                var estado = resultado.Estado;
                if (estado is not null && estado.Configurado)
                {
                    // Ordinal comparison against "Estacion". A match closes the dialog with
                    // UnidoComoEstacion and DialogResult set.
                    if (string.Equals(estado.Rol, "Estacion", StringComparison.Ordinal))
                    {
                        _sondeo?.Stop();
                        UnidoComoEstacion = true;
                        DialogResult = true;
                        Close();
                        return;
                    }
                    // Any other non-empty role stops polling for good. An empty role keeps polling
                    // until the deadline below.
                    if (estado.Rol.Length > 0)
                    {
                        _sondeo?.Stop();
                        UnirseTextoEspera.Text = "Este equipo quedó vinculado con otro rol. Abre SysaDex de nuevo.";
                        return;
                    }
                }
            }

            // With a two-second interval, the first tick more than three minutes after
            // "Configurada" with still no usable role stops polling and shows the notice.
            if (_configuradaDesde is { } desde && DateTime.UtcNow - desde > PlazoRol)
            {
                _sondeo?.Stop();
                UnirseTextoEspera.Text = "El equipo se unió, pero el servidor todavía no confirmó su rol. Cierra y abre SysaDex de nuevo en unos minutos.";
            }
        }
        finally
        {
            // Runs on every early return too, so the next tick can poll again.
            _consultando = false;
        }
    }

    /// <summary>Cambia de vista con un deslizamiento y el alto del panel adaptándose al contenido.</summary>
    private void IrA(FrameworkElement destino)
    {
        var actual = Actual;
        if (ReferenceEquals(actual, destino))
        {
            return;
        }
        // From VistaLogin (index 0) to VistaVerificar (index 4), dir is 1 and the view enters from
        // 36 px to the right. Going back gives -1 and it enters from the left.
        var dir = Array.IndexOf(_vistas, destino) > Array.IndexOf(_vistas, actual) ? 1 : -1;
        // Read while the old view is still visible, so the height animation starts from the old
        // size.
        var altoAntes = Tarjeta.ActualHeight;

        actual.Visibility = Visibility.Collapsed;
        destino.Visibility = Visibility.Visible;

        // Con "efectos de animación" del sistema desactivado entra sin movimiento.
        if (!SystemParameters.ClientAreaAnimation)
        {
            Foco(destino);
            return;
        }

        // Se mide el alto natural con la vista nueva; al terminar la animación el alto
        // vuelve a quedar libre.
        Tarjeta.BeginAnimation(HeightProperty, null);
        Tarjeta.Height = double.NaN;
        Tarjeta.UpdateLayout();
        var altoDespues = Tarjeta.ActualHeight;

        var ease = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 6 };
        var transform = new TranslateTransform(dir * 36, 0);
        destino.RenderTransform = transform;
        destino.Opacity = 0;
        transform.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(dir * 36, 0, TimeSpan.FromMilliseconds(300)) { EasingFunction = ease });
        var entrada = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220));
        // Removes the animation holding Opacity so later direct assignments take effect, and
        // leaves the view fully opaque.
        entrada.Completed += (_, _) =>
        {
            destino.BeginAnimation(OpacityProperty, null);
            destino.Opacity = 1;
        };
        destino.BeginAnimation(OpacityProperty, entrada);

        // The height is animated only when it changes by more than one pixel. On completion the
        // fixed height is released so the card can size to its content again.
        if (Math.Abs(altoAntes - altoDespues) > 1)
        {
            var alto = new DoubleAnimation(altoAntes, altoDespues, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = ease,
            };
            alto.Completed += (_, _) =>
            {
                Tarjeta.BeginAnimation(HeightProperty, null);
                Tarjeta.Height = double.NaN;
            };
            Tarjeta.BeginAnimation(HeightProperty, alto);
        }

        Foco(destino);
    }

    /// <summary>
    /// Assumes exactly one view is visible; IrA and MostrarSinAnimar both keep it that way.
    /// </summary>
    private FrameworkElement Actual => _vistas.First(v => v.Visibility == Visibility.Visible);

    /// <summary>
    /// Shows only the target view and collapses all the others at once, with no slide, fade or
    /// height change.
    /// </summary>
    private void MostrarSinAnimar(FrameworkElement destino)
    {
        foreach (var vista in _vistas)
        {
            vista.Visibility = ReferenceEquals(vista, destino) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Queued at Input priority, below layout, so focus is set after the newly visible view has
    /// been laid out.
    /// </summary>
    private void Foco(FrameworkElement vista) => Dispatcher.BeginInvoke(() =>
    {
        if (ReferenceEquals(vista, VistaLogin))
        {
            (LoginCorreo.Text.Length == 0 ? (Control)LoginCorreo : LoginClave).Focus();
        }
        else if (ReferenceEquals(vista, VistaRegistro))
        {
            RegUsuario.Focus();
        }
        else if (ReferenceEquals(vista, VistaUnirse))
        {
            // The waiting panel has nothing to type into, so focus stays where it is.
            if (UnirsePanelCodigo.Visibility == Visibility.Visible)
            {
                UnirseCodigo.Focus();
            }
        }
        else if (ReferenceEquals(vista, VistaVerificar))
        {
            Casilla(0).Focus();
        }
        else if (ReferenceEquals(vista, VistaOlvido))
        {
            OlvCorreo.Focus();
        }
        else if (ReferenceEquals(vista, VistaNuevaClave))
        {
            NueClave.Focus();
        }
    }, DispatcherPriority.Input);

    private void AlIrALogin(object sender, RoutedEventArgs e)
    {
        if (!_ocupado)
        {
            LimpiarRecuperacion();
            IrA(VistaLogin);
        }
    }

    private void AlIrARegistro(object sender, RoutedEventArgs e)
    {
        if (!_ocupado)
        {
            IrA(VistaRegistro);
        }
    }

    private void AlIrAUnirse(object sender, RoutedEventArgs e)
    {
        if (!_ocupado && _agente is not null)
        {
            IrA(VistaUnirse);
        }
    }

    /// <summary>
    /// La marca y el mensaje de bienvenida se ocultan cuando la ventana es estrecha:
    /// sin ellos el panel de entrada queda en el centro y la ventana no sobra.
    /// </summary>
    private void AlCambiarTamano(object sender, SizeChangedEventArgs e)
    {
        // The cutoff is 900 px of width. At 850, for example, the brand column shrinks to zero
        // width and the side margins drop from 24 to 16.
        var ancho = ActualWidth >= 900;
        PanelMarca.Visibility = ancho ? Visibility.Visible : Visibility.Collapsed;
        ColumnaMarca.Width = ancho ? new GridLength(1.05, GridUnitType.Star) : new GridLength(0);
        Grid.SetColumn(Tarjeta, 1);
        Tarjeta.Margin = ancho ? new Thickness(24, 48, 24, 48) : new Thickness(16, 48, 16, 48);
    }

    /// <summary>Enter envía la vista que está visible: no hay que recorrer los campos con clic.</summary>
    private void AlPulsarTecla(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _ocupado)
        {
            return;
        }
        // Con un botón enfocado, Enter lo pulsa el propio botón.
        if (Keyboard.FocusedElement is Button)
        {
            return;
        }

        var actual = Actual;
        // Enter submits whichever view is visible. On the join view it does so only while the code
        // panel, not the waiting panel, is shown.
        if (ReferenceEquals(actual, VistaLogin)) AlIngresar(this, e);
        else if (ReferenceEquals(actual, VistaRegistro)) AlCrearCuenta(this, e);
        else if (ReferenceEquals(actual, VistaVerificar)) AlVerificar(this, e);
        else if (ReferenceEquals(actual, VistaOlvido)) AlEnviarRecuperacion(this, e);
        else if (ReferenceEquals(actual, VistaNuevaClave)) AlRestablecer(this, e);
        else if (ReferenceEquals(actual, VistaUnirse) && UnirsePanelCodigo.Visibility == Visibility.Visible) AlUnirse(this, e);
        // Enter is marked handled even when no branch matched.
        e.Handled = true;
    }

    // ---- registro ---------------------------------------------------------

    /// <summary>
    /// Algo que el operador escribió después corrige el error: el aviso rojo tiene que
    /// desaparecer con ese cambio, no quedarse con el texto viejo.
    /// </summary>
    private void LimpiarErroresRegistro()
    {
        RegErrorUsuario.Visibility = RegErrorCorreo.Visibility = RegAviso.Visibility = Visibility.Collapsed;
        RegHintClave.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
    }

    /// <summary>
    /// Los errores de usuario y de correo se enseñan al lado de su casilla; el resto
    /// queda en el aviso general de debajo de los términos.
    /// </summary>
    private void MostrarErrorRegistro(string codigo, string mensaje)
    {
        // Errors with unknown codes go to the general notice. A rejected password only turns its
        // hint red and moves focus to the password field.
        switch (codigo)
        {
            case "USERNAME_INVALIDO":
                Mostrar(RegErrorUsuario, mensaje);
                RegUsuario.Focus();
                break;
            case "EMAIL_INVALIDO":
                Mostrar(RegErrorCorreo, mensaje);
                RegCorreo.Focus();
                break;
            case "PASSWORD_INVALIDA":
                RegHintClave.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Amenaza");
                RegClave.Focus();
                break;
            default:
                Mostrar(RegAviso, mensaje);
                break;
        }
    }

    /// <summary>
    /// Sets the text and makes the notice visible.
    /// </summary>
    private static void Mostrar(TextBlock aviso, string mensaje)
    {
        aviso.Text = mensaje;
        aviso.Visibility = Visibility.Visible;
    }

    // ---- entrar y registrarse ----------------------------------------------

    private async void AlIngresar(object sender, RoutedEventArgs e)
    {
        var correo = LoginCorreo.Text.Trim();
        var clave = LoginClave.Password;
        if (correo.Length == 0 || clave.Length == 0)
        {
            Mostrar(LoginAviso, "Escribe tu correo y tu contraseña.");
            return;
        }
        Ocupar(true, LoginBoton, "Conectando…", "Ingresar", LoginAviso, LoginCorreo, LoginClave, LoginRecordar);
        var res = await _auth.IniciarSesionAsync(correo, clave);
        // The counter is updated from the result code before success is checked, so TextosAcceso
        // decides how each outcome affects it.
        _fallosDeLogin = TextosAcceso.FallosTrasIntento(_fallosDeLogin, res.Codigo);
        if (res.Exito)
        {
            CompletarInicioDeSesion(res);
            return;
        }
        Ocupar(false, LoginBoton, "Conectando…", "Ingresar", LoginAviso, LoginCorreo, LoginClave, LoginRecordar);
        // An emailed-code challenge is checked before the two-step challenge, so it wins if a
        // result carries both.
        if (res.CodigoCorreo is { } pedido)
        {
            EmpezarCodigoCorreo(pedido, esReenvio: false);
            return;
        }
        if (res.RequiereCodigoMfa)
        {
            EmpezarSegundoFactor();
            return;
        }
        Mostrar(LoginAviso, TextosAcceso.MensajeDeLoginFallido(res.Mensaje, res.Codigo, _fallosDeLogin));
    }

    /// <summary>
    /// Stores the tokens for the caller and then closes. This is the only place the window closes
    /// after a successful login.
    /// </summary>
    private void CompletarInicioDeSesion(ResultadoLogin resultado)
    {
        AccessTokenObtenido = resultado.AccessToken;
        RefreshTokenObtenido = resultado.RefreshToken;
        ExpiraEnSegundosObtenido = resultado.ExpiraEnSegundos;
        // The refresh token is persisted only when "remember me" is ticked and the server returned
        // one. Otherwise any saved session is deleted.
        if (LoginRecordar.IsChecked == true && !string.IsNullOrEmpty(resultado.RefreshToken))
        {
            SesionPersistida.Guardar(resultado.RefreshToken!);
        }
        else
        {
            SesionPersistida.Borrar();
        }
        DialogResult = true;
        Close();
    }

    internal void AlIrARegistroParaPruebas() => MostrarSinAnimar(VistaRegistro);

    /// <summary>
    /// Created on first use and shared by later legal-text dialogs.
    /// </summary>
    internal GestorCuadros Cuadros => _cuadros ??=
        new GestorCuadros(this, CapaCuadro, VeloCuadro, DesplazableCuadro, ContenidoCuadro);

    private void AlVerTerminos(object sender, RoutedEventArgs e) => VerTextoLegal("terminos");

    private void AlVerPrivacidad(object sender, RoutedEventArgs e) => VerTextoLegal("privacidad");

    /// <summary>
    /// Shows a legal document in the overlay; its close callback closes that same overlay.
    /// </summary>
    private void VerTextoLegal(string recurso)
    {
        Cuadros.Mostrar(PanelLegal.Documento(recurso,
            () => { Cuadros.Cerrar(); }));
    }

    private async void AlCrearCuenta(object sender, RoutedEventArgs e)
    {
        var usuario = RegUsuario.Text.Trim();
        var correo = RegCorreo.Text.Trim();
        var clave = RegClave.Password;
        // Clears earlier field errors and leaves the two-step and emailed-code modes, so those
        // modes cannot take over the Verify button on the next view.
        LimpiarErroresRegistro();
        SalirDelSegundoFactor();
        SalirDelCodigoCorreo();
        if (usuario.Length == 0 || correo.Length == 0 || clave.Length == 0)
        {
            Mostrar(RegAviso, "Completa usuario, correo y contraseña.");
            return;
        }
        if (clave != RegClave2.Password)
        {
            Mostrar(RegAviso, "Las contraseñas no coinciden.");
            return;
        }
        if (RegAceptaTerminos.IsChecked != true)
        {
            Mostrar(RegAviso, "Para continuar debes aceptar los Términos de Servicio.");
            return;
        }
        if (RegAceptaPrivacidad.IsChecked != true)
        {
            Mostrar(RegAviso, "Para continuar debes autorizar el tratamiento de tus datos según la Política de Privacidad.");
            return;
        }
        Ocupar(true, RegBoton, "Creando cuenta…", "Crear cuenta", RegAviso, RegUsuario, RegCorreo, RegClave, RegClave2, RegAceptaTerminos, RegAceptaPrivacidad);
        // Both consents are sent as true; the checkbox checks above guarantee the user ticked
        // them.
        var res = await _auth.RegistrarAsync(usuario, correo, clave, true, true);
        Ocupar(false, RegBoton, "Creando cuenta…", "Crear cuenta", RegAviso, RegUsuario, RegCorreo, RegClave, RegClave2, RegAceptaTerminos, RegAceptaPrivacidad);
        if (!res.Exito)
        {
            MostrarErrorRegistro(res.Codigo, res.Mensaje ?? "No se pudo completar el registro.");
            return;
        }
        // The passwords are cleared once registration succeeds, and the email is kept for
        // verifying and resending the code.
        _correoPendiente = correo;
        RegClave.Password = "";
        RegClave2.Password = "";
        VerTexto.Text = $"Enviamos un código de 6 dígitos a {correo}.";
        VerReenviado.Visibility = Visibility.Collapsed;
        VerAviso.Visibility = Visibility.Collapsed;
        LimpiarCasillas();
        IrA(VistaVerificar);
    }

    // ---- verificación ------------------------------------------------------

    private TextBox Casilla(int i) => (TextBox)VerCasillas.Children[i];

    /// <summary>
    /// Joins the text of the six boxes. The result has length 6 only when every box holds one
    /// digit.
    /// </summary>
    private string Codigo() => string.Concat(VerCasillas.Children.Cast<TextBox>().Select(c => c.Text));

    private void LimpiarCasillas()
    {
        foreach (var c in VerCasillas.Children)
        {
            ((TextBox)c).Text = "";
        }
    }

    private void ConfigurarCasillas()
    {
        for (var i = 0; i < 6; i++)
        {
            // Each handler captures its own copy of the loop index for moving between neighbouring
            // boxes.
            var indice = i;
            var casilla = Casilla(i);

            // Pegar el código completo lo reparte entre las seis.
            DataObject.AddPastingHandler(casilla, (_, e) =>
            {
                if (e.DataObject.GetData(DataFormats.UnicodeText) is string texto)
                {
                    Repartir(texto);
                }
                // Every paste is cancelled, so nothing is pasted into the box directly. The digits
                // in the clipboard text are spread over the boxes from the first one instead.
                e.CancelCommand();
            });

            casilla.PreviewTextInput += (_, e) =>
            {
                // All typed text is handled here: non-digits are dropped, and each digit is
                // written starting at this box, moving focus on.
                e.Handled = true;
                var digitos = new string(e.Text.Where(char.IsAsciiDigit).ToArray());
                if (digitos.Length > 0)
                {
                    Repartir(digitos, indice);
                }
            };

            casilla.PreviewKeyDown += (_, e) =>
            {
                // Backspace in an empty box clears the previous box and moves focus back to it.
                if (e.Key == Key.Back && casilla.Text.Length == 0 && indice > 0)
                {
                    Casilla(indice - 1).Text = "";
                    Casilla(indice - 1).Focus();
                    e.Handled = true;
                }
                else if (e.Key == Key.Left && indice > 0)
                {
                    Casilla(indice - 1).Focus();
                    e.Handled = true;
                }
                else if (e.Key == Key.Right && indice < 5)
                {
                    Casilla(indice + 1).Focus();
                    e.Handled = true;
                }
                else if (e.Key == Key.Space)
                {
                    // Space is swallowed so it never reaches a box.
                    e.Handled = true;
                }
            };

            // Selecting on focus makes the next digit typed replace the current one.
            casilla.GotKeyboardFocus += (_, _) => casilla.SelectAll();
        }
    }

    /// <summary>
    /// Writes one digit per box starting at desde and drops digits beyond the sixth box. Pasting
    /// "12 34-56" fills all six and focuses the last; "123" from box 4 writes 1 and 2 and drops the
    /// 3; "12" from box 0 focuses box 2.
    /// </summary>
    private void Repartir(string texto, int desde = 0)
    {
        var i = desde;
        foreach (var c in texto.Where(char.IsAsciiDigit))
        {
            if (i > 5)
            {
                break;
            }
            Casilla(i++).Text = c.ToString();
        }
        if (i <= 5)
        {
            Casilla(i).Focus();
        }
        else
        {
            Casilla(5).Focus();
        }
    }

    private async void AlVerificar(object sender, RoutedEventArgs e)
    {
        // The mode flags are tried in this order. If none is set, the code verifies the email of a
        // newly registered account.
        if (_modoSegundoFactor)
        {
            await ComprobarSegundoFactorAsync();
            return;
        }
        if (_modoCodigoCorreo)
        {
            await ComprobarCodigoCorreoAsync();
            return;
        }
        if (_modoRecuperacion)
        {
            await ComprobarRecuperacionAsync();
            return;
        }
        var codigo = Codigo();
        if (codigo.Length != 6)
        {
            Mostrar(VerAviso, "El código tiene 6 dígitos.");
            return;
        }
        Ocupar(true, VerBoton, "Verificando…", "Verificar", VerAviso);
        // Confirms the newly registered address with the email saved at registration.
        var res = await _auth.VerificarCorreoAsync(_correoPendiente, codigo);
        Ocupar(false, VerBoton, "Verificando…", "Verificar", VerAviso);
        if (!res.Exito)
        {
            Mostrar(VerAviso, res.Mensaje ?? "El código no es válido o ha expirado.");
            LimpiarCasillas();
            Casilla(0).Focus();
            return;
        }
        // No arguments: the default success text is shown and the login field is prefilled with
        // _correoPendiente.
        await MostrarExitoYVolverAsync();
    }

    /// <summary>
    /// Paso «Confirma que eres tú» del código por correo: el backend aceptó la contraseña
    /// pero pide el código que acaba de enviar al correo. Se comprueba repitiendo el
    /// inicio de sesión con el correo y la contraseña ya escritos más ese código.
    /// </summary>
    private void EmpezarCodigoCorreo(CodigoDeCorreo pedido, bool esReenvio)
    {
        // Starts the emailed-code mode: the boxes are enabled, the backup link is hidden, and the
        // resend notice appears only when this call follows a resend.
        LimpiarRecuperacion();
        _modoCodigoCorreo = true;
        _codigoVencido = false;
        VerTitulo.Text = "Confirma que eres tú";
        VerBoton.Content = "Verificar";
        VerTexto.Text = $"Enviamos un código de 6 dígitos a {pedido.Correo}.";
        VerPieRespaldo.Visibility = Visibility.Collapsed;
        VerPieReenvio.Visibility = Visibility.Visible;
        VerCasillas.IsEnabled = true;
        VerCasillas.Visibility = Visibility.Visible;
        VerPanelMfa.Visibility = Visibility.Collapsed;
        VerAviso.Visibility = Visibility.Collapsed;
        VerReenviado.Text = "Te enviamos un código nuevo. El anterior ya no sirve.";
        VerReenviado.Visibility = esReenvio ? Visibility.Visible : Visibility.Collapsed;
        VerTiempo.Visibility = Visibility.Visible;
        var ahora = DateTime.UtcNow;
        // The server gives relative seconds, which are turned into UTC instants. For example, 600
        // and 60 give ten minutes to expiry and one minute until resend.
        _venceEn = ahora.AddSeconds(pedido.VenceEnSegundos);
        _reenvioEn = ahora.AddSeconds(pedido.ReenvioEnSegundos);
        LimpiarCasillas();
        // El reloj se crea al primer uso y se detiene al cerrar la ventana.
        if (_relojCodigo is null)
        {
            _relojCodigo = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _relojCodigo.Tick += (_, _) => ActualizarRelojCodigo();
            // Registered only once because the timer is created only once, so the closing handler
            // is never duplicated.
            Closed += (_, _) => _relojCodigo?.Stop();
        }
        _relojCodigo.Start();
        ActualizarRelojCodigo();
        // After a resend the view is already showing, so the slide is skipped.
        if (!ReferenceEquals(Actual, VistaVerificar))
        {
            IrA(VistaVerificar);
        }
        Casilla(0).Focus();
    }

    /// <summary>
    /// Sale del paso del código por correo: detiene el reloj y deja la vista de
    /// verificación como estaba.
    /// </summary>
    private void SalirDelCodigoCorreo()
    {
        if (!_modoCodigoCorreo)
        {
            return;
        }
        _modoCodigoCorreo = false;
        _relojCodigo?.Stop();
        VerTiempo.Visibility = Visibility.Collapsed;
        VerCasillas.IsEnabled = true;
        VerReenviar.IsEnabled = true;
        VerReenviar.Content = "Reenviar código";
        VerReenviado.Visibility = Visibility.Collapsed;
        LimpiarCasillas();
    }

    /// <summary>
    /// Truncates to whole seconds: 125 becomes "2:05" and 59 becomes "0:59".
    /// </summary>
    private static string MinutosSegundos(double segundos) =>
        $"{(int)segundos / 60}:{(int)segundos % 60:00}";

    private void ActualizarRelojCodigo()
    {
        var ahora = DateTime.UtcNow;
        // Rounding up means 0.4 s left still shows "0:01", and the code only counts as expired
        // once the remaining time is zero or less.
        var quedaVencer = Math.Max(0, Math.Ceiling((_venceEn - ahora).TotalSeconds));
        var quedaReenvio = Math.Max(0, Math.Ceiling((_reenvioEn - ahora).TotalSeconds));
        if (quedaVencer > 0)
        {
            VerTiempo.Text = $"El código vence en {MinutosSegundos(quedaVencer)}";
        }
        else
        {
            VerTiempo.Text = "El código venció. Pide uno nuevo.";
            if (!_codigoVencido)
            {
                _codigoVencido = true;
                LimpiarCasillas();
                VerCasillas.IsEnabled = false;
            }
        }
        // While a request is in flight the resend button is left alone, so the countdown cannot
        // re-enable it in the middle of that request.
        if (!_ocupado)
        {
            VerReenviar.IsEnabled = quedaReenvio <= 0;
            VerReenviar.Content = quedaReenvio > 0
                ? $"Reenviar código ({MinutosSegundos(quedaReenvio)})"
                : "Reenviar código";
        }
    }

    private async Task ComprobarCodigoCorreoAsync()
    {
        var codigo = Codigo();
        // Expiry is checked before the length, so a full but expired code still gets the "expired"
        // message.
        if (_codigoVencido)
        {
            Mostrar(VerAviso, "El código venció. Pide uno nuevo.");
            return;
        }
        if (codigo.Length != 6)
        {
            Mostrar(VerAviso, "El código tiene 6 dígitos.");
            return;
        }
        Ocupar(true, VerBoton, "Verificando…", "Verificar", VerAviso);
        // The emailed code goes as the fifth argument; both second-factor arguments stay empty.
        var res = await _auth.IniciarSesionAsync(LoginCorreo.Text.Trim(), LoginClave.Password, "", "", codigo);
        if (res.Exito)
        {
            CompletarInicioDeSesion(res);
            return;
        }
        Ocupar(false, VerBoton, "Verificando…", "Verificar", VerAviso);
        Mostrar(VerAviso, res.Mensaje ?? "No se pudo iniciar sesión.");
        VerReenviado.Visibility = Visibility.Collapsed;
        LimpiarCasillas();
        Casilla(0).Focus();
    }

    private async Task ReenviarCodigoCorreoAsync()
    {
        // Ignored while the countdown keeps the button disabled or another request is busy.
        if (!VerReenviar.IsEnabled || _ocupado)
        {
            return;
        }
        VerReenviar.IsEnabled = false;
        // Repetir el login sin código de correo es lo que el backend entiende como
        // «reenviar».
        var res = await _auth.IniciarSesionAsync(LoginCorreo.Text.Trim(), LoginClave.Password);
        if (res.Exito)
        {
            CompletarInicioDeSesion(res);
            return;
        }
        // A new challenge restarts the countdown from the new server values and shows the "new
        // code sent" notice.
        if (res.CodigoCorreo is { } pedido)
        {
            EmpezarCodigoCorreo(pedido, esReenvio: true);
            return;
        }
        Mostrar(VerAviso, res.Mensaje ?? "No se pudo pedir un código nuevo.");
        // After a failure, the countdown rule is applied again to decide whether the resend button
        // is enabled.
        ActualizarRelojCodigo();
    }

    private async void AlReenviar(object sender, RoutedEventArgs e)
    {
        // Resend follows the same mode order as Verify; with neither mode set it resends the
        // registration code.
        if (_modoCodigoCorreo)
        {
            await ReenviarCodigoCorreoAsync();
            return;
        }
        if (_modoRecuperacion)
        {
            await ReenviarRecuperacionAsync();
            return;
        }
        if (_correoPendiente.Length == 0)
        {
            return;
        }
        VerReenviar.IsEnabled = false;
        var res = await _auth.ReenviarCodigoAsync(_correoPendiente);
        if (res.Exito)
        {
            VerReenviado.Text = "Listo. Si el último código ya caducó, te llegará uno nuevo en un momento.";
            VerReenviado.Visibility = Visibility.Visible;
            VerAviso.Visibility = Visibility.Collapsed;
        }
        else
        {
            Mostrar(VerAviso, res.Mensaje ?? "No se pudo pedir un código nuevo.");
        }
        // El botón vuelve a quedar libre al cabo de 30 segundos.
        await Task.Delay(TimeSpan.FromSeconds(30));
        VerReenviar.IsEnabled = true;
    }

    private async Task MostrarExitoYVolverAsync(string? texto = null, string? correo = null)
    {
        ExitoTexto.Text = texto ?? "Cuenta verificada. Ya puedes iniciar sesión.";
        Exito.IsHitTestVisible = true;
        // The success overlay fades in and captures clicks while the view behind it changes.
        Exito.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        await Task.Delay(TimeSpan.FromMilliseconds(1400));
        // Prefills the login email with the given address, or with the registered one when none is
        // given, and empties the password.
        LoginCorreo.Text = correo ?? _correoPendiente;
        LoginClave.Password = "";
        LoginAviso.Visibility = Visibility.Collapsed;
        // Switching without animation is hidden under the overlay. The height is then released so
        // the card fits the login view.
        MostrarSinAnimar(VistaLogin);
        Tarjeta.BeginAnimation(HeightProperty, null);
        Tarjeta.Height = double.NaN;
        Exito.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(260)));
        // Clicks pass through again at once, even though the fade-out is still running.
        Exito.IsHitTestVisible = false;
        LoginClave.Focus();
    }


    // ---- estado de los botones --------------------------------------------

    private void Ocupar(bool ocupado, Button boton, string textoOcupado, string textoNormal, TextBlock aviso, params Control[] campos)
    {
        // One shared flag for the whole window, so only one request at a time blocks navigation,
        // Enter and the resend paths.
        _ocupado = ocupado;
        boton.IsEnabled = !ocupado;
        boton.Content = ocupado ? textoOcupado : textoNormal;
        foreach (var campo in campos)
        {
            campo.IsEnabled = !ocupado;
        }
        // The old notice is hidden only when a request starts. On release it is left as is, so the
        // caller can show the new result.
        if (ocupado)
        {
            aviso.Visibility = Visibility.Collapsed;
        }
    }
}
