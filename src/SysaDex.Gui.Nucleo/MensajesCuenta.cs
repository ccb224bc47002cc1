namespace SysaDex.Gui.Nucleo;

public sealed record SolicitarCambioPassword(string PasswordActual, string PasswordNueva);

public sealed record CambioPasswordCompletado(bool Exito, string Mensaje);

public sealed record SolicitarPerfil;

public sealed record PerfilActualizado(string Username, string Email, bool MfaHabilitado, string Error, bool TerminosPendientes = false);

public sealed record SolicitarActivarMfa;
