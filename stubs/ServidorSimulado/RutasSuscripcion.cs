// Stand-in del backend de SysaDex (no es el servidor real): suscripción, planes y cobros.
// No cobra nada: el pago solo se da por hecho cuando una prueba llama a ConfirmarCobro.
using System.Globalization;

namespace SysaDex.Simulado;

public sealed partial class ServidorSimulado
{
    private const string DominioPagos = "https://sysadex.lemonsqueezy.com";

    private static readonly Plan[] Planes =
    {
        new("Freemium", "Gratis", false, 1, 0m, 0m, "Todo durante 10 días en 1 equipo; después, Modo Básico."),
        new("Personal", "Personal", true, 3, 4.99m, 49.90m, "Protección completa para 3 equipos."),
        new("Familia", "Familia", true, 5, 7.99m, 79.90m, "Protección completa para 5 equipos."),
        new("Negocio", "Negocio", true, 10, 14.99m, 149.90m, "Protección completa para 10 equipos."),
    };

    private static Plan? PlanPorId(string id) => Planes.FirstOrDefault(x => x.Id == id);

    private static decimal AlMes(Plan plan, string periodo) => periodo == "anual" ? plan.Anual / 12m : plan.Mensual;

    private static int Limite(Cuenta c) => PlanPorId(c.Plan)?.LimiteEquipos ?? 0;

    private Respuesta? RutaSuscripcion(Peticion p) => (p.Metodo, p.Partes) switch
    {
        ("GET", ["account", "subscription"]) => Ok(SuscripcionJson(p.Cuenta)),
        ("POST", ["account", "subscription"]) => EmpezarPrueba(p),
        ("POST", ["account", "checkout"]) => Checkout(p),
        ("PUT", ["account", "subscription", "auto-renew"]) => ConReauth(p, "cambiar_cobro_automatico", () => CobroAutomatico(p)),
        ("POST", ["account", "subscription", "portal"]) => ConReauth(p, "abrir_portal_pagos", () => Portal(p.Cuenta)),
        ("POST", ["account", "subscription", "change-plan", "preview"]) => CambioDePlan(p, aplicar: false),
        ("POST", ["account", "subscription", "change-plan"]) => ConReauth(p, "cambiar_plan", () => CambioDePlan(p, aplicar: true)),
        ("GET", ["plans"]) => Ok(new
        {
            extras_a_la_venta = false,
            planes = Planes.Select(x => new
            {
                id = x.Id, nombre = x.Nombre, disponible = true, de_pago = x.DePago, limite_equipos = x.LimiteEquipos,
                precio_mensual_usd = x.Mensual, precio_anual_usd = x.Anual, resumen = x.Resumen,
                extras_maximo = 0, tramos_extra = Array.Empty<object>(),
            }).ToList(),
        }),
        _ => null,
    };

    /// <summary>Lo que el paso del tiempo cambia: la prueba vence, un periodo pagado sin renovar termina.</summary>
    private static void PonerAlDia(Cuenta c)
    {
        if (c.ExpiraEn is { } expira && expira <= Ahora)
        {
            c.Situacion = c.Situacion switch
            {
                "prueba_activa" => "prueba_vencida",
                "activa" => "pago_suspendido",
                "cancelada_vigente" => "cancelada",
                var otra => otra,
            };
        }
    }

    private object SuscripcionJson(Cuenta c) => new
    {
        situacion = c.Situacion,
        plan = c.Plan,
        periodo = c.Periodo,
        dias_restantes = c.ExpiraEn is { } e ? Math.Max(0, (int)Math.Ceiling((e - Ahora).TotalDays)) : (int?)null,
        expira_en = c.ExpiraEn,
        renovacion_automatica = c.Renovacion,
        limite_equipos = Limite(c),
        equipos_vinculados = _equipos.Count(x => x.Cuenta == c),
        plan_programado = c.PlanProgramado,
        equipos_programados = PlanPorId(c.PlanProgramado)?.LimiteEquipos ?? 0,
    };

    /// <summary>Elige la prueba gratuita (una vez por cuenta). Empieza a contar al vincular el primer equipo.</summary>
    private static Respuesta EmpezarPrueba(Peticion p)
    {
        var c = p.Cuenta;
        if (p.Texto("plan") != "Freemium")
            return Error(400, "PLAN_INVALIDO", "Ese plan no se puede elegir así; usa el pago.");
        if (c.PruebaUsada)
            return Error(409, "PRUEBA_YA_USADA", "Ya usaste la prueba gratuita.");
        if (c.Situacion != "sin_plan")
            return Error(409, "YA_TIENE_PLAN", "Tu cuenta ya tiene un plan.");
        c.PruebaUsada = true;
        c.Situacion = "prueba_sin_iniciar";
        c.Plan = "Freemium";
        return Ok();
    }

