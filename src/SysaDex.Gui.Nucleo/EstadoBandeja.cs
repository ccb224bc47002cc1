namespace SysaDex.Gui.Nucleo;

/// <summary>Las cuatro apariencias de la bandeja del sistema: lo único que el usuario ve de un vistazo.</summary>
public enum IconoBandeja
{
    Protegido,
    /// <summary>Hay algo que revisar: virus encontrado, espera por cuarentena o por reinicio.</summary>
    Alerta,
    /// <summary>La protección quedó desactivada por decisión del usuario (pausa temporal, no un error).</summary>
    Pausado,
    /// <summary>El Agente no responde por el canal local.</summary>
    SinServicio,
}

/// <summary>
/// Un elemento del menú, en datos y no en tipos de la GUI, para poder comprobarlo sin arrancar WPF.
/// Un elemento con <see cref="Id"/> nulo y <see cref="Texto"/> vacío es un separador.
/// </summary>
public sealed record ElementoMenuBandeja(IdMenuBandeja? Id, string Texto, bool Habilitado = true, bool Marcado = false);

/// <summary>
/// El estado de la app en la bandeja del sistema — todo lo comprobable sin WPF vive aquí; el adaptador que
/// toca el icono y el menú reales va en la GUI.
///
/// Un virus encontrado o algo esperando por reinicio cuenta como alerta igual que en el panel: el que
/// únicamente mira el tray no merece pasar inadvertido más que el que abre la ventana.
/// </summary>
public static class EstadoBandeja
{
    /// <summary>Límite duro de Shell_NotifyIcon: por encima de 127 caracteres la tooltip se rechaza en silencio.</summary>
    public const int LimiteTooltip = 127;

    public const string TituloAviso = "SysaDex sigue protegiendo tu equipo";
    public const string TextoAviso = "Cerraste la ventana, pero SysaDex sigue activo junto al reloj (bandeja del sistema). Haz clic en su icono para abrirlo.";

    /// <summary>
    /// Priority: no agent connection beats paused, and paused beats alert. A null or Desconocido
    /// shield gives Protegido, just as Ok does.
    /// </summary>
    public static IconoBandeja Calcular(bool agenteConectado, bool proteccionDesactivada, EstadoEscudo? escudo)
    {
        if (!agenteConectado) return IconoBandeja.SinServicio;
        if (proteccionDesactivada) return IconoBandeja.Pausado;
        return escudo is EstadoEscudo.Amenaza or EstadoEscudo.Advertencia
            ? IconoBandeja.Alerta
            : IconoBandeja.Protegido;
    }

    /// <summary>
    /// Estación: sin conexión → SinServicio; protección desactivada → Pausado; si no, su tray refleja su
    /// OPERACIÓN: operando bien → Protegido, y si no → Alerta. null si el snapshot aún no llegó.
    /// </summary>
    public static IconoBandeja? CalcularEstacion(EstadoAgenteActualizado? agente)
    {
        if (agente is null) return null;
        if (!agente.Conectado) return IconoBandeja.SinServicio;
        if (agente.ProteccionDesactivada is true) return IconoBandeja.Pausado;
        // Pending detections are not passed in, so they never change the station tray. Any level
        // other than Ok shows Alerta, for example a missing file monitor or no backend session.
        return EstadoInicio.CalcularEstacion(agente, null, null).Nivel == NivelEscudo.Ok
            ? IconoBandeja.Protegido : IconoBandeja.Alerta;
    }

    public static string Texto(IconoBandeja icono) => icono switch
    {
        IconoBandeja.Protegido => "Protegido",
        IconoBandeja.Alerta => "Requiere tu atención",
        IconoBandeja.Pausado => "Protección desactivada temporalmente",
        _ => "Sin conexión con el servicio de protección",
    };

    /// <summary>
    /// The longest state text gives 52 characters here, well below LimiteTooltip.
    /// </summary>
    public static string Tooltip(IconoBandeja icono) => "SysaDex — " + Texto(icono);

