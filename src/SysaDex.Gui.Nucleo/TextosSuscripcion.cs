using System;
using System.Globalization;
using System.Linq;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Texto de las pantallas de suscripción, como funciones puras sobre
/// <see cref="SuscripcionActualizada"/> (de la que ya se quitaron el token y el secreto).
/// Por presentación para que se prueben sin WPF; en vivo la lee
/// <c>PestañaSuscripcion</c>, que solo pinta lo que esto produce.
/// </summary>
public static class TextosSuscripcion
{
    /// <summary>
    /// The exact period strings the backend uses. PeriodoValido, LineaTarjeta and
    /// PasoAMensualPedido compare against them.
    /// </summary>
    public const string PeriodoMensual = "mensual";
    public const string PeriodoAnual = "anual";

    /// <summary>
    /// The only two destinations DestinoValido accepts.
    /// </summary>
    public const string DestinoActualizarPago = "actualizar";
    public const string DestinoFacturas = "facturas";

    /// <summary>Un periodo anual dura más de esto; uno mensual, no.</summary>
    public const int DiasPeriodoAnualMinimo = 40;

    /// <summary>Color de la píldora. El de la xaml lo elige el llamador, para no acoplar esto a WPF.</summary>
    public enum Tono
    {
        Bien,
        Aviso,
        Mal,
        Neutro,
    }

    /// <summary>Texto y color de la píldora del estado.</summary>
    public static (string Texto, Tono Tono) Pildora(SuscripcionActualizada e)
    {
        // Any situation not listed here, null included, shows a neutral "Desconocido".
        switch (e.Situacion)
        {
            case "prueba_sin_iniciar":
                return ("Prueba sin iniciar", Tono.Neutro);
            case "prueba_activa":
                return ("Prueba activa", Tono.Bien);
            case "prueba_vencida":
                return ("Prueba terminada", Tono.Mal);
            case "activa":
                return ("Activa", Tono.Bien);
            case "pago_suspendido":
                return ("Pago pendiente", Tono.Mal);
            case "cancelada_vigente":
                return ("Sin renovación", Tono.Aviso);
            case "cancelada":
                return ("Terminada", Tono.Mal);
            case "sin_plan":
                return ("Sin plan", Tono.Neutro);
            default:
                return ("Desconocido", Tono.Neutro);
        }
    }

    /// <summary>El titular de arriba.</summary>
    public static string Titulo(SuscripcionActualizada e) => e.Situacion switch
    {
        "sin_plan" => "Todavía no tienes un plan",
        "prueba_sin_iniciar" or "prueba_activa" or "prueba_vencida" => "Prueba gratuita",
        "activa" or "pago_suspendido" or "cancelada_vigente" or "cancelada"
            => "Plan " + Limpiar(e.Plan, DiasPeriodoAnualMinimo),
        _ => "Suscripción",
    };

    /// <summary>La frase de abajo, la que lleva la información que importa.</summary>
    public static string Detalle(SuscripcionActualizada e)
    {
        switch (e.Situacion)
        {
            case "sin_plan":
                return "Elige cómo empezar: una prueba gratuita de 10 días o un plan de pago.";
            case "prueba_sin_iniciar":
                return "Tus 10 días de prueba empiezan cuando vincules tu primer equipo.";
            case "prueba_activa":
                // Without a day count, the generic sentence is used.
                return e.DiasRestantes is { } d
                    ? $"{(d == 1 ? "Te queda 1 día" : $"Te quedan {d} días")} de prueba con protección completa."
                    : "Tu prueba está activa.";
            case "prueba_vencida":
                return "Tu prueba terminó: SysaDex sigue en Modo Básico (escaneo manual). "
                    + "Contrata un plan para recuperar la protección en tiempo real.";
            // CambioPedido is appended as is, because it already starts with a space when it is
            // not empty. Unknown situations give "".
            case "activa":
                return "Protección completa."
                    + (e.ExpiraEn is { } r0 ? " Se renueva el " + FechaLarga(r0) + "." : "")
                    + CambioPedido(e);
            case "pago_suspendido":
                return "El último pago no se pudo cobrar. Mientras tanto SysaDex sigue en Modo Básico "
                    + "(escaneo manual). Se reactiva solo cuando el pago se recupere.";
            case "cancelada_vigente":
                return "El cobro automático está desactivado."
                    + (e.ExpiraEn is { } fin ? " Tu protección completa sigue hasta el " + FechaLarga(fin) + "." : "");
            case "cancelada":
                return "Tu suscripción terminó: SysaDex sigue en Modo Básico (escaneo manual). "
                    + "Contrata un plan para recuperar la protección en tiempo real.";
            default:
                return "";
        }
    }

