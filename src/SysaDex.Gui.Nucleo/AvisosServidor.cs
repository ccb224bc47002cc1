/*
 * Immutable records with value equality hold server notices: general and account entries, a batch
 * joining both lists with an error string, and an entry with a typed action.
 */
using System;
using System.Collections.Generic;

namespace SysaDex.Gui.Nucleo;

public sealed record AvisoGeneral(
    string Id,
    string Tipo,
    string Titulo,
    string Texto,
    string Accion);

public sealed record AvisoDeCuenta(
    string Id,
    string Tipo,
    DateTime Fecha);

public sealed record AvisosServidorActualizados(
    IReadOnlyList<AvisoGeneral> Generales,
    IReadOnlyList<AvisoDeCuenta> Cuenta,
    string Error);

/// <summary>
/// Unlike AvisoGeneral, this record holds its action as an AccionAviso rather than a string and
/// adds an Importante flag.
/// </summary>
public sealed record AvisoCampana(
    string Id,
    string Titulo,
    string Texto,
    AccionAviso Accion,
    bool Importante);
