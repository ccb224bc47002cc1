namespace SysaDex.Gui.Api;

/// <summary>
/// Almacén thread-safe del access token del cliente.
/// </summary>
public sealed class TokenAlmacenado
{
    /// <summary>
    /// The lock makes a token written on one thread visible to later reads elsewhere.
    /// </summary>
    private readonly object _candado = new();
    private string? _accessToken;

    /// <summary>
    /// The initial token may be null.
    /// </summary>
    public TokenAlmacenado(string? accessTokenInicial)
    {
        _accessToken = accessTokenInicial;
    }

    public string? AccessToken
    {
        get { lock (_candado) return _accessToken; }
        set { lock (_candado) _accessToken = value; }
    }
}
