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
