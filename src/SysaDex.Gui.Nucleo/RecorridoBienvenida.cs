using System.Windows;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Recorrido guiado de la primera vez, en puro modelo: los pasos que
/// recorre la superposición —con su módulo de destino y lo que resalta— y las decisiones
/// de arranque y colocación, sin interfaz para poder probarlo.
/// <para>Lo salta quien ya tiene cuenta o un análisis hecho (lo decide
/// <see cref="Decidir"/> con el estado que sirve el agente). Si no hay agente, se espera
/// a que responda.</para>
/// </summary>
public static class RecorridoBienvenida
{
    /// <summary>El módulo al que lleva el recorrido al terminar.</summary>
    public const string ModuloAlTerminar = "inicio";

    /// <summary>Los pasos del recorrido, en orden.</summary>
    public static IReadOnlyList<Paso> Pasos { get; } = Construir();

    /// <summary>
    /// Recorrido guiado de la primera vez: cada paso, con la sección de Inicio que
    /// explica y lo que resalta (contrato <c>textos-interfaz</c> §3). La superposición
    /// abre la sección junto a su destino, así una sola fuente cuenta la misma historia.
    /// Viven derivados de <see cref="TextosSecciones"/> (un solo escritor por sección).
    /// </summary>
    private static List<Paso> Construir()
    {
        // The home step reads its texts from ModuloAlTerminar, so changing that constant also
        // changes which section is shown here.
        var escudo = TextosSecciones.De(ModuloAlTerminar);
        var cuarentena = TextosSecciones.De("cuarentena");
        var red = TextosSecciones.De("monitor_red");
        var configuracion = TextosSecciones.De("configuracion");

        // Contador and EsElUltimo use Pasos.Count, so adding a step updates "Paso n de 7" and the
        // last step. IdModulo is null only on the identity step.
        return
        [
            new Paso("Bienvenido a SysaDex", "SysaDex vigila tu equipo en segundo plano y solo te avisa cuando algo importa. Este recorrido dura menos de un minuto.", ModuloAlTerminar),
            new Paso(escudo.Nombre, escudo.Descripcion + " El escudo cambia de color: verde, todo en orden; ámbar, algo necesita tu revisión; rojo, hay una amenaza en cuarentena.", ModuloAlTerminar, Objetivo.Escudo),
            new Paso(cuarentena.Nombre, cuarentena.Descripcion, "cuarentena", Objetivo.Menu),
            new Paso(red.Nombre, red.Descripcion, "monitor_red", Objetivo.Menu),
            new Paso(configuracion.Nombre, configuracion.Descripcion, "configuracion", Objetivo.Menu),
            new Paso("Tu protección está a salvo", "Para desactivar la protección o sacar algo de la cuarentena te pediremos confirmar tu identidad. Así nadie puede apagar SysaDex sin ti.", null, Objetivo.Estado),
            new Paso("¿Dudas?", "Todo esto y más está siempre en Ayuda. Soporte nunca te pedirá tu contraseña ni tus códigos. Para empezar, en Inicio tienes «Configura tu cuenta».", "ayuda", Objetivo.Menu)
        ];
    }

    /// <summary>«Paso 2 de 7» (el índice empieza en cero).</summary>
    public static string Contador(int indice) => $"Paso {indice + 1} de {Pasos.Count}";

    /// <summary>El primer paso no lleva «Atrás» (puro, para probarlo).</summary>
    public static bool EsElPrimero(int indice) => indice <= 0;

    /// <summary>El último paso ofrece «Empezar» y cierra la primera vez (puro).</summary>
    public static bool EsElUltimo(int indice) => indice >= Pasos.Count - 1;

    /// <summary>El texto del botón de avance: «Empezar» en el último paso (puro).</summary>
    public static string BotonSiguiente(int indice) => EsElUltimo(indice) ? "Empezar" : "Siguiente";

