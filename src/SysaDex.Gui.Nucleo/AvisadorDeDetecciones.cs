using System;

namespace SysaDex.Gui.Nucleo;

/// <summary>Lo que se le dice al dueño cuando entran detecciones y su ventana no está a la vista.</summary>
public sealed record AvisoDeDeteccion(string Titulo, string Texto);

/// <summary>
/// El dueño que deja SysaDex corriendo en la bandeja se entera de una detección
/// nueva por el globito —y abre la ventana— sin tocar "Revisar ahora".
/// </summary>
public sealed class AvisadorDeDetecciones
{
    /// <summary>Entre avisos, cuando siguen entrando: una ráfaga de detecciones no es un globito por cada una.</summary>
    public static readonly TimeSpan EsperaMinima = TimeSpan.FromSeconds(60);

    private int? _avisadas;
    private DateTime? _ultimoAviso;

    /// <summary>
    /// ¿Toca avisar? Quien ya está mirando la ventana no necesita un aviso por cada detección
    /// que entra; y el primer vistazo solo fija la cuenta (no avisa por lo viejo).
    /// </summary>
    public AvisoDeDeteccion? Observar(int detecciones, DateTime ahoraUtc, bool ventanaALaVista)
    {
        if (detecciones < 0)
        {
            detecciones = 0; // por si alguna vez llega negativa: nunca salen cuentas raras
        }
        // The first call only records a baseline, and it never notifies.
        if (_avisadas is not int visto)
        {
            _avisadas = detecciones;
            return null;
        }
        if (detecciones <= visto)
        {
            // A drop lowers the baseline, so a later rise is counted from the lower figure.
            _avisadas = detecciones; // igual o bajó: nada nuevo que avisar
            return null;
        }
        if (ventanaALaVista)
        {
            // New detections seen while the window is open are absorbed and never trigger a
            // balloon later.
            _avisadas = detecciones;
            return null;
        }
        if (_ultimoAviso is DateTime ultimo && ahoraUtc - ultimo < EsperaMinima)
        {
            // The baseline is left as it was, so the next allowed notice adds up the whole burst.
            // With a baseline of 7, a count of 9 within 60s is held back, and a count of 10 at 70s
            // reports 3.
            return null; // siguen entrando: avisa en cuanto se aquiete
        }

        var nuevas = detecciones - (_avisadas ?? detecciones);
        _avisadas = detecciones;
        _ultimoAviso = ahoraUtc;
        return Armar(nuevas);
    }

    public static AvisoDeDeteccion Armar(int nuevas) => nuevas == 1
        ? new AvisoDeDeteccion(
            "SysaDex detectó una amenaza",
            "Hay 1 detección nueva en tu cuenta. Haz clic para revisarla.")
        : new AvisoDeDeteccion(
            "SysaDex detectó amenazas",
            $"Hay {nuevas} detecciones nuevas en tu cuenta. Haz clic para revisarlas.");
}