    /// <summary>
    /// Si ofrece comprar o cambiar un plan. No en un plan activo, ni con pagos caídos:
    /// a un plan activo no se le puede abrir otra compra (409), así que el botón no le
    /// ofrece comprar otro; pero sí oferta menor se compone con el plan activo, y el
    /// servidor decide qué toca (mudanza programada, subida con cobro, o ya pagada).
    /// </summary>
    public static bool PuedeContratar(SuscripcionActualizada e)
        => e.Error == null && e.Situacion is "sin_plan" or "prueba_sin_iniciar" or "prueba_activa" or "prueba_vencida" or "cancelada";

    /// <summary>
    /// Si aún puede empezar la prueba: sin plan y quedando con qué empezar. La ausencia
    /// de la oferta correspondiente en la lista manda sobre cualquier elección, para no
    /// pedirle a nadie una elección que el servidor va a rechazar.
    /// </summary>
    public static bool PuedeEmpezarPrueba(SuscripcionActualizada e)
        => e.Error == null && e.Situacion == "sin_plan" && e.Planes.Any(p => p is { DePago: false, Disponible: true });

    /// <summary>Si tiene método de pago y si el cobro automático está activo.</summary>
    public static (bool TienePago, bool Activo, bool Visible) Cobro(SuscripcionActualizada e)
    {
        // After a failed fetch, nothing about billing is shown. pago_suspendido keeps a payment
        // method but hides the switch, in line with DescripcionCobro saying it cannot be changed
        // then.
        if (e.Error != null) return (false, false, false);
        return e.Situacion switch
        {
            "activa" => (true, true, true),
            "cancelada_vigente" => (true, false, true),
            "pago_suspendido" => (true, false, false),
            _ => (false, false, false),
        };
    }

    /// <summary>
    /// La tarjeta compacta de la pestaña Suscripción: nombre del plan y estado, en tres
    /// trozos para que cada uno se pinte con su propio color. <c>null</c> si no se puede
    /// saber o no hay plan que mostrar. La copia explicativa (el "porqué") y la acción
    /// viven en la pestaña, no aquí, para que la tarjeta se lea de un vistazo.
    /// </summary>
    public static (string Nombre, string Estado, Tono Color)? Tarjeta(SuscripcionActualizada e)
    {
        // The name is built in every situation but used only for paid ones, capped at 24
        // characters including the ellipsis.
        if (e.Error != null) return null;
        var nombre = "Plan " + Limpiar(e.Plan, 24);
        return e.Situacion switch
        {
            "sin_plan" => ("Sin plan", "Elige uno", Tono.Neutro),
            "prueba_sin_iniciar" => ("Prueba gratuita", "Sin iniciar", Tono.Neutro),
            "prueba_activa" => ("Prueba gratuita",
                e.DiasRestantes is { } d ? (d == 1 ? "Queda 1 día" : $"Quedan {d} días") : "Activa",
                Tono.Bien),
            "prueba_vencida" => ("Prueba gratuita", "Terminada", Tono.Mal),
            "activa" => (nombre, "Activo", Tono.Bien),
            "pago_suspendido" => (nombre, "Pago pendiente", Tono.Mal),
            "cancelada_vigente" => (nombre, "Sin renovación", Tono.Aviso),
            "cancelada" => (nombre, "Terminado", Tono.Mal),
            _ => null,
        };
    }

