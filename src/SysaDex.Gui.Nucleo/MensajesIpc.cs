using System.Collections.Generic;
using System.Windows;

namespace SysaDex.Gui.Nucleo;

public sealed record MfaActivacionIniciada(bool Exito, string OtpauthUrl, string SecretoTemporal, string Mensaje);

public sealed record SolicitarConfirmarMfa(string CodigoTotp);

public sealed record SolicitarDesactivarMfa();

public sealed record SolicitarGenerarCodigosRespaldo();

public sealed record AccionMfaCompletada(bool Exito, string Mensaje, IReadOnlyList<string>? CodigosRespaldo = null);

public sealed record DeteccionRetenida(long Id, string Ruta, string HashSha256, System.DateTime VenceEn, string? TipoAmenaza = null, string? Familia = null);

public sealed record SolicitarListaRetenciones();

public sealed record RetencionesActualizadas(IReadOnlyList<DeteccionRetenida> Items, string? Error);

public sealed record SolicitarMostrarCuadro(FrameworkElement Cuadro, System.Action? AlCerrar);

public sealed record SolicitarCerrarCuadro();
