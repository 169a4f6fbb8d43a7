/*
 * Holds one fetched certificate's details; the strings default to empty, the issue and expiry
 * times stay null when unknown, and every property is set only at initialization.
 */
namespace VirtualToken.Desktop;

internal sealed class FetchedCertificate
{
    public string Usage { get; init; } = string.Empty;
    public string CredentialId { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string Issuer { get; init; } = string.Empty;
    public DateTimeOffset? IssuedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public string SerialNumber { get; init; } = string.Empty;
    public string CertificateDerBase64 { get; init; } = string.Empty;
    public string CertificateChainPem { get; init; } = string.Empty;
}
