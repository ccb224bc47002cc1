using System;
using System.Collections.Generic;

namespace SysaDex.Gui.Nucleo;

/// <summary>Pedida del GUI para refrescar el detalle vivo de un equipo.</summary>
public sealed record SolicitarDetalleEquipo(string Hwid);

/// <summary>Datos vivos de un equipo devueltos por el hilo NUCLEO-AGENTE.</summary>
public sealed record DetalleEquipoActualizado(
    string Hwid,
    DateTime? VinculadoEn,
    DateTime? ProteccionDesactivadaHasta,
    int Incidentes30d,
    string Error,
    string? VersionAgente = null,
    bool? ProteccionActiva = null,
    DateTime? UltimoEscaneo = null,
    string? IpLocal = null,
    string? IpPublica = null,
    string? Mac = null,
    DateTime? EstadoReportadoEn = null,
    int? VersionFirmas = null,
    int? VersionReglas = null,
    string? VersionVigente = null);

/// <summary>Solicitud de revisión encolada por el servidor central para un agente.</summary>
public sealed record SolicitudRevision(
    string Id,
    string? IncidenteId,
    string EquipoHwid,
    string Tipo,
    string Estado,
    DateTime PedidaEn,
    string? NombrePc,
    string? Ruta,
    string? Gravedad,
    string? Referencia);

/// <summary>Pide al hilo de agente que refresque la lista de revisiones.</summary>
public sealed record SolicitarListaRevisiones;

/// <summary>Resultado de la lista de revisiones encoladas, del hilo de agente al GUI.</summary>
public sealed record RevisionesActualizadas(IReadOnlyList<SolicitudRevision> Items, string? Error);