    /// <summary>
    /// Tooltip del tray: el estado normal, pero reemplazado por el progreso del escaneo en curso cuando
    /// lo hay (igual que la barra viva de la ventana), priorizándolo por encima de Protegido. Si el
    /// escaneo no pudo iniciar o ya terminó, cae al tooltip normal. El total se omite mientras no se
    /// conoce por la misma regla de la barra: nunca porcentaje inventado.
    /// </summary>
    public static string Tooltip(IconoBandeja icono, AvanceEscaneo? avance)
    {
        // A finished scan, or one that failed to start, falls back to the plain state tooltip.
        if (avance is null || !avance.EnCurso) return Tooltip(icono);
        if (avance.Fase == FaseEscaneoManual.Contando) return "SysaDex — Escaneo: contando archivos…";
        if (!avance.TotalConocido)
        {
            // Sin total conocido, "0 de 0" sería ilegible: se muestran solo los revisados, en singular o plural.
            var revisados = Math.Max(0L, avance.Revisados);
            return revisados == 1 ? "SysaDex — Escaneando… 1 archivo revisado"
                : $"SysaDex — Escaneando… {revisados} archivos revisados";
        }
        // Total never drops below the checked count. With Total 100 and Revisados 120 the text
        // reads "120 de 120".
        var total = Math.Max(avance.Total, Math.Max(0L, avance.Revisados));
        return $"SysaDex — Escaneando… {TextosEscaneo.Porcentaje(avance)} % ({Math.Max(0L, avance.Revisados)} de {total})";
    }

    /// <summary>
    /// Qué hace la X de la ventana. "Salir" cierra de verdad — y el adaptador tiene que dejar pasar el
    /// cierre también cuando el sistema se está apagando o cerrando sesión, para no atrasar el apagado
    /// por una ventana que ni se veía.
    /// </summary>
    public static AccionAlCerrar AlCerrar(AlCerrarVentana preferencia, bool saliendo) =>
        preferencia == AlCerrarVentana.Salir || saliendo ? AccionAlCerrar.Cerrar : AccionAlCerrar.Ocultar;

    /// <summary>
    /// Menú del icono de la bandeja. <paramref name="detecciones"/> pone el conteo en la entrada de
    /// Cuarentena; <paramref name="escaneando"/> reemplaza el texto del escaneo y lo deshabilita mientras
    /// hay uno en curso.
    /// </summary>
    public static IReadOnlyList<ElementoMenuBandeja> Menu(IconoBandeja icono, AlCerrarVentana preferencia, int detecciones = 0, bool escaneando = false) =>
    [
        new ElementoMenuBandeja(IdMenuBandeja.Abrir, "Abrir SysaDex"),
        new ElementoMenuBandeja(IdMenuBandeja.Estado, "Estado: " + Texto(icono), Habilitado: false),
        new ElementoMenuBandeja(null, ""),
        new ElementoMenuBandeja(IdMenuBandeja.EscanearCarpeta, escaneando ? "Escaneo en curso…" : "Escanear una carpeta…", Habilitado: !escaneando),
        new ElementoMenuBandeja(IdMenuBandeja.AbrirCuarentena, detecciones > 0 ? $"Abrir Cuarentena ({detecciones})" : "Abrir Cuarentena"),
        new ElementoMenuBandeja(null, ""),
        new ElementoMenuBandeja(IdMenuBandeja.SeguirEnBandeja, "Seguir en la bandeja al cerrar la ventana", Marcado: preferencia == AlCerrarVentana.SeguirEnBandeja),
        new ElementoMenuBandeja(null, ""),
        new ElementoMenuBandeja(IdMenuBandeja.Salir, "Salir de SysaDex (la protección sigue activa)"),
    ];
}

/// <summary>
/// Menú de la estación: los ítems que le aplican cuando no es Principal. «Escanear carpeta» no aparece
/// y «Abrir Cuarentena» va sin conteo.
/// </summary>
public static class MenuDeEstacion
{
    /// <summary>
    /// Same layout as EstadoBandeja.Menu without the scan entry; the quarantine entry never carries
    /// a count.
    /// </summary>
    public static IReadOnlyList<ElementoMenuBandeja> Crear(IconoBandeja icono, AlCerrarVentana preferencia) =>
    [
        new ElementoMenuBandeja(IdMenuBandeja.Abrir, "Abrir SysaDex"),
        new ElementoMenuBandeja(IdMenuBandeja.Estado, "Estado: " + EstadoBandeja.Texto(icono), Habilitado: false),
        new ElementoMenuBandeja(null, ""),
        new ElementoMenuBandeja(IdMenuBandeja.AbrirCuarentena, "Abrir Cuarentena"),
        new ElementoMenuBandeja(null, ""),
        new ElementoMenuBandeja(IdMenuBandeja.SeguirEnBandeja, "Seguir en la bandeja al cerrar la ventana", Marcado: preferencia == AlCerrarVentana.SeguirEnBandeja),
        new ElementoMenuBandeja(null, ""),
        new ElementoMenuBandeja(IdMenuBandeja.Salir, "Salir de SysaDex (la protección sigue activa)"),
    ];
}
