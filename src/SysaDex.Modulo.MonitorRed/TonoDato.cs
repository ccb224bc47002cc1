/*
 * Internal enum of three named states; Normal is zero and thus the default.
 */
namespace SysaDex.Modulo.MonitorRed;

internal enum TonoDato
{
    Normal,
    Bien,
    Aviso,
}
