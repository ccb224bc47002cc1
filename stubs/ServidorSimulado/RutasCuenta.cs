// Stand-in del backend de SysaDex (no es el servidor real): acceso, perfil, 2FA, términos y reautenticación.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SysaDex.Simulado;

public sealed partial class ServidorSimulado
{
    /// <summary>La versión vigente de los Términos y la Privacidad.</summary>
    private const string VersionTerminos = "2026-11-12";

    private static readonly TimeSpan VidaAccess = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan VidaRefresh = TimeSpan.FromDays(30);
    private static readonly TimeSpan EsperaReenvio = TimeSpan.FromSeconds(60);

    private static readonly HashSet<string> AccionesReauth = new(StringComparer.Ordinal)
    {
        "eliminar_cuarentena", "restaurar_cuarentena", "restaurar_cuarentena_lote", "eliminar_cuarentena_lote",
        "anadir_exclusion", "quitar_exclusion", "cambiar_password", "desactivar_proteccion", "omitir_deteccion",
        "renombrar_equipo", "revocar_acceso", "restaurar_acceso", "desvincular_equipo", "aprobar_equipo",
        "aprobar_restauracion", "aprobar_eliminacion", "desactivar_2fa", "regenerar_codigos_respaldo",
        "cambiar_cobro_automatico", "abrir_portal_pagos", "cambiar_plan",
    };

    /// <summary>Las acciones que tocan el propio segundo factor: con la app autenticadora no basta, piden además el correo.</summary>
    private static readonly HashSet<string> AccionesConCorreo = new(StringComparer.Ordinal)
    {
        "desactivar_2fa", "regenerar_codigos_respaldo",
    };

    private Respuesta? RutaAuth(Peticion p) => (p.Metodo, p.Partes) switch
    {
        ("POST", [_, "register"]) => Registrar(p),
        ("POST", [_, "verify-email"]) => VerificarCorreo(p),
        ("POST", [_, "resend-code"]) => ReenviarVerificacion(p),
        ("POST", [_, "login"]) => IniciarSesion(p),
        ("POST", [_, "password", "forgot"]) => PedirRecuperacion(p),
        ("POST", [_, "password", "verify"]) => ComprobarRecuperacion(PorCorreo(p.Texto("email")), p.Texto("codigo"), p.Texto("codigo_mfa")) ?? Ok(),
        ("POST", [_, "password", "reset"]) => Restablecer(p),
        ("POST", [_, "refresh"]) => Refrescar(p),
        ("POST", [_, "logout"]) => CerrarSesion(p),
        _ => null,
    };

    private Respuesta? RutaUsuario(Peticion p) => (p.Metodo, p.Partes) switch
    {
        ("GET", ["users", "me"]) => Ok(new
        {
            username = p.Cuenta.Usuario,
            email = p.Cuenta.Correo,
            mfa_habilitado = p.Cuenta.SecretoTotp is not null,
            terminos_pendientes = p.Cuenta.TerminosVersion != VersionTerminos,
        }),
        ("POST", ["users", "terminos", "aceptar"]) => AceptarTerminos(p),
        ("POST", ["users", "mfa", "enable"]) => ActivarMfa(p.Cuenta),
        ("POST", ["users", "mfa", "verify"]) => ConfirmarMfa(p),
        ("POST", ["users", "mfa", "disable"]) => ConReauth(p, "desactivar_2fa", () => DesactivarMfa(p.Cuenta)),
        ("POST", ["users", "mfa", "backup-codes"]) => ConReauth(p, "regenerar_codigos_respaldo", () => GenerarRespaldo(p.Cuenta)),
        ("POST", ["users", "reauth"]) => Reautenticar(p),
        ("POST", ["users", "reauth", "email-code"]) => CodigoReauth(p),
        ("POST", ["users", "change-password"]) => ConReauth(p, "cambiar_password", () => CambiarPassword(p)),
        ("GET", ["avisos"]) => Ok(new
        {
            generales = _avisosGenerales.AsEnumerable().Reverse()
                .Select(a => new { id = a.Id, tipo = a.Tipo, titulo = a.Titulo, texto = a.Texto, accion = a.Accion }).ToList(),
            cuenta = p.Cuenta.Avisos.AsEnumerable().Reverse().Select(a => new { id = a.Id, tipo = a.Tipo, fecha = a.Fecha }).ToList(),
        }),
        ("GET", ["support", "tickets"]) => Ok(new { resultados = p.Cuenta.Tickets.AsEnumerable().Reverse().Select(TicketJson).ToList() }),
        ("POST", ["support", "tickets"]) => CrearTicket(p),
        _ => null,
    };

