using System.Globalization;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Texto visible del análisis manual. El final de un escaneo puede tener dos partes:
/// las detecciones avisadas que siguen en su sitio (incluidas las frenadas por el tope
/// del análisis) y las apartadas que esperan la decisión del usuario en Cuarentena.
/// </summary>
public static class TextosEscaneo
{
    /// <summary>Fracción 0‒1 de progreso de la barra; null = barra indeterminada (sin fase, o escaneando sin total conocido).</summary>
    public static double? Fraccion(AvanceEscaneo? avance)
    {
        if (avance is null or { Fase: FaseEscaneoManual.Ninguno }) return null;
        if (!avance.TotalConocido && avance.Fase == FaseEscaneoManual.Escaneando) return null;
        // A total of zero or less would divide by zero, so a finished scan shows a full bar and
        // anything else shows an empty one.
        if (avance.Total <= 0) return avance.Fase == FaseEscaneoManual.Terminado ? 1 : 0;
        // Reviewed files can outrun the total. Example: 150 of 100 is capped at 1.
        return Math.Clamp((double)Math.Max(0, avance.Revisados) / avance.Total, 0, 1);
    }

    /// <summary>Porcentaje de avance, entero y redondeado hacia abajo: null mientras la barra es indeterminada.</summary>
    public static int? Porcentaje(AvanceEscaneo avance) =>
        Fraccion(avance) is { } fraccion ? (int)Math.Floor(fraccion * 100) : null;

    /// <summary>Una sola línea de estado del análisis.</summary>
    public static string Linea(AvanceEscaneo avance)
    {
        var detecciones = avance.Detecciones <= 0 ? "sin detecciones"
            : avance.Detecciones == 1 ? "1 detección" : N(avance.Detecciones) + " detecciones";
        switch (avance.Fase)
        {
            case FaseEscaneoManual.Contando:
                return "Contando los archivos de la carpeta…";
            case FaseEscaneoManual.Escaneando:
                if (!avance.TotalConocido)
                {
                    var revisados = Math.Max(0, avance.Revisados);
                    var recuento = revisados == 1 ? "1 archivo revisado" : N(revisados) + " archivos revisados";
                    var parcial = "Escaneando… " + recuento;
                    return avance.Detecciones <= 0 ? parcial : parcial + " · " + detecciones;
                }
                // Raising the total to the reviewed count keeps "X de Y" from showing X greater
                // than Y.
                var total = Math.Max(avance.Total, Math.Max(0, avance.Revisados));
                var progreso = "Escaneando… " + N(avance.Revisados) + " de " + N(total)
                    + " " + (total == 1 ? "archivo" : "archivos") + $" ({Porcentaje(avance)} %)";
                return avance.Detecciones <= 0 ? progreso : progreso + " · " + detecciones;
            case FaseEscaneoManual.Terminado:
                var revisadosFin = avance.Revisados == 1 ? "1 archivo revisado" : N(avance.Revisados) + " archivos revisados";
                if (avance.Detecciones <= 0) return "Terminó: " + revisadosFin + ", sin detecciones.";
                var desglose = Desglose(avance);
                return desglose is null
                    ? $"Terminó: {revisadosFin}, {detecciones}. Quedan pendientes para que tú decidas en Cuarentena."
                    : $"Terminó: {revisadosFin}, {detecciones}: {desglose}.";
            default: // Cancelado
                var totalFin = Math.Max(avance.Total, Math.Max(0, avance.Revisados));
                var cabecera = avance.TotalConocido
                    ? $"Escaneo cancelado: {N(avance.Revisados)} de {N(totalFin)} archivos revisados"
                    : "Escaneo cancelado: " + N(avance.Revisados) + " archivos revisados";
                if (avance.Detecciones <= 0) return cabecera + ", " + detecciones + ".";
                var desgloseCancelado = Desglose(avance);
                return desgloseCancelado is null
                    ? cabecera + ", " + detecciones + " (quedan pendientes para que tú decidas)."
                    : $"{cabecera}, {detecciones}: {desgloseCancelado}.";
        }
    }

    /// <summary>Reparto de las detecciones entre las que siguen donde estaban y las apartadas.</summary>
    private static string? Desglose(AvanceEscaneo avance)
    {
        // Both bounds are kept so the lower one never exceeds the upper, which Math.Clamp
        // requires, and so the pending count below can never go negative. Example: 5 detections
        // and 7 warnings gives 5 warned and 0 pending.
        var avisadas = Math.Clamp(avance.Avisos, 0L, Math.Max(0L, avance.Detecciones));
        // Null tells the caller to fall back to the generic "pending in Cuarentena" wording.
        if (avisadas == 0) return null;
        // Stopped ones are a subset of the warned ones, so this count can't exceed them.
        var frenadas = Math.Clamp(avance.Frenadas, 0L, avisadas);
        var pendientes = avance.Detecciones - avisadas;
        var frase = avisadas == 1 ? "1 avisada sigue en su sitio" : N(avisadas) + " avisadas siguen en su sitio";
        // When every warned detection was stopped, the cap is named without a count.
        var tras = frenadas == 0 ? "" : frenadas == avisadas ? " (se llegó al tope del análisis)"
            : " (" + N(frenadas) + " por el tope del análisis)";
        // Example: 5 detections, 2 warnings, 1 stopped gives "3 apartadas esperan tu decisión; 2
        // avisadas siguen en su sitio (1 por el tope del análisis)".
        if (pendientes == 0) return frase + tras;
        var quedan = pendientes == 1 ? "1 apartada espera tu decisión" : N(pendientes) + " apartadas esperan tu decisión";
        return quedan + "; " + frase + tras;
    }

    /// <summary>Número entero, no negativo, con un punto como separador de miles.</summary>
    private static string N(long n) => Math.Max(0L, n).ToString("N0", CultureInfo.InvariantCulture).Replace(',', '.');
}
