using System.Net.Http;

namespace SysaDex.Gui.Auth;

/// <summary>
/// Resultado de intentar refrescar la sesión con el servidor.
/// </summary>
/// <param name="ErrorDeRed">
/// True si el fallo fue por red (timeout/caída), no por token expirado.
/// </param>
public sealed record ResultadoRefresco(
    bool Exito, string? AccessToken, string? RefreshToken, long ExpiraEnSegundos,
    bool ErrorDeRed = false);

/// <summary>Resultado de un paso del flujo de registro.</summary>
public sealed record ResultadoRegistro(bool Exito, string Codigo, string? Mensaje, string? UsuarioId);

/// <summary>Resultado de un paso del flujo de recuperación.</summary>
public sealed record ResultadoRecuperacion(PasoRecuperacion Paso, string? Mensaje);

/// <summary>Resultado de pedir o validar los tokens de verificación de correo.</summary>
public sealed record ResultadoVerificacion(bool Exito, string? Mensaje);

/// <summary>
/// Resultado de un intento de inicio de sesión: con éxito trae los tokens; si no, el código y el
/// mensaje del servidor, si falta el segundo factor de la app autenticadora
/// (<see cref="RequiereCodigoMfa"/>) o si el servidor mandó un código por correo
/// (<see cref="CodigoCorreo"/>).
/// </summary>
public sealed record ResultadoLogin(
    bool Exito, string? Codigo, string? Mensaje, string? AccessToken, string? RefreshToken, long ExpiraEnSegundos,
    bool RequiereCodigoMfa = false, CodigoDeCorreo? CodigoCorreo = null);

/// <summary>
/// «Confirma que eres tú»: el servidor aceptó la contraseña y envió un código de 6 dígitos al
/// correo (enmascarado), que vence en <see cref="VenceEnSegundos"/> y se puede volver a pedir
/// pasados <see cref="ReenvioEnSegundos"/>.
/// </summary>
public sealed record CodigoDeCorreo(string Correo, int VenceEnSegundos, int ReenvioEnSegundos);