    /// <summary>
    /// El nombre del plan como una palabra, para quepa en la caja del panel pequeño de
    /// Inicio y no se corte: "Medio", "Básico", "Prueba" (la fila de abajo dice "Prueba
    /// activa"). Lo deriva de <see cref="Tarjeta"/>, para que ambos pantallas digan lo
    /// mismo de la misma situación. <c>null</c> si no se puede saber o no hay plan que
    /// mostrar. La pantalla añade el "Plan" antes ("Plan Medio").
    /// </summary>
    public static string PlanBreve(SuscripcionActualizada e)
    {
        // Strips "Plan " only when something follows it, so "Plan Medio" gives "Medio" while
        // "Prueba gratuita" and "Sin plan" come back whole. A null record or a null card gives
        // null.
        if (e == null || Tarjeta(e)?.Nombre is not { } nombre) return null;
        return nombre.StartsWith("Plan ", StringComparison.Ordinal) && nombre.Length > 5
            ? nombre.Substring(5)
            : nombre;
    }

    /// <summary>
    /// La segunda línea de la misma tarjeta (debajo del panel que marca Inicio): el cupo
    /// en uso, "2 / 4", alineado bajo el nombre del plan. Lo pone algo distinto de la
    /// línea larga de <see cref="CupoEnUso"/> ("2 de 4 equipos en uso"), que en esa caja de
    /// Inicio se cortaba en "equipos y". <c>null</c> si no hay nada que mostrar.
    /// </summary>
    public static string EquiposDelCupo(SuscripcionActualizada e)
    {
        // Needs a positive limit; a failed fetch or a limit of 0 or less shows nothing. Example: 2
        // linked out of 4 gives "2 / 4".
        if (e == null || e.Error != null || e.LimiteEquipos <= 0) return null;
        return $"{e.EquiposVinculados} / {e.LimiteEquipos}";
    }

    /// <summary>
    /// Repone a este instante la cuenta atrás de la tarjeta, acotada al instante de la
    /// consulta: sin eso, dejar la pestaña abierta un rato mostraría días que ya no existen.
    /// </summary>
    public static SuscripcionActualizada AlDia(SuscripcionActualizada e, DateTime ahoraUtc)
    {
        // Only trials and cancelled plans still running count down. Any other situation, or a
        // missing expiry, returns the record untouched.
        if (e.Error != null || e.ExpiraEn is not { } expira) return e;
        if (e.Situacion != "prueba_activa" && e.Situacion != "cancelada_vigente") return e;
        // A date that is not Local is taken as UTC without conversion.
        var utc = expira.Kind == DateTimeKind.Local ? expira.ToUniversalTime() : DateTime.SpecifyKind(expira, DateTimeKind.Utc);
        var falta = utc - ahoraUtc;
        // Once the expiry has passed, the situation moves to its ended state with 0 days left.
        if (falta <= TimeSpan.Zero)
            return e with
            {
                Situacion = e.Situacion == "prueba_activa" ? "prueba_vencida" : "cancelada",
                DiasRestantes = 0,
            };
        // Rounded up, so any part of a day counts: 1.2 days left shows 2, and the last hours show
        // 1, never 0. The same record comes back when the count did not change.
        var dias = (int)Math.Ceiling(falta.TotalDays);
        return dias == e.DiasRestantes ? e : e with { DiasRestantes = dias };
    }

