namespace VirtualToken.Desktop;

/// <summary>
/// Keycloak / OIDC options. Do NOT store a ClientSecret in a public desktop app — the token
/// would be trivially extractable. Use PKCE via a dedicated public client instead.
/// Scope is intentionally NOT specified here.
/// </summary>
internal sealed class OAuthOptions
{
    public const string DefaultAuthority = "https://auth.signing.example";
    public const string DefaultRealm = "Obdelix";
    /// <summary>
    /// The client id must match a client registered in the realm.
    /// </summary>
    public const string DefaultClientId = "YOUR_CLIENT_ID";
    /// <summary>
    /// Redirect target on a fixed loopback port; OIDC requires it to match a registered redirect
    /// URI exactly.
    /// </summary>
    public const string DefaultRedirectUri = "http://localhost:53682/callback";

    /// <summary>
    /// Shared instance holding only the defaults; init-only properties keep it unchanged.
    /// </summary>
    public static OAuthOptions Dev { get; } = new();

    public string Authority { get; init; } = DefaultAuthority;
    public string Realm { get; init; } = DefaultRealm;
    public string ClientId { get; init; } = DefaultClientId;
    public string RedirectUri { get; init; } = DefaultRedirectUri;

    // Computed from Authority + Realm:
    //   <Authority>/realms/<Realm>/protocol/openid-connect/auth
    //   <Authority>/realms/<Realm>/protocol/openid-connect/token
    public Uri AuthorizationEndpoint =>
        new($"{Authority.TrimEnd('/')}/realms/{Uri.EscapeDataString(Realm)}/protocol/openid-connect/auth");

    public Uri TokenEndpoint =>
        new($"{Authority.TrimEnd('/')}/realms/{Uri.EscapeDataString(Realm)}/protocol/openid-connect/token");
}
