namespace SysaDex.Gui.Auth;

/// <summary>
/// Dónde está el backend: la variable de entorno <c>SYSADEX_URL_BACKEND</c> o, sin ella (o si no
/// es una dirección absoluta), <c>http://localhost:5080/</c>, donde escucha el stand-in
/// ServidorSimulado.
/// </summary>
public static class ConfiguracionBackend
{
    public const string VariableDeEntorno = "SYSADEX_URL_BACKEND";

    public const string UrlPorDefecto = "http://localhost:5080/";

    public static Uri ObtenerUrlBase()
    {
        var valor = Environment.GetEnvironmentVariable(VariableDeEntorno);
        // A null, empty or relative value fails TryCreate and falls back to UrlPorDefecto. The
        // variable is read again on every call.
        return Uri.TryCreate(valor, UriKind.Absolute, out var url) ? url : new Uri(UrlPorDefecto);
    }
}