    /// <summary>
    /// Una sola línea del estado de la suscripción para el hueco lateral fijo de Inicio,
    /// donde no cabe el <c>Detalle</c> entero.
    /// </summary>
    public static (string Texto, Tono Color) LineaTarjeta(
        SuscripcionActualizada e, DateTime? ahora = null)
    {
        if (e.Error != null) return ("", Tono.Neutro);
        string fecha = e.ExpiraEn.HasValue ? FechaLarga(e.ExpiraEn.Value) : null;
        switch (e.Situacion)
        {
            case "activa":
                // A pending change takes precedence over the renewal line. Its leading space is
                // trimmed and its final period removed.
                var mudanza = CambioPedido(e, ahora).Trim();
                if (mudanza.Length > 0) return (mudanza.TrimEnd('.'), Tono.Aviso);
                // An unknown period leaves just "Se renueva el" and the date.
                var periodo = e.Periodo == PeriodoAnual ? "Anual" : e.Periodo == PeriodoMensual ? "Mensual" : "";
                if (fecha == null) return (periodo, Tono.Neutro);
                return (periodo.Length > 0 ? periodo + " · se renueva el " + fecha : "Se renueva el " + fecha,
                        Tono.Neutro);
            case "prueba_activa":
                var dias = e.DiasRestantes is { } d
                    ? (d == 1 ? "Te queda 1 día de prueba" : $"Te quedan {d} días de prueba")
                    : "Prueba activa";
                // Three days or fewer left switches the line to the warning tone.
                return (dias, e.DiasRestantes is { } r && r <= 3 ? Tono.Aviso : Tono.Neutro);
            case "prueba_sin_iniciar":
                return ("Empieza al vincular tu primer equipo", Tono.Neutro);
            case "prueba_vencida":
            case "cancelada":
                return ("Modo Básico: solo escaneo manual", Tono.Mal);
            case "pago_suspendido":
                return ("Actualiza tu método de pago", Tono.Mal);
            case "cancelada_vigente":
                return (fecha == null ? "Sin renovación automática" : "Termina el " + fecha, Tono.Aviso);
            case "sin_plan":
                return ("Elige cómo empezar", Tono.Neutro);
            default:
                return ("", Tono.Neutro);
        }
    }

    /// <summary>
    /// Si el cuadro entero abre la pestaña de planes. Solo cuando todavía se puede
    /// contratar: con un plan vigente el cuadro no se traga el botón "Cambiar plan", que
    /// es el que hay que pulsar.
    /// </summary>
    public static bool TarjetaAbrePlanes(SuscripcionActualizada e) => PuedeContratar(e);

    /// <summary>
    /// El plan va por su nombre ("Medio"); aquí se dice qué tiene y cuánto está usando:
    /// "2 de 4 equipos en uso". El propio número del plan ya no se repite.
    /// </summary>
    public static string CupoEnUso(SuscripcionActualizada e)
    {
        // The singular is used only when the limit is exactly 1. A limit of 0 or less gives "".
        if (e.LimiteEquipos <= 0) return "";
        return $"{e.EquiposVinculados} de {e.LimiteEquipos} "
             + (e.LimiteEquipos == 1 ? "equipo en uso" : "equipos en uso");
    }

    /// <summary>
    /// Si puede cambiar de plan. Solo con un plan ACTIVO: al no vigente no se le ofrece
    /// aquí ni siquiera entrando por el botón de planes; ese vuelve a contratar. Un plan
    /// en pago fallido tampoco se cambia hasta que se arregle ese pago.
    /// </summary>
    public static bool PuedeCambiarDePlan(SuscripcionActualizada e)
        => e.Error == null && e.Situacion == "activa";

    /// <summary>
    /// Si hay un portal al que entrar: ahí están el método de pago y las facturas. Con un
    /// plan SIN vigente no le ofrecemos el botón de gobernar el pago (no tiene pago que
    /// gobernar; eso es lo que hay que contratar, no lo que se puede tocar); pero S tiene
    /// cliente en Billing y facturas que ver, por eso las facturas sí se ofrecen. Nunca hay
    /// método de pago que actualizar sin un plan vigente. En <c>sin_plan</c> no hay cliente
    /// en Billing: no tiene facturas y no se ofrece.
    /// </summary>
    public static bool TienePortal(SuscripcionActualizada e)
        => e.Error == null
           && e.Situacion is "activa" or "pago_suspendido" or "cancelada_vigente" or "cancelada";