    /// <summary>
    /// Decide dónde pinta la tarjeta y cómo encara su apuntador, dados el área donde
    /// corre el recorrido, la tarjeta y el hueco del pantallazo donde va el
    /// protagonista (o ninguno). Puro: se prueba con áreas raras —el caso límite de una
    /// ventana más estrecha que ella, y donde no hay ningún sitio limpio, da
    /// <see cref="Lado.Centro"/>—.
    /// </summary>
    public static (Point Tarjeta, Lado Apuntador) Colocar(Rect? objetivo, Size tarjeta, Size area, double separacion = 18d, double margen = 16d)
    {
        // When the card is larger than the area, max < min, and this returns the margin.
        // Math.Clamp would throw in that case.
        double Entre(double v, double min, double max) => max < min ? min : Math.Clamp(v, min, max);

        // The centre never goes above or left of the margin, even if the card is larger than the
        // area.
        var centro = new Point(Math.Max(margen, (area.Width - tarjeta.Width) / 2), Math.Max(margen, (area.Height - tarjeta.Height) / 2));
        // A null or empty target always centres the card.
        if (objetivo is not { IsEmpty: false })
        {
            return (centro, Lado.Centro);
        }
        var hueco = objetivo.Value;

        // A media altura del protagonista o a media anchura, según dónde quepa.
        var alto = Entre(hueco.Top + hueco.Height / 2 - tarjeta.Height / 2, margen, area.Height - tarjeta.Height - margen);
        var ancho = Entre(hueco.Left + hueco.Width / 2 - tarjeta.Width / 2, margen, area.Width - tarjeta.Width - margen);
        // Sides are tried in order right, left, below, above, and the first that fits wins. For
        // example, with an area 1000 wide, a card 300 wide and the target's right edge at 600, 600
        // + 18 + 300 = 918 ≤ 984, so the card goes right. Side placements use the clamped height
        // (alto), and top or bottom placements use the clamped width (ancho).
        if (hueco.Right + separacion + tarjeta.Width <= area.Width - margen)
        {
            return (new Point(hueco.Right + separacion, alto), Lado.Derecha);
        }
        if (hueco.Left - separacion - tarjeta.Width >= margen)
        {
            return (new Point(hueco.Left - separacion - tarjeta.Width, alto), Lado.Izquierda);
        }
        if (hueco.Bottom + separacion + tarjeta.Height <= area.Height - margen)
        {
            return (new Point(ancho, hueco.Bottom + separacion), Lado.Abajo);
        }
        if (hueco.Top - separacion - tarjeta.Height >= margen)
        {
            return (new Point(ancho, hueco.Top - separacion - tarjeta.Height), Lado.Arriba);
        }
        // Protagonista ocupando casi todo: la centrada.
        return (centro, Lado.Centro);
    }

    /// <summary>
    /// Decide el arranque puro: la marca de "ya vista" manda; sin ella, el estado del
    /// agente decide, y si no hay agente no hay decisión.
    /// </summary>
    public static Decision Decidir(bool marcaExiste, EstadoAgenteActualizado? agente)
    {
        // The mark always wins, whatever the agent reports.
        if (marcaExiste)
        {
            return Decision.Nada;
        }
        // A disconnected agent counts as no answer, so the decision is postponed.
        if (agente is null || !agente.Conectado)
        {
            return Decision.Esperar;
        }
        // A null PrimerAnalisisHecho counts as not done. Having an identity alone is enough to
        // mark the tour as seen.
        if (agente.PrimerAnalisisHecho == true || !agente.SinIdentidad)
        {
            return Decision.MarcarSinMostrar;
        }
        // The tour is shown only to a connected agent with no identity and no confirmed first
        // scan.
        return Decision.Mostrar;
    }

    /// <summary>El arranque del recorrido, decidido solo con datos (probable a fondo).</summary>
    public enum Decision
    {
        /// <summary>Ya se vio antes: el recorrido no aparece.</summary>
        Nada,
        /// <summary>Aún no hay respuesta del agente: se pregunta más tarde.</summary>
        Esperar,
        /// <summary>Primera vez real: el recorrido aparece y se marca como visto.</summary>
        Mostrar,
        /// <summary>Ya tiene cuenta o análisis hecho: se da por visto sin mostrarse.</summary>
        MarcarSinMostrar
    }

    /// <summary>Hacia dónde queda la tarjeta respecto al protagonista.</summary>
    public enum Lado
    {
        /// <summary>Centrada en el área, sin apuntar a nada.</summary>
        Centro,
        /// <summary>A la derecha del protagonista.</summary>
        Derecha,
        /// <summary>A la izquierda del protagonista.</summary>
        Izquierda,
        /// <summary>Debajo del protagonista.</summary>
        Abajo,
        /// <summary>Encima del protagonista.</summary>
        Arriba
    }

    /// <summary>Lo que resalta un paso en pantalla.</summary>
    public enum Objetivo
    {
        /// <summary>Sin protagonista: solo se ven el contador y los botones.</summary>
        Ninguno,
        /// <summary>El escudo de Inicio.</summary>
        Escudo,
        /// <summary>Las entradas del menú lateral, identificadas por texto.</summary>
        Menu,
        /// <summary>El indicador de estado de la cabecera (el candado de los modales).</summary>
        Estado
    }

    /// <summary>
    /// Un paso del recorrido. <paramref name="IdModulo"/> es donde lleva su «Saber más»
    /// (null si no procede); <paramref name="Resalta"/> qué enseña el overlay en
    /// pantalla, localizado por estructura y texto, nunca por posición absoluta.
    /// </summary>
    public sealed record Paso(string Titulo, string Texto, string? IdModulo, Objetivo Resalta = Objetivo.Ninguno);
}
