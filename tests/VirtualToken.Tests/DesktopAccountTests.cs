/*
 * Drives the desktop OAuthService and the backend-reading services against an in-process
 * StandInBackend. The static constructor fixes PATH before any test runs. The first test starts
 * its own backend so it can stop and restart it, and the second uses the shared one. The third
 * needs no server and checks only the expiry rule of OAuthTokenSet.
 */
using VirtualToken.Contracts;
using VirtualToken.Desktop;
using Xunit;

namespace VirtualToken.Tests;

/// <summary>
/// The desktop's account jobs on the stand-in. Sign-in listens on the fixed loopback callback,
/// so these run one after another in this class.
/// </summary>
public sealed class DesktopAccountTests
{
    static DesktopAccountTests()
    {
        // The stand-in browser is the xdg-open that Process.Start finds first.
        var browser = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "browser"));
        // Prepending puts this folder ahead of every other PATH entry, and the static constructor
        // runs before the class's first test, so LoginAsync in any test finds it.
        Environment.SetEnvironmentVariable("PATH", browser + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    [Fact]
    public async Task SignInRaisesTokensAndRefreshReplacesThemUntilTheServiceRefuses()
    {
        // With a three-second lifetime, the five-second floor on the skew already exceeds the
        // whole lifetime, so the token counts as expiring soon from the moment it is issued.
        var backend = await StandInBackend.StartAsync(tokenLifetime: TimeSpan.FromSeconds(3));
        using var oauth = new OAuthService(new OAuthOptions { Authority = backend.Url });
        var updates = new List<OAuthTokenSet>();
        var cleared = 0;
        oauth.TokensUpdated += updates.Add;
        oauth.TokensCleared += () => cleared++;

        var tokens = await oauth.LoginAsync();
        Assert.True(backend.State.IsValidAccessToken(tokens.AccessToken));
        // Sign-in raises exactly one TokensUpdated event, and that event carries the same object
        // LoginAsync returned.
        Assert.Same(tokens, Assert.Single(updates));

        // A 3-second token is always about to expire: the next use refreshes it.
        var refreshed = await oauth.GetValidAccessTokenAsync();
        Assert.NotEqual(tokens.AccessToken, refreshed);
        Assert.Equal(refreshed, updates[^1].AccessToken);

        // A new service on the same address knows no refresh token.
        var url = backend.Url;
        // This backend is disposed by hand rather than with using, because its address must be
        // freed mid-test for the restart.
        await backend.DisposeAsync();
        await using var restarted = await StandInBackend.StartAsync(url, TimeSpan.FromSeconds(3));
        // The restarted backend refuses the refresh. That shows up as InvalidOperationException,
        // fires TokensCleared once and leaves the service signed out.
        await Assert.ThrowsAsync<InvalidOperationException>(() => oauth.GetValidAccessTokenAsync());
        Assert.Equal(1, cleared);
        Assert.False(oauth.IsLoggedIn);
    }

    [Fact]
    public async Task CertificatesAndRolesAreReadForTheSignedInAccount()
    {
        var backend = await StandInBackend.SharedAsync();
        using var oauth = new OAuthService(new OAuthOptions { Authority = backend.Url });
        await oauth.LoginAsync();
        var httpClient = new AuthenticatedHttpClient(oauth);

        var certificates = await new BackendCertificateService(httpClient).FetchCertificatesAsync();
        Assert.Equal(DualCertMode.Mandatory, certificates.DualCertMode);
        foreach (var usage in new[] { CertificateUsages.DocumentSigning, CertificateUsages.ClientAuthentication })
        {
            var fetched = Assert.Single(certificates.Certificates, c => c.Usage == usage);
            Assert.Equal(backend.Certificate(usage).Uuid, fetched.CredentialId);
        }

        var roles = await new BackendRoleService(httpClient).FetchRolesAsync();
        // The roles are compared as ordered tuples, so they must come back in the backend's order.
        Assert.Equal(
            backend.State.Roles.Select(role => (role.RoleUuid, role.Name, role.Balance)),
            roles.Select(role => (role.RoleUuid, role.Name, role.Balance)));
    }

    [Fact]
    public void TokenIsExpiringSoonWithinAFifthOfItsLifetimeBoundedByFiveSecondsAndTheMaximum()
    {
        static bool ExpiringSoon(int lifetimeSeconds, int secondsLeft, int maxSkewSeconds = 60) => new OAuthTokenSet
        {
            Lifetime = TimeSpan.FromSeconds(lifetimeSeconds),
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(secondsLeft)
        }.IsExpiringSoon(TimeSpan.FromSeconds(maxSkewSeconds));

        // Lifetime 100 gives a fifth of 20s, so 25s left is fine and 15s is soon. Lifetime 10
        // gives 2s, raised to 5s, so 7s is fine and 4s is soon. Lifetime 1000 gives 200s, capped
        // at 60s, so 70s is fine and 50s is soon.
        Assert.False(ExpiringSoon(100, 25));
        Assert.True(ExpiringSoon(100, 15));
        Assert.False(ExpiringSoon(10, 7));
        Assert.True(ExpiringSoon(10, 4));
        Assert.False(ExpiringSoon(1000, 70));
        Assert.True(ExpiringSoon(1000, 50));
    }
}
