using System.Globalization;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// La página "Planes": el catálogo en el lenguaje de quien lo compra, y dónde pulsa para pagar,
/// cambiar o anular. La decide el servidor — puede añadir o retirar planes sin que salga software.
///
/// QUÉ HACE CADA TIPO DE PLAN, PARA QUIEN SOLO USA ESTO:
///  - Prueba gratis: todas las funciones durante 10 días, para un equipo. Después, sin pago, el agente
///    pasa a Modo Básico — solo escaneo manual.
///  - De pago: protección completa, con más equipos según el plan.
/// </summary>
public static class TextosPlanes
{
    /// <summary>El plan gratis.</summary>
    private const string IdGratis = "Freemium";

    /// <summary>El tope que se da a un plan que admite equipos extra sin límite.</summary>
    public const int TopeEquiposSinTope = 1000;

    public const string Procesando = "Procesando, un momento…";

    /// <summary>Lo que va en el bloque de nota del plan gratis.</summary>
    public const string NotaPruebaGratis =
        "La prueba gratis incluye todo durante 10 días en 1 equipo. Después, Modo Básico: solo escaneo manual, sin protección en tiempo real.";

    /// <summary>Una línea de lo que trae un plan, y si está incluida.</summary>
    public sealed record Caracteristica(string Texto, bool Incluida);

    /// <summary>El texto del botón de un plan, si se puede pulsar y qué hace.</summary>
    public sealed record BotonPlan(string Texto, bool Habilitado, Accion Accion);

    public enum Accion
    {
        Ninguna,
        EmpezarPrueba,
        Pagar,
        CambiarPlan,
        AnularCambio,
    }

    /// <summary>Los planes que el servidor marca disponibles: gratis primero, luego por precio mensual.</summary>
    public static IReadOnlyList<PlanCatalogo> Visibles(SuscripcionActualizada e) =>
        e is { Error: null }
        ? e.Planes.Where(p => p.Disponible)
                   .OrderBy(p => p.DePago ? 1 : 0)
                   .ThenBy(p => p.PrecioMensualUsd)
                   .ToList()
        : new List<PlanCatalogo>();

    /// <summary>Su nombre para mostrar. El plan gratis se llama «Gratis»; el resto, por su nombre.</summary>
    public static string Nombre(PlanCatalogo p) =>
        p.Id == IdGratis ? "Gratis" : Limpiar(p.Nombre, 30);

    /// <summary>Lo que cuesta el plan, partido en tres para darle un tamaño distinto a cada cosa.
    /// En anual se muestra además lo que equivale al mes.</summary>
    public static (string Grande, string Unidad, string? Detalle) Precio(
        PlanCatalogo p, string periodo)
    {
        // The free plan always reads $0 whatever the period. Its price fields are not read here.
        if (!p.DePago)
            return ("$0", "10 días de prueba", "Luego, Modo Básico.");
        if (periodo == "anual")
        {
            // Example: $100 a year shows "Equivale a $8.33 al mes" (100 / 12 = 8.333…, rounded
            // half away from zero).
            string alMes = Dinero(Math.Round(p.PrecioAnualUsd / 12, 2, MidpointRounding.AwayFromZero));
            return (Dinero(p.PrecioAnualUsd), "al año", "Equivale a " + alMes + " al mes.");
        }
        return (Dinero(p.PrecioMensualUsd), "al mes", null);
    }

    /// <summary>El mayor descuento anual de los planes de pago, en %, o 0 si ninguno ahorra. El catálogo
    /// lo da por plan, así que el "ahorra X %" que se anuncia en los interruptores se calcula
    /// aquí y no va fijo en el XAML.</summary>
    public static int AhorroAnualPorcentaje(SuscripcionActualizada e) =>
        Visibles(e)
            .Where(p => p != null && p.DePago && p.PrecioMensualUsd > 0 && p.PrecioAnualUsd > 0)
            .Aggregate(0, (mejor, p) => Math.Max(mejor,
                (int)Math.Floor((1m - p.PrecioAnualUsd / (p.PrecioMensualUsd * 12m)) * 100)));

