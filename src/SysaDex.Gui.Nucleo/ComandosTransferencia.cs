namespace SysaDex.Gui.Nucleo;

public sealed record AccionEquipoCompletada(string Hwid, string Accion, bool Exito, string Mensaje);