    /// <summary>
    /// Si <paramref name="destino"/> es uno de los dos que entiende el backend. Las facturas
    /// entran en Stripe por el portal de clientes y el método de pago por el de actualizar
    /// el pago; cualquier otra cosa se rechaza aquí antes de pedirle nada al servidor.
    /// </summary>
    public static bool DestinoValido(string destino)
        => destino is DestinoActualizarPago or DestinoFacturas;

    /// <summary>
    /// La tarjeta de cobro, de confianza o <c>""</c> si no se entiende. Los dos trozos viven
    /// en el canal sin fijar y el navegador envía la mirada a la cadena entera: "Visa •••• ada"
    /// se colaría otro canal dentro. Por eso no se reconstruye texto libre: la marca sale de
    /// una lista de confianza y los cuatro dígitos de la cola se vuelven a escribir idénticos
    /// —cuatro dígitos no pueden llevar '<' ni comillas—, con lo que la cod del canal no puede
    /// llegar a pintarse aunque el servidor mienta.
    /// </summary>
    public static string Tarjeta(string marca, string ultimos4)
    {
        // The brand must be 1 to 20 ASCII letters or spaces, and the last digits exactly four
        // ASCII digits. Anything else gives "" rather than passing server text through.
        if (string.IsNullOrEmpty(marca) || marca.Length > 20
            || !marca.All(c => char.IsAsciiLetter(c) || c == ' '))
            return "";
        if (ultimos4 == null || ultimos4.Length != 4 || !ultimos4.All(char.IsAsciiDigit))
            return "";
        var m = marca.Trim();
        // Example: "VISA" and "1234" give "Visa •••• 1234".
        return char.ToUpperInvariant(m[0])
            + m.Substring(1).ToLowerInvariant()
            + " •••• "
            + ultimos4;
    }

    /// <summary>Qué está pasando con el cobro, en una frase de arriba.</summary>
    public static string DescripcionCobro(SuscripcionActualizada e) => e.Situacion switch
    {
        "activa" =>
            "Se cobra solo al terminar cada periodo. Si lo desactivas, conservas la protección "
            + "completa hasta el final del periodo ya pagado y no se vuelve a cobrar.",
        "cancelada_vigente" =>
            "Si lo reactivas, se vuelve a cobrar al terminar el periodo y no pierdes la protección.",
        "pago_suspendido" =>
            "No se puede cambiar mientras el pago tenga un problema. Actualiza tu método de pago o "
            + "escríbenos desde Ayuda → Soporte.",
        _ => "",
    };

    /// <summary>El cupo en uso, en un trozo aparte: la barra pinta los equipos, no la frase.</summary>
    public static string Cupo(SuscripcionActualizada e)
        => e.LimiteEquipos <= 0 ? "" : $"{e.EquiposVinculados} de {e.LimiteEquipos}";

    /// <summary>
    /// La fracción de equipos en uso, para la barra de color del cupo: las mismas
    /// <c>con</c>/<c>límite</c> que la línea "X de Y", ya acotadas a [0, 1]. Las lee
    /// la ventana en vivo; se prueba aparte para no poder desajustarse de ella.
    /// </summary>
    public static double CupoFraccion(SuscripcionActualizada e)
        => e.EquiposVinculados == 0 || e.LimiteEquipos <= 0 ? 0
            : Math.Clamp((double)e.EquiposVinculados / e.LimiteEquipos, 0, 1);

