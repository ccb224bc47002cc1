using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui.Ipc;

/// <summary>Programas que la defensa contra ransomware del agente tiene detenidos, o por qué no se pudo saber.</summary>
public sealed record ResultadoRansomware(bool Conectado, IReadOnlyList<GrupoSuspendido> Grupos, string? Error);
