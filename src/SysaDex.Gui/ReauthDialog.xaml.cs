using System.Windows;
using System.Windows.Controls;
using SysaDex.Gui.Api;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui;

/// <summary>
/// Diálogo de reautenticación reusable para acciones sensibles (cambiar o llevar
/// al equipo la clave, desactivar o borrar la cuenta, cambiar el correo, gestionar
/// la app autenticadora). Maneja el flujo de 2 pasos:
///
/// 1. Pide el código de la app autenticadora (si tiene) o un código por correo.
/// 2. Si el código fue del autenticador, ofrece el segundo paso: código por correo
///    (cuenta con segundo factor real). Si fue código por correo o la cuenta no
///    tiene TOTP, se termina en ese código.
///
/// Al terminar devuelve <see cref="DialogResult"/> = true y
/// <see cref="ReauthTokenObtenido"/> con el token. El llamador después hace la
/// acción protegida con la cabecera estándar (ServicioSysaDex.CabeceraReauth).
/// </summary>
public partial class ReauthDialog : Window
{
    private readonly ReauthClient _reauth;
    private readonly string _accion;
    /// <summary>
    /// Set only after the server accepts the authenticator code and asks for the email code. It is
    /// then resent with that code.
    /// </summary>
    private string? _totpYaAceptado;   // si el TOTP ya se usó en el paso 1 y ahora sigue el correo
    public string? ReauthTokenObtenido { get; private set; }

    /// <summary>
    /// Error until the first step resolves. The Confirm button stays disabled until then.
    /// </summary>
    private SiguientePasoReauth _paso = SiguientePasoReauth.Error;

    public ReauthDialog(ReauthClient reauth, string accion, string mensajeAccion)
    {
        _reauth = reauth;
        _accion = accion;
        InitializeComponent();
        AuroraDeFondo.PonerDetras(Tarjeta, 0.6);

        CapaSobreVentana.Preparar(this, Tarjeta, Close);

        TextoInstruccion.Text = mensajeAccion;
        BotonConfirmar.IsEnabled = false;

        // The first step runs once the window has loaded, so its controls exist when the result is
        // shown.
        Loaded += async (_, _) => await PrepararPrimerPasoAsync();
    }

    private void AlHacerClicCancelar(object sender, RoutedEventArgs e)
    {
        // Modal: DialogResult = false lo cierre; fuera de modal Close() directo
        // (cancelar es una acción benigna, no merece barrera extra).
        if (System.Windows.Interop.ComponentDispatcher.IsThreadModal)
            DialogResult = false;
        else
            Close();
    }

    private void MostrarCampo()
    {
        CampoCodigo.Visibility = Visibility.Visible;
        BotonConfirmar.IsEnabled = true;
        // Focus is deferred to Input priority so it runs after the field has become visible.
        Dispatcher.BeginInvoke(() => CampoCodigo.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    private async Task PrepararPrimerPasoAsync()
    {
        var primerPaso = await _reauth.PreguntarPrimerPasoAsync(_accion);
        _paso = primerPaso.Paso;

        switch (_paso)
        {
            case SiguientePasoReauth.PedirTotp:
                // Cuenta con segundo factor real: el código de la app autenticadora
                // es la prueba más fuerte, y en ese mismo paso puede ofrecer el
                // código por correo como verificación adicional.
                TextoInstruccion.Text = "Ingresa el código de tu app autenticadora.";
                MostrarCampo();
                break;

            case SiguientePasoReauth.PedirCodigoCorreo:
                // Cuenta sin TOTP: la única prueba disponible es el código por correo.
                var envio = await _reauth.PedirCodigoPorCorreoAsync(_accion);
                // When sending fails, the field stays hidden and Confirm stays disabled, so the
                // dialog can only be cancelled.
                if (!envio.Enviado)
                {
                    MostrarError(envio.Motivo ?? "No se pudo enviar el código.");
                    return;
                }
                TextoInstruccion.Text = "Te enviamos un código a tu correo. Ingrésalo aquí.";
                MostrarCampo();
                break;

            default:
                // Cuenta recién hecha que aún no cambia su contraseña, o error.
                MostrarError(primerPaso.Mensaje ?? "No se pudo iniciar la verificación.");
                break;
        }
    }

    private async void AlHacerClicConfirmar(object sender, RoutedEventArgs e)
    {
        var codigo = CampoCodigo.Text.Trim();
        if (codigo.Length == 0) { MostrarError("Escribe el código."); return; }

        // Prevents a second submission while the request is pending. Every failing path below
        // enables it again.
        BotonConfirmar.IsEnabled = false;

        string totp, correo;
        if (_paso == SiguientePasoReauth.PedirTotp)
        {
            totp = codigo;
            correo = "";
        }
        else // PedirCodigoCorreo
        {
            // En el segundo paso de la racha TOTP, si el primer paso no falló nos
            // quedamos con el TOTP ya usado; si era directamente código por correo
            // solo se envía ése.
            totp = _totpYaAceptado ?? "";       // cadena vacía si no hubo TOTP en este flujo
            correo = _paso == SiguientePasoReauth.PedirCodigoCorreo ? codigo : "";
        }

        var verificacion = await _reauth.ConfirmarAsync(_accion, totp, correo);

        // NingunoExitoso is the only result that yields a token. Setting DialogResult here
        // requires that the dialog was opened with ShowDialog.
        if (verificacion.Paso == SiguientePasoReauth.NingunoExitoso)
        {
            ReauthTokenObtenido = verificacion.ReauthToken;
            DialogResult = true;
            Close();
            return;
        }

        // Caso: "el TOTP fue aceptado, ahora correo".
        if (_paso == SiguientePasoReauth.PedirTotp && verificacion.Paso == SiguientePasoReauth.PedirCodigoCorreo)
        {
            // Stored before the email is requested, so a retry after a failed send still has the
            // accepted code.
            _totpYaAceptado = codigo;

            // Automáticamente mandamos el código por correo: el usuario ya estará
            // en la app buscándolo; no tiene que hacer otro clic.
            var envio = await _reauth.PedirCodigoPorCorreoAsync(_accion);
            // When the send fails, _paso stays PedirTotp, so the next Confirm submits the field as
            // an authenticator code again.
            if (!envio.Enviado)
            {
                MostrarError(envio.Motivo ?? "No se pudo enviar el código.");
                BotonConfirmar.IsEnabled = true;
                return;
            }

            // Transición: el campo se reutiliza para el código del correo.
            _paso = SiguientePasoReauth.PedirCodigoCorreo;
            CampoCodigo.Text = "";
            TextoError.Visibility = Visibility.Collapsed;
            TextoInstruccion.Text = "Código de tu app aceptado. Ahora ingresa el código que te enviamos a tu correo.";
            BotonConfirmar.IsEnabled = true;
            return;
        }

        // On any other result the step is unchanged, so the user retries the same code type.
        MostrarError(verificacion.Mensaje ?? "No se pudo verificar tu identidad.");
        BotonConfirmar.IsEnabled = true;
    }

    private void MostrarError(string mensaje)
    {
        TextoError.Text = mensaje;
        TextoError.Visibility = Visibility.Visible;
    }
}
