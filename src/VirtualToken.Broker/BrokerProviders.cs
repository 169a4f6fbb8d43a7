/*
 * Contracts the broker uses to sign a hash and fetch a certificate, plus the failure categories a
 * signing result can carry.
 */
using VirtualToken.Contracts;

namespace VirtualToken.Broker;

internal interface ISigningProvider
{
    Task<SigningResult> SignHashAsync(
        string usage,
        string hashBase64,
        string accessToken,
        string? roleUuid,
        string? otp,
        string? approvalSessionId,
        CallerIdentity? caller,
        CancellationToken ct);
}

internal interface ICertificateProvider
{
    CertificateInfo GetCertificate();
}

/// <summary>
/// Failure payloads write these as their enum names, not their numbers.
/// </summary>
internal enum SigningFailureKind
{
    None = 0,
    Transient = 1,
    RetryableOtp = 2,
    UserCancelled = 3,
    Hard = 4,
    AuthRequired = 5
}
