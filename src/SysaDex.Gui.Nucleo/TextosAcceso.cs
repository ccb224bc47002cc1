namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Los textos del acceso que no necesitan WPF, con su regla, probables a fondo
/// (<c>textos-interfaz §6</c>).
/// </summary>
public static class TextosAcceso
{
    /// <summary>Lo que manda el servidor cuando la contraseña falla.</summary>
    public const string CodigoCredencialesInvalidas = "CREDENCIALES_INVALIDAS";

    /// <summary>Fallos seguidos a partir de los cuales el mensaje avisa del bloqueo temporal.</summary>
    public const int FallosParaAvisar = 3;

    /// <summary>
    /// El tope de la racha de fallos, para que el contador no crezca sin límite.
    /// </summary>
    public const int TopeDeLaRacha = 1000;

    /// <summary>El hueco, ya acabado en punto, que le añade el texto del accesos-ui §2.1.</summary>
    public const string AvisoDeBloqueo = "Tras varios intentos fallidos la cuenta se bloquea unos minutos: puedes esperar o usar «¿Olvidaste tu contraseña?».";

    /// <summary>
    /// El mensaje de un login fallido: el del servidor, y si la contraseña es la que ha
    /// fallado y lleva tres seguidas, el hueco del bloqueo.
    /// <para>Solo cuando falla la contraseña: si falla de camino otro dato, el aviso
    /// dejaría la contraseña sin marcar y el usuario creería que ya no tiene que
    /// revisarla cuando sí.</para>
    /// </summary>
    public static string MensajeDeLoginFallido(string? mensaje, string? codigo, int fallosSeguidos)
    {
        // A null, empty or whitespace server message falls back to the generic text.
        var texto = string.IsNullOrWhiteSpace(mensaje) ? "No se pudo iniciar sesión." : mensaje;
        // The comparison is exact and case-sensitive, so a null or different code never adds the
        // warning.
        if (codigo != CodigoCredencialesInvalidas || fallosSeguidos < FallosParaAvisar)
        {
            return texto;
        }
        return texto + " " + AvisoDeBloqueo;
    }

    /// <summary>
    /// La racha de fallos tras un intento fallido, con su tope. Solo la contraseña la
    /// mide (lo mismo que el aviso): cualquier otro fallo la deja a cero.
    /// </summary>
    public static int FallosTrasIntento(int fallosAntes, string? codigo)
    {
        // Any other code, null included, restarts the streak.
        if (codigo != CodigoCredencialesInvalidas)
        {
            return 0;
        }
        // Clamping before adding one keeps the result between 1 and 1001 and avoids overflow. For
        // example, -5 gives 1, 3 gives 4, and 5000 gives 1001.
        return Math.Min(Math.Max(fallosAntes, 0), TopeDeLaRacha) + 1;
    }
}
