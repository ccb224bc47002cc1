namespace SysaDex.Gui.Nucleo;

/// <summary>
/// La ayuda de cada sección y de los colores del escudo, pasada al lenguaje de quien compra.
/// No piden nada al agente: aquí van el rótulo de cada enlace, la cabecera de cada sección y la
/// referencia de los colores del escudo y su descripción.
/// </summary>
public static class TextosSecciones
{
    /// <summary>
    /// De compares IdModulo with ==, so the lookup is exact and case-sensitive: "Inicio" finds
    /// nothing.
    /// </summary>
    public sealed record Seccion(string IdModulo, string Icono, string Nombre, string Descripcion);

    /// <summary>Lo que encuentra al entrar en cada sección.</summary>
    public static Seccion De(string idModulo) => Todas.First(s => s.IdModulo == idModulo);

    /// <summary>
    /// De takes the first entry whose id matches, so ids must stay unique. An id missing from this
    /// list makes De throw InvalidOperationException rather than return null.
    /// </summary>
    public static IReadOnlyList<Seccion> Todas { get; } =
    [
        new("inicio", "Icono.Home", "Inicio",
            "El estado de tu protección de un vistazo y el escaneo de una carpeta."),
        new("cuarentena", "Icono.Vault", "Cuarentena",
            "Las amenazas que SysaDex encerró en este equipo: no pueden ejecutarse. Aquí también están las exclusiones."),
        new("monitor_red", "Icono.Net", "Monitor de Red",
            "Todos tus equipos, sus incidentes, las alertas de red y las solicitudes de las Estaciones."),
        new("configuracion", "Icono.Cog", "Configuración",
            "Protección, cuenta y seguridad, y las actualizaciones del programa."),
    ];

    /// <summary>Los colores del escudo, con la brocha que los pinta, su nombre y lo que
    /// quieren decir.</summary>
    public sealed record ColorEscudo(string Brocha, string Nombre, string Descripcion);

    /// <summary>
    /// Each entry holds the brush as a name string, not as a brush object, alongside its label and
    /// meaning.
    /// </summary>
    public static IReadOnlyList<ColorEscudo> Colores { get; } =
    [
        new ColorEscudo("Brocha.Exito", "Verde · Protegido",
            "Todo en orden: el agente de este equipo responde y no hay amenazas activas."),
        new ColorEscudo("Brocha.Advertencia", "Ámbar · Atención",
            "Algo necesita tu revisión: detecciones por decidir, el agente sin conexión o la protección apagada."),
        new ColorEscudo("Brocha.Amenaza", "Rojo · Amenaza activa",
            "Hay una amenaza crítica o de gravedad alta en cuarentena. Revísala en Cuarentena."),
        new ColorEscudo("Brocha.Texto.Terciario", "Gris · Sin datos",
            "Todavía no hay datos suficientes para decir cómo estás."),
    ];
}
