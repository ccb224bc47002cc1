namespace SysaDex.Gui.Nucleo;

/// <summary>
/// DiasRestantes and ExpiraEn are nullable and may be absent. Every field after Error has a default
/// (empty string, zero or false), so senders can pass only the earlier fields. The same holds for
/// Equipos = 0 in SolicitarCambiarPlan. Error is nullable in the state message, and Mensaje is
/// nullable in AccionSuscripcionCompletada.
/// </summary>
public sealed record SuscripcionActualizada(
    string Situacion,
    string Plan,
    int? DiasRestantes,
    DateTime? ExpiraEn,
    bool RenovacionAutomatica,
    int LimiteEquipos,
    int EquiposVinculados,
    IReadOnlyList<PlanCatalogo> Planes,
    string? Error,
    string PlanProgramado = "",
    int EquiposProgramados = 0,
    bool ExtrasALaVenta = false,
    string Periodo = "");

/// <summary>Solicita refrescar el estado de suscripción al API central.</summary>
public sealed record SolicitarEstadoSuscripcion;

/// <summary>Solicita el catálogo de planes vigente/vacante al API central.</summary>
public sealed record SolicitarVerPlanes;

/// <summary>Solicita activar la prueba del plan gratis.</summary>
public sealed record SolicitarEmpezarPrueba;

/// <summary>Solicita comprar un plan de pago al API central.</summary>
public sealed record SolicitarPagarPlan(string PlanId, string Periodo);

/// <summary>Solicitud de cambio de plan de licencia.</summary>
public sealed record SolicitarCambiarPlan(string PlanId, string Periodo, int Equipos = 0);

/// <summary>Solicita activar o desactivar el cobro automático.</summary>
public sealed record SolicitarCobroAutomatico(bool Activar);

/// <summary>Solicita abrir el portal genérico de pagos del proveedor.</summary>
public sealed record SolicitarPortalPagos(string Destino);

/// <summary>Acción de suscripción completada (prueba, compra, renovación o cobro automático).</summary>
public sealed record AccionSuscripcionCompletada(bool Exito, string? Mensaje);

/// <summary>Indica que hay una acción de suscripción en curso (muestra u oculta el indicador de gestión).</summary>
public sealed record SuscripcionEnProceso(bool Activo, string? Texto);
