/*
 * Attaches a bearer token from OAuthService to an outgoing request and sends it through one
 * HttpClient, which is created here when none is supplied.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace VirtualToken.Desktop;

internal sealed class AuthenticatedHttpClient
{
    private readonly HttpClient _httpClient;
    private readonly OAuthService _oauthService;

    public AuthenticatedHttpClient(OAuthService oauthService, HttpClient? httpClient = null)
    {
        _oauthService = oauthService;
        _httpClient = httpClient ?? new HttpClient();
    }

    public async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        // A token is requested for every send, and any Authorization header already on the request
        // is replaced.
        var accessToken = await _oauthService.GetValidAccessTokenAsync(log, cancellationToken);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await _httpClient.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Also returns the token that was sent, so a caller can log a shortened form of that exact
    /// credential; the caller owns and must dispose the response.
    /// </summary>
    public async Task<(HttpResponseMessage Response, string AccessToken)> SendWithAccessTokenAsync(
        HttpRequestMessage request,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        var accessToken = await _oauthService.GetValidAccessTokenAsync(log, cancellationToken);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var response = await _httpClient.SendAsync(request, cancellationToken);
        return (response, accessToken);
    }
}