    /// <summary>Precio del plan en mensual. Invariante: siempre punto decimal.</summary>
    public static string PrecioMensual(PlanCatalogo p)
        => "$" + p.PrecioMensualUsd.ToString("0.00", CultureInfo.InvariantCulture) + " al mes";

    /// <summary>Precio del plan en anual.</summary>
    public static string PrecioAnual(PlanCatalogo p)
        => "$" + p.PrecioAnualUsd.ToString("0.00", CultureInfo.InvariantCulture) + " al año";

    /// <summary>
    /// Si el plan activo ya figura en mensual pero a lo pagado le queda más de
    /// <see cref="DiasPeriodoAnualMinimo"/> días: un periodo así solo puede ser anual, así
    /// que el paso a mensual está pedido y llegará cuando termine lo pagado. Con un cambio
    /// de plan ya programado manda ese.
    /// </summary>
    public static bool PasoAMensualPedido(SuscripcionActualizada e, DateTime? ahora = null)
        => e is { Error: null, Situacion: "activa", Periodo: PeriodoMensual }
           && e.PlanProgramado.Length == 0
           && e.ExpiraEn is { } expira
           && (expira.Kind == DateTimeKind.Local ? expira.ToUniversalTime() : expira)
              - (ahora ?? DateTime.UtcNow) > TimeSpan.FromDays(DiasPeriodoAnualMinimo);

    /// <summary>
    /// Si hay un cambio pedido que comunicar: bien el que ya está anotado, bien el
    /// paso a mensual que se pedirá al confirmar el cambio de plan.
    /// </summary>
    public static bool HayCambioPedido(SuscripcionActualizada e, DateTime? ahora = null)
        => e.PlanProgramado.Length > 0 || PasoAMensualPedido(e, ahora);

    /// <summary>
    /// El cambio anotado en una frase para el detalle de la suscripción: "…, a partir del
    /// 18 sep". Sea mudanza de plan, de equipos o el paso a mensual, la MISMA frase de las
    /// dos pantallas; apoya sobre lo que diga el servidor para no contradecirle, y si no
    /// hay uno que mandar cae en la compuesta. "" si no hay cambio ninguno.
    /// </summary>
    public static string CambioPedido(SuscripcionActualizada e, DateTime? ahora = null)
    {
        // The scheduled plan name is capped at 40 characters, ellipsis included.
        var programado = Limpiar(e.PlanProgramado, DiasPeriodoAnualMinimo);
        // With nothing scheduled, the only possible change is the pending switch to monthly, dated
        // at the expiry. Otherwise the result is "".
        if (programado.Length == 0)
            return PasoAMensualPedido(e, ahora) && e.ExpiraEn is { } expiraMes
                ? " Pasarás a pago mensual el " + FechaLarga(expiraMes) + "."
                : "";
        // Es plan o es un aviso anterior al plan solo; y si solo cambian los equipos, se
        // dice a qué plan: la frase sola dejaba caer "a Medio" y se leía sin plan.
        var pedido = string.Equals(programado, e.Plan, StringComparison.Ordinal)
                && e.EquiposProgramados > 0
            ? e.EquiposProgramados == 1 ? "1 equipo" : $"{e.EquiposProgramados} equipos"
            : programado + (e.EquiposProgramados > 0
                ? e.EquiposProgramados == 1 ? " con 1 equipo" : $" con {e.EquiposProgramados} equipos"
                : "");
        // When the scheduled plan equals the current one, only the device count is named ("Pasarás
        // a 3 equipos …"). For another plan X it reads "Pasarás a X con 1 equipo …". Without an
        // expiry, the date is replaced by "al terminar el periodo pagado". The leading space lets
        // callers append it to a sentence.
        return e.ExpiraEn is { } expira
            ? $" Pasarás a {pedido} el {FechaLarga(expira)}."
            : " Pasarás a " + pedido + " al terminar el periodo pagado.";
    }

