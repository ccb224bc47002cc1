namespace SysaDex.Gui.Api;

/// <summary>
/// Enlaces del portal de facturación de vuelta de la API.
/// </summary>
public sealed record EnlacesPortal(string Portal, string ActualizarPago, string Tarjeta);

/// <summary>
/// Respuesta de la API ante un cambio de plan.
/// </summary>
public sealed record VistaCambioPlan(string Tipo, string Mensaje, decimal? EstimadoUsd, bool PayPal);