    /// <summary>La etiqueta del interruptor anual: con ahorro lo anuncia, sin él queda en "Anual".</summary>
    public static string EtiquetaAnual(SuscripcionActualizada e)
    {
        // Example: $10 a month and $100 a year save 1 - 100/120 = 16.67 %, floored to 16. Plans
        // priced above twelve months never push the result below 0, and then the label stays
        // "Anual".
        int a = AhorroAnualPorcentaje(e);
        return a > 0 ? $"Anual · ahorra {a} %" : "Anual";
    }

    /// <summary>Cuántos equipos cubre. Con extras a la venta dice además hasta cuánto se amplía,
    /// o que se amplía sin límite.</summary>
    public static string Equipos(PlanCatalogo p, bool extrasALaVenta = false)
    {
        // ExtrasMaximo 0 means there are no extras to offer. A negative value reads as unlimited;
        // RangoEquipos caps it at TopeEquiposSinTope for pricing.
        if (extrasALaVenta && p.DePago && p.ExtrasMaximo != 0)
            return p.ExtrasMaximo >= 0
                ? $"{p.LimiteEquipos} equipos incluidos, ampliable a {RangoEquipos(p).TopeDe}"
                : $"{p.LimiteEquipos} equipos incluidos, ampliable sin límite";
        // Without extras on sale, and always on the free plan, only the included count is shown.
        return p.LimiteEquipos == 1 ? "1 equipo" : $"Hasta {p.LimiteEquipos} equipos";
    }

    /// <summary>Lo que viene dentro. Del plan gratis se cuenta también lo que falta después de la
    /// prueba; los de pago llevan sus equipos y lo que viene de serie.</summary>
    public static IReadOnlyList<Caracteristica> Caracteristicas(PlanCatalogo p, bool extrasALaVenta = false)
    {
        string equipos = Equipos(p, extrasALaVenta);
        // The free plan also lists what it loses after the trial, marked as excluded. Paid plans
        // list only included items.
        if (!p.DePago)
            return
            [
                new Caracteristica(equipos, true),
                new Caracteristica("Protección completa durante 10 días", true),
                new Caracteristica("Escaneo rápido y completo", true),
                new Caracteristica("Bóveda de cuarentena", true),
                new Caracteristica("Protección en tiempo real después de la prueba", false),
                new Caracteristica("Bloqueo de scripts maliciosos después de la prueba", false),
                new Caracteristica("Avisos por correo después de la prueba", false),
            ];
        var que = new List<Caracteristica> { new(equipos, true) };
        que.AddRange(IncluyenLosDePago.Select(t => new Caracteristica(t, true)));
        return que;
    }

    /// <summary>Lo que viene de serie con los planes de pago.</summary>
    public static IReadOnlyList<string> IncluyenLosDePago { get; } =
    [
        "Protección en tiempo real, siempre",
        "Bloqueo de scripts maliciosos",
        "Avisos por correo de amenazas",
        "Escaneo rápido y completo",
        "Bóveda de cuarentena",
    ];

