/*
 * Holds an access and refresh token pair with its absolute expiry and original lifetime, and
 * decides when it should be refreshed.
 */
namespace VirtualToken.Desktop;

internal sealed class OAuthTokenSet
{
    public string AccessToken { get; init; } = string.Empty;
    public string RefreshToken { get; init; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; init; }
    public TimeSpan Lifetime { get; init; }

    public bool IsExpiringSoon(TimeSpan maxSkew)
    {
        // The window is 20% of Lifetime, clamped to between 5 s and maxSkew. For example, 300 s
        // gives 60 s, while 10 s gives 2 s, which is raised to 5 s.
        var skew = TimeSpan.FromTicks((long)(Lifetime.Ticks * 0.2));
        var normalized = skew < TimeSpan.FromSeconds(5)
            ? TimeSpan.FromSeconds(5)
            : skew > maxSkew
                ? maxSkew
                : skew;

        return DateTimeOffset.UtcNow >= ExpiresAt - normalized;
    }
}
