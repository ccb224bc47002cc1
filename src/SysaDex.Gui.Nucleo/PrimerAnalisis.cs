namespace SysaDex.Gui.Nucleo;

/// <summary>
/// El aviso de primer arranque del agente dentro de su ventana: los textos de
/// la tarjeta y la decisión de mostrarla, que depende de si el agente ya hizo
/// un primer análisis y de si hay un análisis en marcha.
/// </summary>
public static class PrimerAnalisis
{
	public const string Titulo = "Primer análisis rápido";
	public const string Texto =
		"Todavía no has hecho ningún análisis en este equipo. El análisis rápido revisa los lugares " +
		"donde suele llegar lo malo y tarda pocos minutos; el completo lo puedes hacer cuando quieras " +
		"desde Inicio. Lo que encuentre queda retenido para que tú decidas qué va a cuarentena y qué " +
		"es un falso positivo; si no decides en 24 horas, pasa a cuarentena (se puede restaurar).";
	public const string TextoCorto =
		"El análisis rápido tarda pocos minutos. Lo que encuentre queda retenido y tú decides " +
		"qué es amenaza y qué un falso positivo.";
	public const string BotonDespues = "Más tarde";

	/// <summary>
	/// ¿La tarjeta del primer arranque se muestra? Solo con el agente conectado y
	/// con identidad, sin análisis activo y sin haberse descartado ya. Si el
	/// agente no informa de <c>PrimerAnalisisHecho</c>, no se muestra.
	/// </summary>
	public static bool Mostrar(EstadoAgenteActualizado agente, bool descartado)
	{
		// The dismissal flag wins over any agent state.
		if (descartado || agente is null || !agente.Conectado || agente.SinIdentidad) return false;
		// Only an explicit false shows the card; null (not reported) and true both hide it.
		if (agente.PrimerAnalisisHecho is not false) return false;
		// A missing Escaneo counts as no scan running, so only EnCurso == true hides the card.
		return agente.Escaneo?.EnCurso != true;
	}
}
