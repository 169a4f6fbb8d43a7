/*
 * Resolves a key reference against the account's active certificates by calling the signing
 * service with the caller's bearer token. Backend refusals are reported in a
 * ResolveCredentialResult instead of thrown. Only certificates with a supported usage are
 * considered: an exact uuid match wins, and a lone supported certificate is used for any
 * reference. The chosen certificate's DER is parsed to describe its public key. BackendApiError
 * reads the service's error body on failed statuses.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using VirtualToken.Contracts;

namespace VirtualToken.Broker;

/// <summary>
/// Resolves a key reference to one of the account's active certificates at the signing service.
/// </summary>
internal sealed class BackendCredentialResolver
{
    private const string CertificatesPath = "publicapi/v1/account/certificates/active";

    private readonly HttpClient _httpClient;
    private readonly Action<string> _log;

    public BackendCredentialResolver(HttpClient httpClient, Action<string> log)
    {
        _httpClient = httpClient;
        _log = log;
    }

    public async Task<ResolveCredentialResult> ResolveAsync(string accessToken, string keyReference, CancellationToken ct)
    {
        // The relative path is resolved against the HttpClient's BaseAddress.
        using var request = new HttpRequestMessage(HttpMethod.Get, CertificatesPath);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        _log($"Certificates fetched. Status={(int)response.StatusCode} KeyId={keyReference}");
        if (!response.IsSuccessStatusCode)
        {
            // The service's own message and code are used when the body parses. Otherwise the
            // message names the HTTP status number.
            var error = BackendApiError.Parse(body);
            return new ResolveCredentialResult
            {
                Success = false,
                Message = error.Message ?? $"Certificate request failed with status code {(int)response.StatusCode}.",
                ErrorCode = error.ErrorCode,
                HttpStatusCode = (int)response.StatusCode,
                FailureSource = "backend"
            };
        }

        var payload = JsonSerializer.Deserialize<CertificatesResponse>(body, JsonDefaults.Options);
        // A missing data object or certificate list counts as empty, and a certificate without a
        // usage is tested as an empty usage string.
        var supported = (payload?.Data?.Certificates ?? [])
            .Where(certificate => CertificateUsages.IsSupported(certificate.Usage ?? string.Empty))
            .ToList();
        // Example: with supported certificates A and B and reference C, nothing matches and the
        // count is 2, so resolution fails. With only A supported, reference C still resolves to A.
        var selected = supported.FirstOrDefault(certificate =>
                string.Equals(certificate.CertificateUuid, keyReference, StringComparison.OrdinalIgnoreCase))
            ?? (supported.Count == 1 ? supported[0] : null);
        if (selected is null)
        {
            return new ResolveCredentialResult
            {
                Success = false,
                Message = $"No active certificate matches credential '{keyReference}'.",
                ErrorCode = "credential_not_found",
                HttpStatusCode = (int)response.StatusCode,
                FailureSource = "backend"
            };
        }

        // IsUnifiedSingleCertificate reflects how many certificates are supported, not whether the
        // reference matched.
        return new ResolveCredentialResult
        {
            Success = true,
            Message = "Credential resolved.",
            Usage = selected.Usage ?? string.Empty,
            IsUnifiedSingleCertificate = supported.Count == 1,
            CredentialId = selected.CertificateUuid ?? string.Empty,
            Subject = selected.Subject ?? string.Empty,
            ExpiresAt = selected.ExpiresAt?.UtcDateTime,
            KeyMetadata = ReadKeyMetadata(selected.CertificateDerBase64)
        };
    }

    private static CredentialKeyMetadata? ReadKeyMetadata(string? derBase64)
    {
        if (string.IsNullOrWhiteSpace(derBase64))
        {
            return null;
        }

        // Invalid base64 or DER throws here. Nothing in this class catches it, so the exception
        // leaves ResolveAsync.
        using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(derBase64));
        // RSA is tried first, and its key is disposed before EC is tried.
        using (var rsa = certificate.GetRSAPublicKey())
        {
            if (rsa is not null)
            {
                // ComponentSize rounds the key size up to whole bytes, so a 2048-bit key gives
                // (2048 + 7) / 8 = 256.
                return new CredentialKeyMetadata
                {
                    KeyAlgorithm = "RSA",
                    KeyBits = rsa.KeySize,
                    ComponentSize = (rsa.KeySize + 7) / 8
                };
            }
        }

        using var ecdsa = certificate.GetECDsaPublicKey();
        if (ecdsa is null)
        {
            return null;
        }

        // Known curve OIDs map to names, and any other OID is passed through as it is. For P-521,
        // KeySize 521 gives ComponentSize (521 + 7) / 8 = 66.
        return new CredentialKeyMetadata
        {
            KeyAlgorithm = "EC",
            Curve = ecdsa.ExportParameters(false).Curve.Oid.Value switch
            {
                "1.2.840.10045.3.1.7" => "P-256",
                "1.3.132.0.34" => "P-384",
                "1.3.132.0.35" => "P-521",
                var oid => oid ?? string.Empty
            },
            KeyBits = ecdsa.KeySize,
            ComponentSize = (ecdsa.KeySize + 7) / 8
        };
    }

    private sealed class CertificatesResponse
    {
        public CertificatesData? Data { get; init; }
    }

    private sealed class CertificatesData
    {
        public IReadOnlyList<CertificatePayload> Certificates { get; init; } = [];
    }

    private sealed class CertificatePayload
    {
        [JsonPropertyName("certificate_uuid")]
        public string? CertificateUuid { get; init; }

        public string? Usage { get; init; }

        public string? Subject { get; init; }

        [JsonPropertyName("expires_at")]
        public DateTimeOffset? ExpiresAt { get; init; }

        [JsonPropertyName("certificate_der_base64")]
        public string? CertificateDerBase64 { get; init; }
    }
}

/// <summary>
/// FailureSource is "backend" on both failure paths of ResolveAsync and stays empty on success.
/// </summary>
internal sealed class ResolveCredentialResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public string? ErrorCode { get; init; }

    public int? HttpStatusCode { get; init; }

    public string FailureSource { get; init; } = string.Empty;

    public string Usage { get; init; } = string.Empty;

    public bool IsUnifiedSingleCertificate { get; init; }

    public string CredentialId { get; init; } = string.Empty;

    public string Subject { get; init; } = string.Empty;

    public DateTime? ExpiresAt { get; init; }

    public CredentialKeyMetadata? KeyMetadata { get; init; }
}

internal sealed class CredentialKeyMetadata
{
    public string KeyAlgorithm { get; init; } = string.Empty;

    public string Curve { get; init; } = string.Empty;

    public int KeyBits { get; init; }

    public int ComponentSize { get; init; }
}

/// <summary>The signing service's error body: <c>{"success":0,"error_code","message"}</c>.</summary>
internal sealed class BackendApiError
{
    [JsonPropertyName("error_code")]
    public string? ErrorCode { get; init; }

    public string? Message { get; init; }

    /// <summary>
    /// Never throws for a body that is not valid JSON. Such a body, or a JSON null, gives an error
    /// whose fields are both null.
    /// </summary>
    public static BackendApiError Parse(string body)
    {
        try
        {
            return JsonSerializer.Deserialize<BackendApiError>(body, JsonDefaults.Options) ?? new BackendApiError();
        }
        catch (JsonException)
        {
            return new BackendApiError();
        }
    }
}
