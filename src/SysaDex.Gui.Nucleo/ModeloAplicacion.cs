/*
 * Immutable records hold the agent's status, manual-scan progress and quarantine incidents. Two
 * records have no members, so only their type tells them apart. Many status fields are nullable or
 * optional, so a status value can leave those facts unset.
 */
using System;
using System.Collections.Generic;

namespace SysaDex.Gui.Nucleo;

public sealed record EstadoAgenteActualizado(
    bool Conectado,
    bool? MonitorActivo,
    bool? SesionActivaConBackend,
    bool? ProteccionDesactivada,
    string Mensaje,
    bool SinIdentidad = false,
    DateTime? UltimoEscaneo = null,
    AvanceEscaneo? Escaneo = null,
    bool? PrimerAnalisisHecho = null,
    string Amsi = null,
    bool ProteccionEliminada = false);

/// <summary>
/// TotalConocido defaults to true, and Avisos and Frenadas default to zero when not given.
/// </summary>
public sealed record AvanceEscaneo(
    FaseEscaneoManual   Fase,
    long                Revisados,
    long                Total,
    long                Detecciones,
    bool                TotalConocido = true,
    long                Avisos        = 0,
    long                Frenadas      = 0)
{
    /// <summary>
    /// True only in the Contando and Escaneando phases; any other phase reads as not running.
    /// </summary>
    public bool EnCurso => Fase is FaseEscaneoManual.Contando or FaseEscaneoManual.Escaneando;
}

public sealed record SolicitarCancelarEscaneo;

public sealed record IncidenteCuarentena(
    string Id,
    string RutaArchivoLocal,
    string NivelGravedad,
    string MetodoDeteccion,
    string ReferenciaSoporte,
    DateTime FechaDeteccion,
    DatosFicha? Ficha = null);

public sealed record SolicitarListaCuarentena;
public sealed record CuarentenaActualizada(
    IReadOnlyList<IncidenteCuarentena> Items,
    string? Error);
