using System;
using System.Linq;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Lo que le cuenta SysaDex a la usuaria cuando frena un ataque de ransomware (DESIGN_UX §8).
/// Aparte de la ventana y de la bandeja, para leerlo y probarlo sin montar nada: son textos que se enseñan
/// a mucha gente y tienen que quedar bien escritos y en el idioma correcto.
/// </summary>
public static class TextosRansomware
{
    /// <summary>
    /// Same text as TituloGlobo, but kept separate, so editing one leaves the other as it is.
    /// </summary>
    public const string Titulo = "SysaDex detuvo un posible ransomware";
    public const string BotonTerminar = "Terminar ahora";
    public const string BotonEsMio = "Es mío, reanudar";

    // Globito de la bandeja (DESIGN_UX §7 caso 5c).
    public const string TituloGlobo = "SysaDex detuvo un posible ransomware";
    public const string TextoGlobo = "Un programa se comportaba como un ransomware. Está detenido: ábrelo para decidir.";

    /// <summary>Pedir confirmación al reanudar: son muchos clics de "seguro, déjalo seguir", uno detrás de otro.</summary>
    public const string ConfirmarReanudar =
        "Vas a dejar que este programa siga y a excluirlo en este equipo. Hazlo solo si es tuyo y sabes por qué borra las copias de recuperación.";

    /// <summary>Qué intentó, en frase corta y sin `cmdline`: quien mira no tiene por qué leer terminales.</summary>
    public static string QueIntento(string orden) => orden switch
    {
        "vssadmin-delete-shadows"
        or "vssadmin-resize-shadowstorage"
        or "wmic-shadowcopy-delete"
        or "powershell-shadowcopy" =>
            "Intentó borrar las copias de recuperación de Windows (las que permiten volver atrás tus archivos).",
        "wbadmin-delete" => "Intentó borrar las copias de seguridad de Windows.",
        "bcdedit-recuperacion" => "Intentó desactivar la recuperación de Windows al arrancar.",
        "senuelo" =>
            "Modificó uno de los archivos trampa que SysaDex deja escondidos para detectar ransomware: ningún programa normal los toca.",
        "rafaga" =>
            "Empezó a cifrar tus documentos: varios en pocos segundos, uno tras otro.",
        _ => "Intentó desactivar la forma de recuperar tus archivos.",
    };

    /// <summary>
    /// `señuelo` y `rafaga`: forma de ataque que se ve en los ARCHIVOS, no en una orden.
    /// </summary>
    public static bool PorArchivos(string orden) => orden is "senuelo" or "rafaga";

    /// <summary>El aviso nuevo, en frase, eligiendo el tono según quién lo hace (DESIGN_ATAQUES §8).</summary>
    public static string Texto(GrupoSuspendido g)
    {
        // La frase cambia según quién: `qué intentó` no lleva verbo en pasado de sujeto, y pegarlo a una
        // oración con su propio sujeto deja "SysaDex detuvo un programa. Empezó a cifrar…".
        string que = QueIntento(g.Orden);

        // Señuelo / ráfaga: el texto corto del caso 5b, sin el "parece un ransomware" del heurístico.
        if (PorArchivos(g.Orden))
        {
            // Only "rafaga" adds this note. It starts with a space so it joins the previous
            // sentence.
            string nota = g.Orden == "rafaga" ? " Los que alcanzó a cifrar antes de detenerlo puede que no se abran." : "";
            return g.Responsable.Length != 0
                ? $"{que} SysaDex detuvo el programa y está esperando lo que decidas.{nota}"
                : $"{que} Lo hizo un programa de Windows (por ejemplo, un script). SysaDex lo detuvo.{nota}";
        }

        // An empty Responsable means a Windows window asked for the command, so the user is told
        // how to redo it on purpose.
        if (g.Responsable.Length == 0)
        {
            return $"{que} Lo pidió una ventana de Windows. Por si acaso, SysaDex detuvo esa orden. " +
                   "Si fuiste tú y era a propósito, pausa la protección y repítela.";
        }
        return $"{que} Es lo que suele hacer un ransomware antes de cifrar tus archivos. " +
               "SysaDex detuvo el programa y está esperando lo que decidas.";
    }

    /// <summary>Lo que ve la persona que vigila la oficina: solo lo que cambia la respuesta.</summary>
    public static string TextoEstacion(GrupoSuspendido g)
    {
        // Only an empty Responsable on a command attack reaches the line after this block. That
        // text never suggests pausing protection.
        if (g.Responsable.Length != 0 || PorArchivos(g.Orden))
            return Texto(g) + (g.Responsable.Length > 0 ? " Si es un programa de la empresa, pídele al administrador de la red que lo excluya." : " Avisa al administrador de la red.");

        // Same opening as the window case in Texto, but it points to the administrator instead of
        // telling the user to repeat the command.
        return $"{QueIntento(g.Orden)} Lo pidió una ventana de Windows. Por si acaso, SysaDex detuvo esa orden. " +
               "Si era necesaria, avisa al administrador de la red.";
    }

    /// <summary>Solo el nombre, no la ruta entera, para la pantalla de pie (se lee desde lejos).</summary>
    public static string NombrePrograma(string ruta)
    {
        if (ruta.Length == 0) return "";
        // Both separators are checked so mixed or forward-slash paths still work. LastIndexOf
        // gives -1 when the separator is absent, so i < 0 means there is no folder part.
        int i = Math.Max(ruta.LastIndexOf('\\'), ruta.LastIndexOf('/'));
        // A trailing separator returns the whole path rather than an empty name. "C:\Apps\x.exe"
        // gives i = 7 and returns "x.exe"; "C:\Apps\" comes back unchanged.
        return i < 0 || i >= ruta.Length - 1 ? ruta : ruta.Substring(i + 1);
    }

    /// <summary>"Si no decides, se cerrará solo en 4:30". Plazo en segundos.</summary>
    public static string Cuenta(long segundos)
    {
        // Zero and negative deadlines stop here, so the minutes and seconds below are never
        // negative.
        if (segundos <= 0) return "Se está cerrando…";
        // 270 gives 4:30 and 65 gives 1:05, because {s:00} pads the seconds to two digits.
        long m = segundos / 60, s = segundos % 60;
        return $"Si no decides, se cerrará solo en {m}:{s:00}.";
    }

    /// <summary>Que parezca una huella real antes de marcarla como "detectada". Campos en blanco no lo son.</summary>
    public static bool HuellaValida(string h) =>
        h.Length == 64 && h.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
