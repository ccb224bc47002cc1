namespace SysaDex.Gui.Ipc;

/// <summary>Lo que la interfaz revisa del token de la sesión antes de mandarlo al agente para inscribir el equipo principal.</summary>
public static class ValidacionPrincipal
{
    /// <summary>Tope del largo del token: cabe de sobra un JWT de acceso y el pedido sigue siendo corto.</summary>
    private const int LargoMaximo = 8192;

    /// <summary>
    /// Que tenga forma de JWT: tres partes no vacías separadas por puntos, sólo con los caracteres de base64url.
    /// No dice que sea válido; eso lo decide el servidor.
    /// </summary>
    public static bool TokenPlausible(string token)
    {
        // The length cap is checked before Split, so an oversized token is never split.
        if (string.IsNullOrEmpty(token) || token.Length > LargoMaximo) return false;
        var partes = token.Split('.');
        // Split keeps empty pieces, so "a..b", a leading or trailing dot, or '=' padding all fail.
        return partes.Length == 3 &&
               partes.All(p => p.Length > 0 && p.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'));
    }
}
