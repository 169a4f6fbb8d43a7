// Stand-in for the sign-in service and the signing service API: the account, its keys and the issued tokens, in memory only.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SigningBackend;

public sealed class BackendState
{
    public const string DocumentSigning = "document_signing";
    public const string ClientAuthentication = "client_authentication";
    public const string Subject = "CN=Stand-in Test User, O=Stand-in Account, C=RO";

    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(2);

    private readonly Lock _syncRoot = new();
    private readonly Dictionary<string, PendingCode> _codes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _accessTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _refreshTokens = new(StringComparer.Ordinal);

    public BackendState(TimeSpan tokenLifetime, string totpSecret)
    {
        TokenLifetime = tokenLifetime;
        TotpSecret = totpSecret;

        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Stand-in Signing CA, O=Stand-in Signing Service", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        CaCertificate = caRequest.CreateSelfSigned(notBefore, notBefore.AddYears(5));
        var issuer = X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1);

        var rsa = RSA.Create(2048);
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Certificates =
        [
            Issue(DocumentSigning, new CertificateRequest(Subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), rsa, "1.3.6.1.5.5.7.3.36", issuer, notBefore),
            Issue(ClientAuthentication, new CertificateRequest(Subject, ecdsa, HashAlgorithmName.SHA256), ecdsa, "1.3.6.1.5.5.7.3.2", issuer, notBefore)
        ];
        Roles =
        [
            new Role(Guid.NewGuid().ToString("D"), "Personal", 25),
            new Role(Guid.NewGuid().ToString("D"), "Company", 10)
        ];
    }

    public TimeSpan TokenLifetime { get; }

    public string TotpSecret { get; }

    public X509Certificate2 CaCertificate { get; }

    public IReadOnlyList<AccountCertificate> Certificates { get; }

    public IReadOnlyList<Role> Roles { get; }

    public string IssueCode(string clientId, string redirectUri, string codeChallenge)
    {
        var code = NewSecret();
        lock (_syncRoot)
        {
            _codes[code] = new PendingCode(clientId, redirectUri, codeChallenge, DateTimeOffset.UtcNow + CodeLifetime);
        }

        return code;
    }

    /// <summary>Exchanges a code once, for the same client and redirect, when the verifier matches the challenge.</summary>
    public TokenSet? RedeemCode(string code, string clientId, string redirectUri, string codeVerifier)
    {
        lock (_syncRoot)
        {
            if (!_codes.Remove(code, out var pending)
                || pending.ExpiresAt < DateTimeOffset.UtcNow
                || pending.ClientId != clientId
                || pending.RedirectUri != redirectUri
                || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier))) != pending.CodeChallenge)
            {
                return null;
            }

            return IssueTokensLocked(clientId);
        }
    }

    /// <summary>Exchanges a refresh token once, for the client it was issued to.</summary>
    public TokenSet? Refresh(string refreshToken, string clientId)
    {
        lock (_syncRoot)
        {
            if (!_refreshTokens.TryGetValue(refreshToken, out var owner) || owner != clientId)
            {
                return null;
            }

            _refreshTokens.Remove(refreshToken);
            return IssueTokensLocked(clientId);
        }
    }

    public bool IsValidAccessToken(string accessToken)
    {
        lock (_syncRoot)
        {
            return _accessTokens.TryGetValue(accessToken, out var expiresAt) && expiresAt > DateTimeOffset.UtcNow;
        }
    }

    /// <summary>Takes one signature off the role's balance; false when none is left.</summary>
    public bool TryCharge(Role role)
    {
        lock (_syncRoot)
        {
            if (role.Balance <= 0)
            {
                return false;
            }

            role.Balance--;
            return true;
        }
    }

    private TokenSet IssueTokensLocked(string clientId)
    {
        var tokens = new TokenSet(NewSecret(), NewSecret(), (int)TokenLifetime.TotalSeconds);
        _accessTokens[tokens.AccessToken] = DateTimeOffset.UtcNow + TokenLifetime;
        _refreshTokens[tokens.RefreshToken] = clientId;
        return tokens;
    }

    private AccountCertificate Issue(
        string usage,
        CertificateRequest request,
        AsymmetricAlgorithm key,
        string extendedKeyUsage,
        X509SignatureGenerator issuer,
        DateTimeOffset notBefore)
    {
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(extendedKeyUsage)], false));
        var serial = RandomNumberGenerator.GetBytes(12);
        serial[0] &= 0x7F;
        var certificate = request.Create(
            CaCertificate.SubjectName,
            issuer,
            notBefore,
            notBefore.AddYears(2),
            serial);
        return new AccountCertificate(Guid.NewGuid().ToString("D"), usage, certificate, key);
    }

    private static string NewSecret() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private sealed record PendingCode(string ClientId, string RedirectUri, string CodeChallenge, DateTimeOffset ExpiresAt);
}

public sealed record TokenSet(string AccessToken, string RefreshToken, int ExpiresIn)
{
    public string TokenType => "Bearer";
}

public sealed record AccountCertificate(string Uuid, string Usage, X509Certificate2 Certificate, AsymmetricAlgorithm Key)
{
    /// <summary>RSA signs PKCS#1 v1.5 with the algorithm told by the hash length; EC gives a DER ECDSA signature.</summary>
    public byte[] SignHash(byte[] hash) => Key switch
    {
        RSA rsa => rsa.SignHash(hash, HashAlgorithmFor(hash.Length), RSASignaturePadding.Pkcs1),
        ECDsa ecdsa => ecdsa.SignHash(hash, DSASignatureFormat.Rfc3279DerSequence),
        _ => throw new NotSupportedException("Unsupported key type.")
    };

    public static bool IsSupportedHashLength(int length) => length is 20 or 32 or 48 or 64;

    private static HashAlgorithmName HashAlgorithmFor(int length) => length switch
    {
        20 => HashAlgorithmName.SHA1,
        32 => HashAlgorithmName.SHA256,
        48 => HashAlgorithmName.SHA384,
        _ => HashAlgorithmName.SHA512
    };
}

public sealed class Role(string uuid, string name, int balance)
{
    public string RoleUuid { get; } = uuid;

    public string Name { get; } = name;

    public int Balance { get; set; } = balance;
}
