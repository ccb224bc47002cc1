/*
 * A request record holding a duration in minutes, and a result record.
 */
namespace SysaDex.Gui.Nucleo;

public sealed record SolicitarDesactivarProteccion(int DuracionMinutos);

public sealed record AccionProteccionCompletada(bool Exito, string Mensaje);
