namespace SysaDex.Gui.Nucleo;

public sealed record SolicitarRenombrarEquipo(string Hwid, string NombreActual, string NombreNuevo);
public sealed record SolicitarRevocarEquipo(string Hwid, string NombrePc);
public sealed record SolicitarRestaurarEquipo(string Hwid, string NombrePc);
public sealed record SolicitarDesvincularEquipo(string Hwid, string NombrePc);

/// <summary>
/// Shared result for every device action; Exito and Mensaje report how it went.
/// </summary>
public sealed record AccionEquipoCompletada(string Hwid, string Accion, bool Exito, string Mensaje);