    // -- Registro y verificación -----------------------------------------------------------------

    private static bool UsuarioValido(string u) =>
        u.Length is >= 3 and <= 30 && u.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-');

    private static bool CorreoValido(string c)
    {
        var arroba = c.IndexOf('@');
        return c.Length <= 254 && arroba > 0 && arroba == c.LastIndexOf('@')
            && c.IndexOf('.', arroba) > arroba + 1 && !c.EndsWith('.') && !c.Any(char.IsWhiteSpace);
    }

    private static bool ClaveValida(string c) => c.Length is >= 8 and <= 128 && c.Any(char.IsLetter) && c.Any(char.IsDigit);

    private static string Huella(Cuenta cuenta, string clave) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cuenta.Sal + clave)));

    private Respuesta Registrar(Peticion p)
    {
        string usuario = p.Texto("username").Trim(), correo = p.Texto("email").Trim(), clave = p.Texto("password");
        if (!UsuarioValido(usuario))
            return Error(400, "USERNAME_INVALIDO", "El usuario lleva de 3 a 30 letras, números, puntos o guiones.");
        if (!CorreoValido(correo))
            return Error(400, "EMAIL_INVALIDO", "Escribe un correo válido.");
        if (!ClaveValida(clave))
            return Error(400, "PASSWORD_INVALIDA", "La contraseña necesita al menos 8 caracteres, con letras y números.");
        if (!p.Si("acepta_terminos") || !p.Si("acepta_privacidad"))
            return Error(400, "TERMINOS_REQUERIDOS", "Debes aceptar los Términos de Servicio y la Política de Privacidad.");
        if (PorCorreo(correo) is not null)
            return Error(409, "EMAIL_EN_USO", "Ya hay una cuenta con ese correo.");
        if (_cuentas.Any(c => Igual(c.Usuario, usuario)))
            return Error(409, "USERNAME_EN_USO", "Ese nombre de usuario ya está en uso.");

        var cuenta = new Cuenta
        {
            Id = NuevoId(), Usuario = usuario, Correo = correo, Sal = Aleatorio(16), TerminosVersion = VersionTerminos,
        };
        cuenta.Claves.Add(Huella(cuenta, clave));
        _cuentas.Add(cuenta);
        cuenta.Verificacion = NuevoCodigo(cuenta, "Código para verificar tu correo", TimeSpan.FromMinutes(15));
        return Creado(new { usuario_id = cuenta.Id });
    }

    private Respuesta VerificarCorreo(Peticion p)
    {
        var cuenta = PorCorreo(p.Texto("email"));
        if (cuenta is null || !Vale(cuenta.Verificacion, p.Texto("codigo")))
            return Error(400, "CODIGO_INVALIDO", "El código no es válido o ha expirado.");
        cuenta.Verificada = true;
        cuenta.Verificacion = null;
        return Ok();
    }

    /// <summary>Vuelve a mandar el código vigente, o uno nuevo si el último ya caducó. No dice si la cuenta existe.</summary>
    private Respuesta ReenviarVerificacion(Peticion p)
    {
        if (PorCorreo(p.Texto("email")) is { Verificada: false } cuenta)
        {
            if (cuenta.Verificacion is { } vigente && vigente.Vence > Ahora)
                Enviar(cuenta.Correo, "Código para verificar tu correo", vigente.Valor);
            else
                cuenta.Verificacion = NuevoCodigo(cuenta, "Código para verificar tu correo", TimeSpan.FromMinutes(15));
        }
        return Ok();
    }

    // -- Inicio de sesión, renovación y cierre ---------------------------------------------------

    /// <summary>
    /// Contraseña y después el segundo factor: la app autenticadora (o un código de respaldo) si la
    /// cuenta la tiene; si no, un código por correo. Sin código de correo se manda uno (o se
    /// recuerda el vigente mientras no pase la espera de reenvío).
    /// </summary>
    private Respuesta IniciarSesion(Peticion p)
    {
        var cuenta = PorCorreo(p.Texto("email"));
        if (cuenta is null || cuenta.Claves[^1] != Huella(cuenta, p.Texto("password")))
            return Error(401, "CREDENCIALES_INVALIDAS", "Correo o contraseña incorrectos.");
        if (!cuenta.Verificada)
            return Error(403, "CORREO_NO_VERIFICADO", "Antes de entrar, confirma tu correo con el código que te enviamos.");

        if (cuenta.SecretoTotp is not null)
        {
            string totp = p.Texto("codigo_totp").Trim(), respaldo = p.Texto("codigo_respaldo").Trim().ToUpperInvariant();
            bool vale = totp.Length > 0
                ? Totp.Valido(cuenta.SecretoTotp, totp, Ahora)
                : respaldo.Length > 0 && cuenta.CodigosRespaldo.Remove(respaldo);
            if (!vale)
                return Error(401, "MFA_REQUERIDO", totp.Length + respaldo.Length == 0
                    ? "Escribe el código de tu app autenticadora."
                    : "El código no es válido o ya venció.");
        }
        else
        {
            var escrito = p.Texto("codigo_correo").Trim();
            if (escrito.Length == 0)
            {
                if (cuenta.CodigoLogin is not { } codigo || codigo.Vence <= Ahora || codigo.EnviadoEn + EsperaReenvio <= Ahora)
                    cuenta.CodigoLogin = codigo = NuevoCodigo(cuenta, "Código para iniciar sesión", TimeSpan.FromMinutes(10));
                return new Respuesta(401, new
                {
                    codigo = "CODIGO_CORREO_REQUERIDO",
                    mensaje = "Confirma que eres tú con el código que te enviamos al correo.",
                    correo = Mascara(cuenta.Correo),
                    vence_en_segundos = Segundos(codigo.Vence),
                    reenvio_en_segundos = Segundos(codigo.EnviadoEn + EsperaReenvio),
                });
            }
            if (!Vale(cuenta.CodigoLogin, escrito))
                return Error(401, "CODIGO_CORREO_INVALIDO", "El código no es válido o ya venció.");
            cuenta.CodigoLogin = null;
        }

        AvisarCuenta(cuenta, "login_nuevo");
        var sesion = new Sesion { Cuenta = cuenta, Access = "", Refresh = "" };
        _sesiones.Add(sesion);
        return Ok(Renovar(sesion));
    }

    private static string Mascara(string correo)
    {
        var arroba = correo.IndexOf('@');
        return correo[..1] + "…" + correo[arroba..];
    }

    /// <summary>Da a la sesión un access token (JWT HS256) y un refresh token nuevos.</summary>
    private object Renovar(Sesion sesion)
    {
        sesion.AccessVence = Ahora + VidaAccess;
        sesion.RefreshVence = Ahora + VidaRefresh;
        var cabecera = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        var datos = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = sesion.Cuenta.Id,
            exp = new DateTimeOffset(sesion.AccessVence).ToUnixTimeSeconds(),
            jti = NuevoId(),
        }));
        var firma = Base64Url(HMACSHA256.HashData(_claveFirma, Encoding.ASCII.GetBytes(cabecera + "." + datos)));
        sesion.Access = cabecera + "." + datos + "." + firma;
        sesion.Refresh = Aleatorio(32);
        return new
        {
            access_token = sesion.Access,
            refresh_token = sesion.Refresh,
            expires_in = (long)VidaAccess.TotalSeconds,
            token_type = "Bearer",
        };
    }

    /// <summary>Rota el refresh token: el anterior deja de valer.</summary>
    private Respuesta Refrescar(Peticion p)
    {
        var token = p.Texto("refresh_token");
        var sesion = _sesiones.FirstOrDefault(s => token.Length > 0 && s.Refresh == token && s.RefreshVence > Ahora);
        return sesion is null
            ? Error(401, "REFRESH_INVALIDO", "La sesión guardada ya no es válida. Inicia sesión de nuevo.")
            : Ok(Renovar(sesion));
    }

    private Respuesta CerrarSesion(Peticion p)
    {
        if (SesionDe(p) is not { } sesion)
            return Error(401, "NO_AUTENTICADO", "No hay una sesión que cerrar.");
        _sesiones.Remove(sesion);
        return Ok();
    }

    // -- Recuperación de la contraseña -----------------------------------------------------------

    /// <summary>Manda un código si la cuenta existe y no se mandó otro en el último minuto. No dice si existe.</summary>
    private Respuesta PedirRecuperacion(Peticion p)
    {
        var correo = p.Texto("email").Trim();
        if (!CorreoValido(correo))
            return Error(400, "EMAIL_INVALIDO", "Escribe un correo válido.");
        if (PorCorreo(correo) is { } cuenta && (cuenta.Recuperacion is not { } ultimo || ultimo.EnviadoEn + EsperaReenvio <= Ahora))
            cuenta.Recuperacion = NuevoCodigo(cuenta, "Código para recuperar tu contraseña", TimeSpan.FromMinutes(15));
        return Ok();
    }

    /// <summary>El código de recuperación (cinco intentos) y, si la cuenta tiene 2FA, su segundo factor. Null si todo vale.</summary>
    private Respuesta? ComprobarRecuperacion(Cuenta? cuenta, string codigo, string segundoFactor)
    {
        if (cuenta?.Recuperacion is not { } pedido || pedido.Vence <= Ahora)
            return Error(400, "CODIGO_INVALIDO", "El código no es válido o ya venció.");
        if (pedido.Intentos >= 5)
            return Error(429, "DEMASIADOS_INTENTOS", "Demasiados intentos. Pide un código nuevo.");
        if (pedido.Valor != codigo.Trim())
        {
            pedido.Intentos++;
            return Error(400, "CODIGO_INVALIDO", "El código no es válido o ya venció.");
        }
        if (cuenta.SecretoTotp is null)
            return null;
        segundoFactor = segundoFactor.Trim();
        if (segundoFactor.Length == 0)
            return Error(400, "REQUIERE_2FA", "Escribe el código de tu app autenticadora o uno de respaldo.");
        if (segundoFactor != pedido.FactorComprobado && !Totp.Valido(cuenta.SecretoTotp, segundoFactor, Ahora)
            && !cuenta.CodigosRespaldo.Contains(segundoFactor.ToUpperInvariant()))
            return Error(400, "SEGUNDO_FACTOR_INVALIDO", "El código de verificación en dos pasos no es válido.");
        // Al restablecer se repite el mismo factor: ya comprobado, vale aunque el código de la app haya cambiado.
        pedido.FactorComprobado = segundoFactor;
        return null;
    }

    private Respuesta Restablecer(Peticion p)
    {
        var cuenta = PorCorreo(p.Texto("email"));
        var segundoFactor = p.Texto("segundo_factor");
        if (ComprobarRecuperacion(cuenta, p.Texto("codigo"), segundoFactor) is { } error)
            return error;
        if (CambiarClave(cuenta!, p.Texto("password_nueva")) is { } rechazo)
            return rechazo;
        cuenta!.CodigosRespaldo.Remove(segundoFactor.Trim().ToUpperInvariant());
        cuenta.Recuperacion = null;
        _sesiones.RemoveAll(s => s.Cuenta == cuenta);
        return Ok();
    }

    /// <summary>Cambia la contraseña si cumple las reglas y no es una de las últimas cinco. Null si se cambió.</summary>
    private Respuesta? CambiarClave(Cuenta cuenta, string nueva)
    {
        if (!ClaveValida(nueva))
            return Error(400, "PASSWORD_INVALIDA", "La contraseña necesita al menos 8 caracteres, con letras y números.");
        var huella = Huella(cuenta, nueva);
        if (cuenta.Claves.TakeLast(5).Contains(huella))
            return Error(400, "PASSWORD_REUTILIZADA", "No puedes reutilizar ninguna de tus últimas 5 contraseñas.");
        cuenta.Claves.Add(huella);
        AvisarCuenta(cuenta, "password_cambiada");
        return null;
    }

    private Respuesta CambiarPassword(Peticion p)
    {
        var cuenta = p.Cuenta;
        if (cuenta.Claves[^1] != Huella(cuenta, p.Texto("password_actual")))
            return Error(400, "PASSWORD_ACTUAL_INCORRECTA", "La contraseña actual no es correcta.");
        if (CambiarClave(cuenta, p.Texto("password_nueva")) is { } rechazo)
            return rechazo;
        _sesiones.RemoveAll(s => s.Cuenta == cuenta && s != p.Sesion);
        return Ok();
    }

    // -- Perfil, términos y 2FA ------------------------------------------------------------------

    private Respuesta AceptarTerminos(Peticion p)
    {
        if (p.Texto("version") != VersionTerminos || !p.Si("acepta_terminos") || !p.Si("acepta_privacidad"))
            return Error(400, "TERMINOS_INVALIDOS", "Acepta los Términos y la Privacidad vigentes.");
        p.Cuenta.TerminosVersion = VersionTerminos;
        return Ok();
    }

    private static Respuesta ActivarMfa(Cuenta cuenta)
    {
        if (cuenta.SecretoTotp is not null)
            return Error(409, "MFA_YA_ACTIVO", "La verificación en dos pasos ya está activada.");
        cuenta.SecretoPendiente = Totp.NuevoSecreto();
        return Ok(new
        {
            otpauth_url = $"otpauth://totp/SysaDex:{Uri.EscapeDataString(cuenta.Correo)}?secret={cuenta.SecretoPendiente}&issuer=SysaDex",
            secreto_temporal = cuenta.SecretoPendiente,
        });
    }

    private static Respuesta ConfirmarMfa(Peticion p)
    {
        var cuenta = p.Cuenta;
        if (cuenta.SecretoPendiente is null)
            return Error(409, "SIN_ACTIVACION", "Primero empieza la activación.");
        if (!Totp.Valido(cuenta.SecretoPendiente, p.Texto("codigo_totp").Trim(), Ahora))
            return Error(400, "CODIGO_INVALIDO", "El código no es válido.");
        cuenta.SecretoTotp = cuenta.SecretoPendiente;
        cuenta.SecretoPendiente = null;
        return Ok();
    }

    private Respuesta DesactivarMfa(Cuenta cuenta)
    {
        if (cuenta.SecretoTotp is null)
            return Error(409, "MFA_INACTIVO", "La verificación en dos pasos no está activada.");
        cuenta.SecretoTotp = null;
        cuenta.CodigosRespaldo = new List<string>();
        AvisarCuenta(cuenta, "mfa_desactivado");
        return Ok();
    }

    private static Respuesta GenerarRespaldo(Cuenta cuenta)
    {
        if (cuenta.SecretoTotp is null)
            return Error(409, "MFA_INACTIVO", "Activa primero la verificación en dos pasos.");
        const string letras = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        cuenta.CodigosRespaldo = Enumerable.Range(0, 10)
            .Select(_ => RandomNumberGenerator.GetString(letras, 4) + "-" + RandomNumberGenerator.GetString(letras, 4))
            .ToList();
        return Ok(new { codigos = cuenta.CodigosRespaldo });
    }

    // -- Reautenticación -------------------------------------------------------------------------

    /// <summary>
    /// Con app autenticadora: primero su código (TOTP_REQUERIDO); para las acciones que tocan el
    /// segundo factor, después también el del correo. Sin ella: el código del correo
    /// (CODIGO_REQUERIDO). Con todo en regla devuelve un reauth_token para esa acción.
    /// </summary>
    private Respuesta Reautenticar(Peticion p)
    {
        var cuenta = p.Cuenta;
        string accion = p.Texto("accion"), totp = p.Texto("codigo_totp").Trim(), correo = p.Texto("codigo_correo").Trim();
        if (!AccionesReauth.Contains(accion))
            return Error(400, "ACCION_DESCONOCIDA", "Acción desconocida.");
        if (cuenta.SecretoTotp is not null)
        {
            if (totp.Length == 0)
                return Error(403, "TOTP_REQUERIDO", "Escribe el código de tu app autenticadora.");
            if (cuenta.TotpAceptado != accion + ":" + totp && !Totp.Valido(cuenta.SecretoTotp, totp, Ahora))
                return Error(403, "TOTP_INVALIDO", "El código de tu app autenticadora no es válido.");
            if (!AccionesConCorreo.Contains(accion))
                return Ok(NuevoReauth(cuenta, accion));
            // Aceptado para el paso del correo, aunque el código de la app cambie mientras llega el correo.
            cuenta.TotpAceptado = accion + ":" + totp;
        }
        if (correo.Length == 0)
            return Error(403, "CODIGO_REQUERIDO", "Te enviaremos un código a tu correo.");
        if (cuenta.CodigoReauth is not { } pedido || pedido.Accion != accion || !Vale(pedido, correo))
            return Error(403, "CODIGO_INVALIDO", "El código del correo no es válido o ya venció.");
        cuenta.CodigoReauth = null;
        cuenta.TotpAceptado = "";
        return Ok(NuevoReauth(cuenta, accion));
    }

    private Respuesta CodigoReauth(Peticion p)
    {
        var accion = p.Texto("accion");
        if (!AccionesReauth.Contains(accion))
            return Error(400, "ACCION_DESCONOCIDA", "Acción desconocida.");
        p.Cuenta.CodigoReauth = NuevoCodigo(p.Cuenta, "Código para confirmar " + accion, TimeSpan.FromMinutes(10), accion);
        return Ok();
    }

    private object NuevoReauth(Cuenta cuenta, string accion)
    {
        var token = Aleatorio(32);
        _reauths[token] = new TokenReauth(cuenta, accion, Ahora.AddMinutes(5));
        return new { reauth_token = token, expira_en_segundos = 300 };
    }

    // -- Avisos y tickets ------------------------------------------------------------------------

    private static void AvisarCuenta(Cuenta cuenta, string tipo) => cuenta.Avisos.Add(new AvisoCuenta(NuevoId(), tipo, Ahora));

    private static object TicketJson(Ticket t) => new
    {
        id = t.Id, caso = t.Caso, tema = t.Tema, mensaje = t.Mensaje, estado = t.Estado,
        creado_en = t.CreadoEn.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
    };

    private Respuesta CrearTicket(Peticion p)
    {
        string tema = p.Texto("tema").Trim(), mensaje = p.Texto("mensaje").Trim();
        if (tema.Length is 0 or > 120 || mensaje.Length is 0 or > 5000)
            return Error(400, "TICKET_INVALIDO", "Escribe el tema (hasta 120 caracteres) y el mensaje.");
        var ticket = new Ticket(NuevoId(), $"SX-{++_tickets:D5}", tema, mensaje, "Abierto", Ahora);
        p.Cuenta.Tickets.Add(ticket);
        return Creado(TicketJson(ticket));
    }
}