    /// <summary>Da el enlace de pago de un plan. La cuenta sigue sin pagar hasta que se confirme el cobro.</summary>
    private Respuesta Checkout(Peticion p)
    {
        var c = p.Cuenta;
        var plan = Planes.FirstOrDefault(x => x.Id == p.Texto("plan") && x.DePago);
        var periodo = p.Texto("periodo");
        if (plan is null || periodo is not ("mensual" or "anual"))
            return Error(400, "PLAN_INVALIDO", "Elige un plan de pago y un periodo válidos.");
        if (c.Situacion is "activa" or "cancelada_vigente")
            return Error(409, "YA_SUSCRITO", "Ya tienes un plan de pago: usa «Cambiar de plan».");
        c.CobroPendiente = new Cobro(Guid.NewGuid().ToString("N"), plan.Id, periodo, Alta: true);
        var url = $"{DominioPagos}/checkout/buy/{c.CobroPendiente.Id}";
        Escribir($"[cobro] enlace de pago para {c.Correo}: {url} (sin pagar hasta que se confirme)");
        return Ok(new { url });
    }

    private static Respuesta CobroAutomatico(Peticion p)
    {
        var c = p.Cuenta;
        var activo = p.Si("activo");
        if (c.Situacion == "activa" && !activo)
            c.Situacion = "cancelada_vigente";
        else if (c.Situacion == "cancelada_vigente" && activo)
            c.Situacion = "activa";
        else
            return Error(409, "COBRO_NO_CAMBIABLE", "El cobro automático no se puede cambiar ahora.");
        c.Renovacion = activo;
        return Ok();
    }

    private static Respuesta Portal(Cuenta c) => c.Situacion is "activa" or "cancelada_vigente" or "pago_suspendido"
        ? Ok(new
        {
            portal_url = $"{DominioPagos}/billing?cliente={c.Id}",
            actualizar_pago_url = $"{DominioPagos}/billing/update-payment?cliente={c.Id}",
            tarjeta_marca = "",
            tarjeta_ultimos4 = "",
        })
        : Error(409, "SIN_PORTAL", "Esta cuenta no tiene pagos que gestionar.");

    /// <summary>
    /// Calcula (y con <paramref name="aplicar"/> pide) un cambio de plan o de periodo: una subida se
    /// cobra ahora (queda pendiente de ese cobro), una bajada se programa para el fin del periodo,
    /// y volver al plan actual anula la bajada programada.
    /// </summary>
    private static Respuesta CambioDePlan(Peticion p, bool aplicar)
    {
        var c = p.Cuenta;
        if (c.Situacion != "activa")
            return Error(409, "CAMBIO_NO_PERMITIDO", "Solo se cambia de plan con una suscripción activa.");
        if (p.Entero("equipos") != 0)
            return Error(400, "EXTRAS_NO_DISPONIBLES", "Los equipos extra no están a la venta.");
        var planId = p.Texto("plan").Length > 0 ? p.Texto("plan") : c.Plan;
        var periodo = p.Texto("periodo").Length > 0 ? p.Texto("periodo") : c.Periodo;
        var nuevo = Planes.FirstOrDefault(x => x.Id == planId && x.DePago);
        var actual = PlanPorId(c.Plan)!;
        if (nuevo is null || periodo is not ("mensual" or "anual"))
            return Error(400, "PLAN_INVALIDO", "Ese plan no existe.");

        string tipo, mensaje;
        decimal? estimado = null;
        if (nuevo.Id == c.Plan && periodo == c.Periodo)
        {
            if (c.PlanProgramado.Length == 0)
                return Error(409, "MISMO_PLAN", "Ya tienes ese plan.");
            tipo = "anular_bajada";
            mensaje = $"Te quedas en el plan {actual.Nombre}: se anula el cambio programado.";
            if (aplicar) c.PlanProgramado = "";
        }
        else if (AlMes(nuevo, periodo) > AlMes(actual, c.Periodo))
        {
            tipo = "subida";
            var dias = (decimal)Math.Max(0, (c.ExpiraEn!.Value - Ahora).TotalDays);
            estimado = Math.Round((AlMes(nuevo, periodo) - AlMes(actual, c.Periodo)) * dias / 30m, 2);
            mensaje = aplicar
                ? $"Pedido enviado: tu plan pasa a {nuevo.Nombre} en cuanto se confirme el cobro."
                : $"Tu plan pasa a {nuevo.Nombre} hoy.";
            if (aplicar) c.CobroPendiente = new Cobro(Guid.NewGuid().ToString("N"), nuevo.Id, periodo, Alta: false);
        }
        else
        {
            tipo = "bajada";
            mensaje = $"Tu plan pasará a {nuevo.Nombre} el {c.ExpiraEn!.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}.";
            if (aplicar) c.PlanProgramado = nuevo.Id;
        }
        return Ok(new { accion = "", tipo, mensaje, url = "", paypal = false, estimado_ahora_usd = estimado });
    }
}
