/*
 * Immutable message records for restoring or deleting quarantined incidents, singly or in batches,
 * with their completion results, plus a configuration request and a reply carrying mode, heuristic
 * level, exclusions and an optional error.
 */
using System.Collections.Generic;

namespace SysaDex.Gui.Nucleo;

public sealed record SolicitarRestaurarIncidente(string IncidenteId);
public sealed record SolicitarEliminarIncidente(string IncidenteId);
public sealed record AccionCuarentenaCompletada(string IncidenteId, bool Exito, string Mensaje);

public sealed record SolicitarRestaurarLote(IReadOnlyList<string> IncidenteIds);
public sealed record SolicitarEliminarLote(IReadOnlyList<string> IncidenteIds);
/// <summary>
/// Unlike the single-incident result, this carries no ids, only one outcome and message for the
/// whole list.
/// </summary>
public sealed record AccionCuarentenaLoteCompletada(bool Exito, string Mensaje);

public sealed record Exclusion(
    string Id,
    string EquipoHwid,
    string Tipo,
    string Valor,
    string Origen,
    string CreadoPor,
    string CreadoEn);

public sealed record SolicitarConfiguracion;

public sealed record ConfiguracionActualizada(
    string? ModoOperacion,
    string? NivelHeuristico,
    IReadOnlyList<Exclusion>? Exclusiones,
    string? Error);
