/*
 * Immutable records carrying account requests and their results; most results report success in
 * Exito and text in Mensaje, and requests with no fields are told apart by type alone.
 */
namespace SysaDex.Gui.Nucleo;

public sealed record SolicitarCambioPassword(string PasswordActual, string PasswordNueva);

public sealed record CambioPasswordCompletado(bool Exito, string Mensaje);

public sealed record SolicitarPerfil;

public sealed record PerfilActualizado(string Username, string Email, bool MfaHabilitado, string Error, bool TerminosPendientes = false);

public sealed record SolicitarActivarMfa;

public sealed record MfaActivacionIniciada(bool Exito, string OtpauthUrl, string SecretoTemporal, string Mensaje);

public sealed record SolicitarConfirmarMfa(string CodigoTotp);

public sealed record SolicitarDesactivarMfa();

public sealed record SolicitarGenerarCodigosRespaldo();

/// <summary>
/// CodigosRespaldo is optional and defaults to null, so a result without backup codes can leave it
/// out.
/// </summary>
public sealed record AccionMfaCompletada(bool Exito, string Mensaje, IReadOnlyList<string>? CodigosRespaldo = null);
