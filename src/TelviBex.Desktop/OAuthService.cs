/*
 * Runs an OIDC authorization-code sign-in with PKCE for a desktop app and keeps the resulting
 * tokens in memory. LoginAsync starts a loopback HttpListener and opens the system browser at the
 * authorization endpoint. It then waits for the single redirect that carries the code, answers the
 * browser with a styled HTML page, and trades the code plus the PKCE verifier for tokens at the
 * token endpoint. GetValidAccessTokenAsync hands out the stored access token and, once that token
 * nears expiry, refreshes it under a lock. The TokensUpdated and TokensCleared events report
 * changes to the stored set to the rest of the app.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;

namespace VirtualToken.Desktop;

internal sealed class OAuthService : IDisposable
{
    /// <summary>
    /// Upper bound on how early a token counts as expiring; IsExpiringSoon uses 20% of the token
    /// lifetime, clamped between 5 seconds and this value.
    /// </summary>
    private static readonly TimeSpan RefreshSkew = TimeSpan.FromSeconds(60);

    private readonly HttpClient _httpClient;
    private readonly OAuthOptions _options;
    /// <summary>
    /// True only when the constructor created the HttpClient itself, so Dispose leaves a
    /// caller-supplied client alone.
    /// </summary>
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Serializes refreshes so that concurrent callers holding an expiring token send one refresh
    /// request between them rather than one each.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>
    /// Current token set; null means logged out, which IsLoggedIn and the "not logged in"
    /// exceptions rely on.
    /// </summary>
    private OAuthTokenSet? _tokens;

    public OAuthService(OAuthOptions options, HttpClient? httpClient = null)
    {
        _options = options;
        _httpClient = httpClient ?? new HttpClient();
        _ownsHttpClient = httpClient is null;
    }

    public event Action<OAuthTokenSet>? TokensUpdated;
    public event Action? TokensCleared;

    public bool IsLoggedIn => _tokens is not null;
    public DateTimeOffset? ExpiresAt => _tokens?.ExpiresAt;

    /// <summary>
    /// The listener is started before the browser opens so the redirect cannot arrive with nothing
    /// listening. The verifier stays in memory for the code exchange, while only its hash goes out
    /// in the browser URL.
    /// </summary>
    public async Task<OAuthTokenSet> LoginAsync(Action<string>? log = null, CancellationToken cancellationToken = default)
    {
        var codeVerifier = PkceHelper.GenerateCodeVerifier();
        var codeChallenge = PkceHelper.GenerateCodeChallenge(codeVerifier);

        using HttpListener listener = new();
        // This prefix must match the host and port of the configured redirect URI, or the
        // browser's redirect will not reach this listener.
        listener.Prefixes.Add("http://localhost:53682/");
        listener.Start();

        // Stopping the listener on cancellation unblocks GetContextAsync, whose exception
        // WaitForAuthorizationCodeAsync turns into OperationCanceledException. Errors from Stop
        // are swallowed so the callback cannot throw into the thread that cancels the token.
        using var cancellationRegistration = cancellationToken.Register(() =>
        {
            try
            {
                listener.Stop();
            }
            catch
            {
            }
        });

        var authorizationUri = BuildAuthorizationUri(codeChallenge);

        log?.Invoke("Opening browser");
        OpenSystemBrowser(authorizationUri);

        var authorizationCode = await WaitForAuthorizationCodeAsync(listener, cancellationToken);
        log?.Invoke("Received code");

        // Tokens are stored only after a successful exchange; an exception in any earlier step
        // leaves the previous set in place.
        var tokens = await ExchangeAuthorizationCodeAsync(authorizationCode, codeVerifier, cancellationToken);
        _tokens = tokens;
        TokensUpdated?.Invoke(tokens);
        log?.Invoke("Token received");

        return tokens;
    }

    /// <summary>
    /// Returns the stored access token as is while it is outside the expiry window, and refreshes
    /// first otherwise. Throws InvalidOperationException when logged out or when the refresh
    /// cleared the tokens.
    /// </summary>
    public async Task<string> GetValidAccessTokenAsync(Action<string>? log = null, CancellationToken cancellationToken = default)
    {
        var currentTokens = _tokens ?? throw new InvalidOperationException("User is not logged in.");
        if (!currentTokens.IsExpiringSoon(RefreshSkew))
            return currentTokens.AccessToken;

        await RefreshTokenAsync(log, cancellationToken);
        // Reads _tokens again because RefreshTokenAsync replaces the set, or another caller
        // already did.
        return _tokens?.AccessToken ?? throw new InvalidOperationException("User is not logged in.");
    }

    public void ClearTokens()
    {
        _tokens = null;
        TokensCleared?.Invoke();
    }

    private Uri BuildAuthorizationUri(string codeChallenge)
    {
        var parameters = new Dictionary<string, string>
        {
            ["client_id"] = _options.ClientId,
            ["response_type"] = "code",
            ["redirect_uri"] = _options.RedirectUri,
            ["code_challenge"] = codeChallenge,
            ["code_challenge_method"] = "S256",
            ["scope"] = "openid",
        };

        // Each key and value is percent-escaped, so a redirect URI containing ':' and '/' arrives
        // as one parameter. The S256 method tells the server that the challenge is the SHA-256
        // hash PkceHelper produces.
        var query = string.Join("&", parameters.Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"));
        return new Uri($"{_options.AuthorizationEndpoint}?{query}");
    }

    private static void OpenSystemBrowser(Uri authorizationUri)
    {
        // UseShellExecute lets the OS open the URL in the default browser; without it
        // Process.Start would try to run the URL as an executable.
        Process.Start(new ProcessStartInfo
        {
            FileName = authorizationUri.ToString(),
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// Handles exactly one request, so whatever arrives first decides the outcome. Every failure
    /// branch writes an HTML page before throwing, so the browser tab shows why sign-in stopped.
    /// </summary>
    private static async Task<string> WaitForAuthorizationCodeAsync(HttpListener listener, CancellationToken cancellationToken)
    {
        HttpListenerContext context;
        try
        {
            context = await listener.GetContextAsync();
        }
        catch (HttpListenerException ex) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException("Login was canceled.", ex, cancellationToken);
        }
        catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException("Login was canceled.", cancellationToken);
        }

        var request = context.Request;

        // A request for any other path fails the whole login, since no second request is awaited.
        if (!string.Equals(request.Url?.AbsolutePath, "/callback", StringComparison.OrdinalIgnoreCase))
        {
            await WriteBrowserResponseAsync(
                context.Response,
                HttpStatusCode.NotFound,
                "Sign-in link not recognized",
                "TelviBex received a browser callback it could not use. Please return to the desktop app and try signing in again.",
                isSuccess: false);
            throw new InvalidOperationException("Unexpected OAuth callback path.");
        }

        // The error parameter is checked before code so that a server-reported failure shows its
        // error_description text, or the bare error code when no description is given.
        var error = request.QueryString["error"];
        if (!string.IsNullOrWhiteSpace(error))
        {
            var errorDescription = request.QueryString["error_description"] ?? error;
            await WriteBrowserResponseAsync(
                context.Response,
                HttpStatusCode.BadRequest,
                "Sign-in was not completed",
                $"TelviBex could not finish signing you in. {errorDescription}",
                isSuccess: false);
            throw new InvalidOperationException($"OAuth authorization failed: {errorDescription}");
        }

        var authorizationCode = request.QueryString["code"];
        if (string.IsNullOrWhiteSpace(authorizationCode))
        {
            await WriteBrowserResponseAsync(
                context.Response,
                HttpStatusCode.BadRequest,
                "Sign-in was not completed",
                "The browser callback did not include the information TelviBex needs. Please return to the desktop app and try signing in again.",
                isSuccess: false);
            throw new InvalidOperationException("OAuth callback did not include an authorization code.");
        }

        // The success page is sent before the token exchange, so it reports that the code arrived,
        // not that tokens were issued.
        await WriteBrowserResponseAsync(
            context.Response,
            HttpStatusCode.OK,
            "You are signed in",
            "TelviBex is finishing the secure connection in the desktop app. You can return to the app now.",
            isSuccess: true);

        return authorizationCode;
    }

    private async Task<OAuthTokenSet> ExchangeAuthorizationCodeAsync(
        string authorizationCode,
        string codeVerifier,
        CancellationToken cancellationToken)
    {
        // redirect_uri must repeat the value sent to the authorization endpoint, and code_verifier
        // lets the server check it against the earlier challenge.
        using var request = new HttpRequestMessage(HttpMethod.Post, _options.TokenEndpoint)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = authorizationCode,
                ["client_id"] = _options.ClientId,
                ["redirect_uri"] = _options.RedirectUri,
                ["code_verifier"] = codeVerifier,
            }),
        };

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // A non-2xx status throws HttpRequestException here; a JSON null body becomes
        // InvalidOperationException.
        response.EnsureSuccessStatusCode();

        var tokenResponse = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken)
                            ?? throw new InvalidOperationException("Token endpoint returned an empty response.");

        return tokenResponse.ToTokenSet();
    }

    private async Task RefreshTokenAsync(Action<string>? log, CancellationToken cancellationToken)
    {
        // The wait sits outside the try so that a canceled wait, which never acquired the
        // semaphore, does not reach the Release in finally.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            var currentTokens = _tokens ?? throw new InvalidOperationException("User is not logged in.");
            // Checked again under the lock: a caller that waited while another caller refreshed
            // sees fresh tokens and returns without sending a second request.
            if (!currentTokens.IsExpiringSoon(RefreshSkew))
                return;

            log?.Invoke("Refreshing token...");

            using var request = new HttpRequestMessage(HttpMethod.Post, _options.TokenEndpoint)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = currentTokens.RefreshToken,
                    ["client_id"] = _options.ClientId,
                }),
            };

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // A non-success status drops the tokens. The InvalidOperationException thrown here is
            // also caught below, which raises TokensCleared.
            if (!response.IsSuccessStatusCode)
            {
                _tokens = null;
                log?.Invoke("Refresh failed -> re-login required");
                throw new InvalidOperationException($"Token refresh failed with status code {(int)response.StatusCode}.");
            }

            var tokenResponse = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken)
                                ?? throw new InvalidOperationException("Token refresh returned an empty response.");

            // Passing the old refresh token keeps it when the response omits refresh_token.
            _tokens = tokenResponse.ToTokenSet(currentTokens.RefreshToken);
            TokensUpdated?.Invoke(_tokens);
            log?.Invoke("Token refreshed");
        }
        catch (Exception ex) when (ex is not (OperationCanceledException or HttpRequestException))
        {
            _tokens = null;
            TokensCleared?.Invoke();
            throw;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Shape of the token endpoint's JSON; missing fields stay as empty strings or zero.
    /// </summary>
    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; init; } = string.Empty;

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; init; } = string.Empty;

        [JsonPropertyName("expires_in")]
        public int ExpiresInSeconds { get; init; }

        /// <summary>
        /// Expiry is measured from the local clock when the response is parsed. Example: expires_in
        /// 300 gives ExpiresAt = now + 300 s and Lifetime = 5 min. A negative value is clamped to
        /// 0, so the token counts as expiring at once.
        /// </summary>
        public OAuthTokenSet ToTokenSet(string? fallbackRefreshToken = null)
        {
            return new OAuthTokenSet
            {
                AccessToken = AccessToken,
                RefreshToken = string.IsNullOrWhiteSpace(RefreshToken) ? fallbackRefreshToken ?? string.Empty : RefreshToken,
                ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(0, ExpiresInSeconds)),
                Lifetime = TimeSpan.FromSeconds(Math.Max(0, ExpiresInSeconds)),
            };
        }
    }

    /// <summary>
    /// Title and message are HTML-encoded because the message can carry error_description straight
    /// from the callback query. The other holes are filled from fixed strings or the logo data URI.
    /// </summary>
    private static async Task WriteBrowserResponseAsync(
        HttpListenerResponse response,
        HttpStatusCode statusCode,
        string title,
        string message,
        bool isSuccess)
    {
        response.StatusCode = (int)statusCode;
        response.ContentType = "text/html; charset=utf-8";

        var encodedTitle = WebUtility.HtmlEncode(title);
        var encodedMessage = WebUtility.HtmlEncode(message);
        var badgeText = isSuccess ? "Complete" : "Needs attention";
        var badgeClass = isSuccess ? "success" : "error";
        var primaryAction = isSuccess ? "Return to TelviBex" : "Open TelviBex";
        var logoDataUri = LoadFaviconDataUri();

        // In this $$ raw string, single braces are literal CSS and double braces are interpolation
        // holes. The button links to the custom URI scheme that ProtocolRegistration points at the
        // executable.
        var html = $$"""
<!doctype html>
<html lang="en">
<head>
    <meta charset="utf-8" />
    <meta name="viewport" content="width=device-width, initial-scale=1" />
    <title>TelviBex</title>
    <style>
        :root {
            color-scheme: light;
            --brand-deep: #005b65;
            --brand-main: #008a95;
            --brand-bright: #00a0aa;
            --brand-yellow: #ffc400;
            --ink: #102f35;
            --muted: #5b7075;
            --surface: #f4f8f8;
            --line: #d7e5e6;
        }

        * {
            box-sizing: border-box;
        }

        body {
            min-height: 100vh;
            margin: 0;
            font-family: "Segoe UI", Arial, sans-serif;
            color: var(--ink);
            background:
                radial-gradient(circle at top left, rgba(0, 160, 170, 0.22), transparent 34rem),
                radial-gradient(circle at bottom right, rgba(255, 196, 0, 0.18), transparent 28rem),
                var(--surface);
        }

        .page {
            min-height: 100vh;
            display: grid;
            place-items: center;
            padding: 32px;
        }

        .panel {
            width: min(680px, 100%);
            overflow: hidden;
            border: 1px solid var(--line);
            border-radius: 18px;
            background: #ffffff;
            box-shadow: 0 24px 70px rgba(0, 91, 101, 0.16);
        }

        .brand {
            display: flex;
            align-items: center;
            gap: 14px;
            padding: 28px 32px;
            color: #ffffff;
            background: linear-gradient(135deg, var(--brand-deep), var(--brand-bright));
        }

        .mark {
            width: 44px;
            height: 44px;
            flex: 0 0 auto;
            border-radius: 12px;
            background: #ffffff;
            object-fit: contain;
        }

        .brand-title {
            font-size: 22px;
            line-height: 1.1;
            font-weight: 700;
        }

        .brand-subtitle {
            margin-top: 4px;
            color: rgba(255, 255, 255, 0.82);
            font-size: 14px;
        }

        .content {
            padding: 34px 32px 32px;
        }

        .badge {
            display: inline-flex;
            align-items: center;
            gap: 8px;
            height: 30px;
            padding: 0 12px;
            border-radius: 999px;
            font-size: 13px;
            font-weight: 600;
        }

        .badge::before {
            content: "";
            width: 8px;
            height: 8px;
            border-radius: 999px;
        }

        .badge.success {
            color: #0b6a47;
            background: #e8f7ef;
        }

        .badge.success::before {
            background: #14a66a;
        }

        .badge.error {
            color: #9a3412;
            background: #fff0e8;
        }

        .badge.error::before {
            background: #f97316;
        }

        h1 {
            margin: 18px 0 10px;
            font-size: 34px;
            line-height: 1.12;
            letter-spacing: 0;
        }

        p {
            max-width: 560px;
            margin: 0;
            color: var(--muted);
            font-size: 16px;
            line-height: 1.55;
        }

        .actions {
            display: flex;
            flex-wrap: wrap;
            gap: 12px;
            margin-top: 28px;
        }

        a.button,
        button.button {
            min-height: 44px;
            border: 0;
            border-radius: 8px;
            padding: 0 18px;
            display: inline-flex;
            align-items: center;
            justify-content: center;
            font: 600 15px "Segoe UI", Arial, sans-serif;
            text-decoration: none;
            cursor: pointer;
        }

        a.primary {
            color: #ffffff;
            background: var(--brand-main);
        }

        .hint {
            margin-top: 18px;
            color: #789094;
            font-size: 13px;
        }
    </style>
</head>
<body>
    <main class="page">
        <section class="panel" aria-labelledby="page-title">
            <div class="brand">
                <img class="mark" src="{{logoDataUri}}" alt="" />
                <div>
                    <div class="brand-title">TelviBex</div>
                    <div class="brand-subtitle">Qualified desktop signing for Windows</div>
                </div>
            </div>
            <div class="content">
                <div class="badge {{badgeClass}}">{{badgeText}}</div>
                <h1 id="page-title">{{encodedTitle}}</h1>
                <p>{{encodedMessage}}</p>
                <div class="actions">
                    <a class="button primary" href="telvibex://oauth-complete">{{primaryAction}}</a>
                </div>
                <div class="hint">You can close this tab after returning to TelviBex. If the button does not switch back automatically, open TelviBex from the taskbar.</div>
            </div>
        </section>
    </main>
</body>
</html>
""";

        // Content length is the UTF-8 byte count, not the string length, and it is set before any
        // body bytes are written.
        var buffer = Encoding.UTF8.GetBytes(html);
        response.ContentLength64 = buffer.Length;
        await using var output = response.OutputStream;
        await output.WriteAsync(buffer);
    }

    private static string LoadFaviconDataUri()
    {
        // The logo is embedded as a data URI because the listener answers only one request, so the
        // page could not load it from the loopback server. The file is read on every page write,
        // and a built-in inline SVG is used when the file is absent.
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "obdelix.ro-favicon-cu-semicerc-ALBASTRU-1.png");
        if (!File.Exists(logoPath))
            return "data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 44 44'%3E%3Crect width='44' height='44' rx='10' fill='%23ffffff'/%3E%3Ccircle cx='18' cy='22' r='7' fill='%23ffc400'/%3E%3Ccircle cx='27' cy='22' r='7' fill='%23008a95'/%3E%3C/svg%3E";

        var bytes = File.ReadAllBytes(logoPath);
        var base64 = Convert.ToBase64String(bytes);
        return $"data:image/png;base64,{base64}";
    }

    public void Dispose()
    {
        _refreshLock.Dispose();
        if (_ownsHttpClient)
            _httpClient.Dispose();
    }
}
