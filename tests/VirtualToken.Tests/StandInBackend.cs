/*
 * Wraps a SigningBackendApp WebApplication that is started in process for tests. StartAsync builds
 * and starts a fresh server. SharedAsync lazily starts a single one and publishes its address and
 * a temporary data folder through environment variables. SignInAsync performs the
 * authorization-code exchange with PKCE over plain HTTP and returns the issued access token.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SigningBackend;
using VirtualToken.Desktop;
using Xunit;

namespace VirtualToken.Tests;

/// <summary>The stand-in signing backend, started in process on a free loopback port.</summary>
internal sealed class StandInBackend : IAsyncDisposable
{
    /// <summary>
    /// Lazy runs StartSharedAsync only once, and every caller of SharedAsync awaits that same task.
    /// </summary>
    private static readonly Lazy<Task<StandInBackend>> SharedInstance = new(StartSharedAsync);

    private readonly WebApplication _app;

    private StandInBackend(WebApplication app)
    {
        _app = app;
    }

    /// <summary>
    /// Port 0 asks the OS for a free port. Urls is read only after the app has started, so it gives
    /// the bound address, which the restart test reuses.
    /// </summary>
    public string Url => _app.Urls.First();

    /// <summary>
    /// GetRequiredService throws if the app registered no BackendState.
    /// </summary>
    public BackendState State => _app.Services.GetRequiredService<BackendState>();

    /// <summary>One stand-in for the run: VIRTUALTOKEN_API_BASE_URL points at it, and the settings live in a temp folder.</summary>
    public static Task<StandInBackend> SharedAsync() => SharedInstance.Value;

    public static async Task<StandInBackend> StartAsync(string url = "http://127.0.0.1:0", TimeSpan? tokenLifetime = null)
    {
        var app = SigningBackendApp.Build(url, tokenLifetime);
        await app.StartAsync();
        return new StandInBackend(app);
    }

    /// <summary>Signs in as the desktop does: the authorization redirect gives the code, PKCE redeems it.</summary>
    public async Task<string> SignInAsync()
    {
        const string redirectUri = "http://localhost:53682/callback";
        var verifier = PkceHelper.GenerateCodeVerifier();
        var challenge = PkceHelper.GenerateCodeChallenge(verifier);
        // Redirects are not followed, so the 302 response and its Location header can be read
        // directly.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var authorization = await http.GetAsync(
            $"{Url}/realms/Obdelix/protocol/openid-connect/auth?client_id=desktop&response_type=code&scope=openid" +
            $"&redirect_uri={Uri.EscapeDataString(redirectUri)}&code_challenge={challenge}&code_challenge_method=S256");
        Assert.Equal(HttpStatusCode.Redirect, authorization.StatusCode);
        // This takes everything after code= in the redirect query. That part is still
        // percent-encoded, which is why it is unescaped before the token request.
        var code = authorization.Headers.Location!.Query.Split("code=")[1];

        using var token = await http.PostAsync($"{Url}/realms/Obdelix/protocol/openid-connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = Uri.UnescapeDataString(code),
            ["client_id"] = "desktop",
            ["redirect_uri"] = redirectUri,
            ["code_verifier"] = verifier
        }));
        // A refused exchange fails here, before any attempt to parse the body as JSON.
        token.EnsureSuccessStatusCode();
        return System.Text.Json.JsonDocument.Parse(await token.Content.ReadAsStringAsync()).RootElement.GetProperty("access_token").GetString()!;
    }

    /// <summary>
    /// Single throws unless exactly one certificate has the given usage.
    /// </summary>
    public AccountCertificate Certificate(string usage) => State.Certificates.Single(c => c.Usage == usage);

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    private static async Task<StandInBackend> StartSharedAsync()
    {
        var backend = await StartAsync();
        // The variables are set only after start, so the published URL carries the real port.
        Environment.SetEnvironmentVariable("VIRTUALTOKEN_API_BASE_URL", backend.Url);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("virtualtoken-tests").FullName);
        return backend;
    }
}