    /// <summary>
    /// La pregunta de confirmación del CAMBIO de plan o de equipos: el mensaje del servidor,
    /// con su fecha en hora local y no en UTC, que es lo que dice la app en el resto de los
    /// sitios. En una <b>subida</b> se añade el aproximado del cobro; con PayPal, que el
    /// cambio se termina en el portal de pagos.
    /// </summary>
    public static string ConfirmacionCambio(
        string tipo, string mensajeServidor, decimal? estimadoUsd, bool paypal,
        DateTime? expiraEn = null)
    {
        // The server message is capped at 400 characters and cleaned of control characters before
        // its UTC date is swapped for the local one.
        var texto = FechaEnHoraLocal(Limpiar(mensajeServidor, 400), expiraEn);
        // Only an upgrade with a positive estimate mentions a charge. The amount always uses a
        // point as decimal separator.
        if (tipo == "subida" && estimadoUsd is { } estimado && estimado > 0)
            texto += " Se cobrará ahora aproximadamente $" + estimado.ToString("0.00", CultureInfo.InvariantCulture)
                   + "; la cifra exacta te la muestra la factura.";
        if (paypal)
            texto += " Como pagas con PayPal, el cambio se termina en el portal de pagos, que se abrirá en tu navegador.";
        return texto + " ¿Continuar?";
    }

    /// <summary>Cambia su fecha UTC (dd/MM/yyyy) de un texto por la misma en hora local.</summary>
    public static string FechaEnHoraLocal(string texto, DateTime? expiraEn)
    {
        // Without an expiry, or with empty text, nothing changes.
        if (expiraEn is not { } expira || texto.Length == 0) return texto;
        // Unspecified dates are taken as UTC, as in AlDia.
        var utc = expira.Kind == DateTimeKind.Local
            ? expira.ToUniversalTime()
            : DateTime.SpecifyKind(expira, DateTimeKind.Utc);
        var fechaUtc = utc.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        // Only the exact dd/MM/yyyy form of the expiry's UTC day is replaced. Other dates in the
        // text are left alone.
        return texto.Replace(fechaUtc, FechaLarga(utc), StringComparison.Ordinal);
    }

    /// <summary>
    /// Qué dice el botón de confirmar el cambio. Una subida cambia ya y se paga hoy; anular
    /// una bajada deja el plan actual; cualquier otro cambio queda programado.
    /// </summary>
    public static string BotonCambio(string tipo) => tipo switch
    {
        "subida" => "Cambiar y pagar",
        "anular_bajada" => "Quedarme en mi plan",
        _ => "Programar el cambio",
    };

    /// <summary>Si el texto es de uno de los dos periodos que entiende el backend.</summary>
    public static bool PeriodoValido(string periodo)
        => periodo == PeriodoMensual || periodo == PeriodoAnual;

    /// <summary>La fecha larga y en hora local: "10 ago 2026". Única para todas las vistas.</summary>
    public static string FechaLarga(DateTime fecha)
    {
        // Only UTC values are converted. Local and Unspecified are shown as they are. The month
        // abbreviations are fixed Spanish text, independent of the system culture.
        var local = fecha.Kind == DateTimeKind.Utc ? fecha.ToLocalTime() : fecha;
        string[] meses = { "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic" };
        return $"{local.Day} {meses[local.Month - 1]} {local.Year.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// El texto llega de un servidor y cae en la interfaz. Sin caracteres de control (no
    /// los quiere ni la lectura ni el registro).
    /// </summary>
    private static string Limpiar(string s, int maximo)
    {
        // Null or empty gives "". Longer text keeps maximo - 1 characters plus "…", so the result
        // is never longer than maximo: with maximo 40, a 45-character name becomes 39 characters
        // and the ellipsis.
        if (string.IsNullOrEmpty(s)) return "";
        var limpio = new string(s.Where(c => !char.IsControl(c)).ToArray());
        return limpio.Length <= maximo ? limpio : limpio[..(maximo - 1)] + "…";
    }
}