    /// <summary>
    /// La acción y dónde pulsa, o null si este plan no pinta nada.
    /// </summary>
    public static BotonPlan? Boton(PlanCatalogo p, SuscripcionActualizada e, string? periodoElegido = null, DateTime? ahora = null)
    {
        // After a failed fetch, no plan shows a button.
        if (e.Error != null) return null;
        if (!p.DePago)
        {
            // Offering the trial wins over marking the plan as current. Otherwise the free card is
            // labelled only while a trial exists, and gets no button in any other situation.
            if (TextosSuscripcion.PuedeEmpezarPrueba(e))
                return new("Empezar prueba gratis", true, Accion.EmpezarPrueba);
            return e.Situacion switch
            {
                "prueba_sin_iniciar" or "prueba_activa" => new BotonPlan("Tu plan actual", false, Accion.Ninguna),
                "prueba_vencida" => new BotonPlan("Tu plan actual · Modo Básico", false, Accion.Ninguna),
                _ => null,
            };
        }
        // A paid plan counts as current only in these three situations. Once cancelada, it can be
        // bought again.
        bool esElActual = string.Equals(e.Plan, p.Id, StringComparison.Ordinal)
              && e.Situacion is "activa" or "cancelada_vigente" or "pago_suspendido";

        // Checked before the period switch. While a change is pending, only the current plan can
        // act, and only to cancel that change; every other card is disabled.
        if (e.Situacion == "activa" && TextosSuscripcion.HayCambioPedido(e, ahora))
        {
            // An empty PlanProgramado means the pending change is the switch to monthly, which
            // counts as chosen for this plan.
            bool esElegido = e.PlanProgramado.Length == 0
                || string.Equals(e.PlanProgramado, p.Id, StringComparison.Ordinal);
            return esElActual
                ? new(esElegido ? "Anular el cambio pedido" : $"Quedarme en {Nombre(p)}",
                      true, Accion.AnularCambio)
                : string.Equals(e.PlanProgramado, p.Id, StringComparison.Ordinal)
                    ? new("Cambio pedido", false, Accion.Ninguna)
                    : new("Hay un cambio pedido", false, Accion.Ninguna);
        }
        // Switching period is offered only when both the stored and the chosen period are valid
        // and differ. A null or unknown choice falls through to "Tu plan actual".
        if (esElActual && e.Situacion == "activa"
            && TextosSuscripcion.PeriodoValido(e.Periodo)
            && TextosSuscripcion.PeriodoValido(periodoElegido)
            && periodoElegido != e.Periodo)
            return new(periodoElegido == "anual" ? "Pasar a pago anual" : "Pasar a pago mensual",
                       true, Accion.CambiarPlan);
        if (esElActual) return new("Tu plan actual", false, Accion.Ninguna);

        // While a paid plan is active, other plans are offered as a change, never as a new
        // purchase.
        if (e.Situacion == "activa")
        {
            if (!p.Disponible) return new("No disponible ahora", false, Accion.Ninguna);
            return new($"Cambiar a {Nombre(p)}", true, Accion.CambiarPlan);
        }

        // pago_suspendido and cancelada_vigente cannot buy another plan, so they end at "No
        // disponible ahora".
        if (TextosSuscripcion.PuedeContratar(e))
            return new("Obtener " + Nombre(p), true, Accion.Pagar);

        return new("No disponible ahora", false, Accion.Ninguna);
    }

    /// <summary>Si este plan es el que el usuario tiene ahora: el de pago cuando la suscripción está
    /// en vigor, el gratis mientras está en prueba o ya vencida.</summary>
    public static bool EsElActual(PlanCatalogo p, SuscripcionActualizada e) =>
        e.Error == null
            && (p.DePago
                ? string.Equals(e.Plan, p.Id, StringComparison.Ordinal)
                    && e.Situacion is "activa" or "cancelada_vigente" or "pago_suspendido"
                : e.Situacion is "prueba_sin_iniciar" or "prueba_activa" or "prueba_vencida");

    /// <summary>Los equipos que trae el plan y el tope al que se puede ampliar.</summary>
    public static (int PlanDe, int TopeDe) RangoEquipos(PlanCatalogo p) =>
        (p.LimiteEquipos,
         p.ExtrasMaximo < 0 ? TopeEquiposSinTope : p.LimiteEquipos + Math.Max(0, p.ExtrasMaximo));

    /// <summary>
    /// Only the current plan can change its device count. It must be active, with extras on sale
    /// and allowed by the plan, and with no change pending.
    /// </summary>
    public static bool PuedeCambiarEquipos(PlanCatalogo p, SuscripcionActualizada e) =>
        e is { Error: null, Situacion: "activa" }
        && e.ExtrasALaVenta
        && !TextosSuscripcion.HayCambioPedido(e) && p.DePago
        && p.ExtrasMaximo != 0
        && string.Equals(e.Plan, p.Id, StringComparison.Ordinal);

