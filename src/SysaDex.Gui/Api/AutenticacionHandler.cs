using System.Net.Http;
using System.Net.Http.Headers;

namespace SysaDex.Gui.Api;

/// <summary>
/// Pone en cada petición la cabecera <c>Authorization: Bearer</c> con el access token vigente de
/// <see cref="TokenAlmacenado"/>, leído en cada envío porque la renovación de la sesión lo
/// reemplaza. Detrás va <see cref="ReintentoHandler"/>, que repite una vez lo repetible cuando el
/// backend no responde.
/// </summary>
public sealed class AutenticacionHandler : DelegatingHandler
{
    private readonly TokenAlmacenado _token;

    public AutenticacionHandler(TokenAlmacenado token)
    {
        _token = token;
        // The retry handler sits after this one, so a repeated request already carries the
        // Authorization header set here. A delegating handler with no inner handler would throw on
        // its first send.
        InnerHandler = new ReintentoHandler();
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // With no token, the request goes out without Authorization rather than with an empty
        // Bearer value.
        var accessToken = _token.AccessToken;
        if (!string.IsNullOrEmpty(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        return base.SendAsync(request, cancellationToken);
    }
}
