/*
 * Immutable request records plus one result record holding Exito and Mensaje; EquipoHwid may be
 * null.
 */
namespace SysaDex.Gui.Nucleo;

public sealed record SolicitarGuardarPoliticas(string ModoOperacion, string NivelHeuristico);

public sealed record SolicitarAnadirExclusion(string Tipo, string Valor, string? EquipoHwid);

public sealed record SolicitarEliminarExclusion(string ExclusionId);

public sealed record AccionConfiguracionCompletada(bool Exito, string Mensaje);