    /// <summary>El precio mensual con ese número de equipos: el plan más la cuota
    /// por cada tramo cubierto hasta él. Si pasa del tope, no lo hay.</summary>
    public static decimal? PrecioMensualConEquipos(PlanCatalogo p, int equipos)
    {
        (int planDe, int topeDe) = RangoEquipos(p);
        // Above the cap there is no price. A negative ExtrasMaximo has already become a cap of
        // TopeEquiposSinTope.
        if (equipos > topeDe) return null;
        int extras = Math.Max(0, equipos - planDe);
        decimal precio = p.PrecioMensualUsd;
        int cubierto = 0;
        // Tiers are walked in the given order. Each one charges its monthly fee for the extras
        // between what is already covered and its HastaExtra; a HastaExtra of 0 or less covers all
        // remaining extras. Example: 3 included and 6 wanted is 3 extras, and tiers (up to 2, $2)
        // and (open, $1.50) add 2 × 2 + 1 × 1.50 = $5.50.
        foreach (var t in p.Tramos ?? Array.Empty<TramoExtraCatalogo>())
        {
            if (cubierto >= extras) break;
            int hasta = t.HastaExtra <= 0 ? extras : Math.Min(extras, t.HastaExtra);
            // A tier whose HastaExtra is not above what is already covered adds nothing.
            if (hasta > cubierto) { precio += (hasta - cubierto) * t.PrecioMensualUsd; cubierto = hasta; }
        }
        // If the tiers run out before every extra is covered, there is no price and null is
        // returned. With no extras, the plan price comes back unchanged.
        return cubierto >= extras ? precio : null;
    }

    /// <summary>Igual que el de arriba pero con el número de equipos elegido. Si no pasa de los
    /// que trae el plan, o no hay precio para ese número, queda el precio del plan.</summary>
    public static (string Grande, string Unidad, string? Detalle) Precio(
        PlanCatalogo p, string periodo, int equipos)
    {
        // Free plans, counts within the included devices, and counts with no price all fall back
        // to the plain plan price.
        if (!p.DePago || equipos <= p.LimiteEquipos
            || PrecioMensualConEquipos(p, equipos) is not decimal mensual)
            return Precio(p, periodo);
        string equiposTxt = $"{equipos} equipos";
        if (periodo == "anual")
        {
            // The annual price keeps the plan's own annual-to-monthly ratio, and uses 10 when the
            // monthly price is 0. Example: $10/$100 gives a ratio of 10, so $15.50 a month with
            // extras becomes $155.00 a year, shown as $12.92 a month.
            decimal ratio = p.PrecioMensualUsd > 0 ? p.PrecioAnualUsd / p.PrecioMensualUsd : 10;
            decimal anual = Math.Round(mensual * ratio, 2, MidpointRounding.AwayFromZero);
            return (Dinero(anual), "al año", $"{equiposTxt} · {Dinero(Math.Round(anual / 12, 2, MidpointRounding.AwayFromZero))} al mes");
        }
        return (Dinero(mensual), "al mes", $"Con {equiposTxt}");
    }

    /// <summary>Cómo se cuenta eso mismo en forma corta, para debajo del número de equipos.</summary>
    public static string TextoEquipos(PlanCatalogo p, int equipos) =>
        (equipos == 1 ? "1 equipo" : $"{equipos} equipos")
        + (PrecioMensualConEquipos(p, equipos) is decimal precio ? $" · {Dinero(precio)} al mes" : "");

    /// <summary>
    /// Invariant culture keeps the decimal separator a point whatever the system language.
    /// </summary>
    private static string Dinero(decimal v) => "$" + v.ToString("0.00", CultureInfo.InvariantCulture);

    private static string Limpiar(string? s, int maximo)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var limpio = new string(s.Where(c => !char.IsControl(c)).ToArray());
        // Cuts without an ellipsis and trims after cutting, so the result can be shorter than
        // maximo.
        return limpio.Length <= maximo ? limpio.Trim() : limpio[..maximo].Trim();
    }
}
