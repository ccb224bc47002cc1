using System;
using System.Collections.Generic;

namespace SysaDex.Gui.Nucleo;

/// <summary>Ficha completa de un evento (fichero) para la ventana de detalle: dossier + contexto.</summary>
public sealed record DatosFicha(
    string? Sha256 = null, string? EquipoHwid = null, string? Accion = null,
    string? ProcesoPadre = null, string? UsuarioWindows = null, string? IpOrigen = null,
    string? DominioOrigen = null, string? UrlDescarga = null,
    DateTime? Descargado = null, DateTime? Ejecutado = null,
    long? TamanoBytes = null, double? Entropia = null, string? TipoAmenaza = null, string? Familia = null);

/// <summary>Una fila clave-valor de la ficha. <c>Copiable</c> = hay hash/identificador que copiar.</summary>
public sealed record FilaFicha(string Etiqueta, string Valor, bool Copiable = false);

/// <summary>Un grupo de la ficha (p. ej. «Fichero», «Cómo llegó aquí», «Cuándo»).</summary>
public sealed record GrupoFicha(string Titulo, IReadOnlyList<FilaFicha> Filas);

/// <summary>Un evento del historial del fichero.</summary>
public sealed record EventoHistorial(string Texto, DateTime Fecha);
