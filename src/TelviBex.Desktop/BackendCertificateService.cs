/*
 * Fetches the account's active certificates from the signing service API and turns them into
 * FetchedCertificate records keyed by usage. FetchCertificatesAsync sends one authenticated GET
 * and logs the request, status and full body. It then checks the HTTP status, the success flag and
 * dual_cert_mode, and keeps only certificates with supported usages. The result carries those
 * certificates, the parsed dual-certificate mode and the raw body.
 */
using System.Net.Http;
using System.Text.Json.Serialization;
using VirtualToken.Contracts;

namespace VirtualToken.Desktop;

internal sealed class BackendCertificateService
{
    /// <summary>
    /// A computed property, so the base address environment variable is read again on every fetch.
    /// </summary>
    private static Uri CertificateEndpoint => ApiEndpoint("publicapi/v1/account/certificates/active");

    /// <summary>An address of the signing service API, on <c>VIRTUALTOKEN_API_BASE_URL</c> where it is set.</summary>
    internal static Uri ApiEndpoint(string path) =>
        new($"{(Environment.GetEnvironmentVariable("VIRTUALTOKEN_API_BASE_URL") is { Length: > 0 } baseUrl ? baseUrl.TrimEnd('/') : "https://api.signing-service.example")}/{path}");

    private readonly AuthenticatedHttpClient _httpClient;

    public BackendCertificateService(AuthenticatedHttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<CertificateFetchResult> FetchCertificatesAsync(Action<string>? log = null, CancellationToken cancellationToken = default)
    {
        // Keys ignore case, so usages Signing and signing land in one entry and the later
        // certificate wins.
        var certificatesByUsage = new Dictionary<string, FetchedCertificate>(StringComparer.OrdinalIgnoreCase);
        var (rawResponse, dualCertMode) = await FetchIntoAsync(CertificateEndpoint, certificatesByUsage, log, cancellationToken);
        return new CertificateFetchResult(certificatesByUsage.Values.ToList(), dualCertMode, rawResponse);
    }

    private async Task<(string RawResponse, DualCertMode DualCertMode)> FetchIntoAsync(
        Uri endpoint,
        Dictionary<string, FetchedCertificate> certificatesByUsage,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
        log?.Invoke($"API Request: {request.Method} {request.RequestUri}");
        var (response, accessToken) = await _httpClient.SendWithAccessTokenAsync(request, log, cancellationToken);
        using (response)
        {
            log?.Invoke($"API Request Header: Authorization: Bearer {RedactAccessToken(accessToken)}");
            log?.Invoke($"API Response Status: {(int)response.StatusCode} {response.ReasonPhrase}");
            // The body is read and logged before EnsureSuccessStatusCode, so an error response's
            // body still reaches the log before the exception.
            var rawResponse = await response.Content.ReadAsStringAsync(cancellationToken);
            log?.Invoke($"API Response Body: {rawResponse}");
            response.EnsureSuccessStatusCode();

            var payload = System.Text.Json.JsonSerializer.Deserialize<CertificateApiResponse>(rawResponse, JsonDefaults.Options)
                ?? throw new InvalidOperationException("Certificate API returned an empty payload.");

            // Any value other than 1 fails the whole fetch, including 0 when the field is absent
            // from the JSON.
            if (payload.Success != 1)
            {
                throw new InvalidOperationException("Certificate API reported an unsuccessful response.");
            }

            // Parsed before the certificate list is examined, so a missing or unknown mode fails
            // the fetch even when no certificates are returned.
            var dualCertMode = ParseDualCertMode(payload.Data?.DualCertMode);
            log?.Invoke($"Certificate API dual_cert_mode={payload.Data?.DualCertMode ?? "<missing>"}.");

            var certificates = GetCertificatePayloads(payload);
            if (certificates.Count == 0)
            {
                log?.Invoke("Certificate payload contains no certificates.");
                return (rawResponse, dualCertMode);
            }

            var fetchedCertificates = new List<FetchedCertificate>();
            foreach (var certificate in certificates)
            {
                if (!CertificateUsages.IsSupported(certificate.Usage))
                {
                    log?.Invoke($"Ignoring unsupported certificate usage '{certificate.Usage ?? "<null>"}'.");
                    continue;
                }

                // An empty UUID aborts the whole fetch rather than skipping one certificate.
                if (string.IsNullOrWhiteSpace(certificate.CertificateUuid))
                {
                    throw new InvalidOperationException("Certificate API returned an empty certificate_uuid.");
                }

                var base64 = certificate.CertificateDerBase64 ?? string.Empty;
                var chainPem = certificate.CertificateChainPem ?? string.Empty;
                log?.Invoke($"Certificate payload summary: usage={certificate.Usage}; uuid={certificate.CertificateUuid}; status={certificate.Status}; leaf_base64_length={base64.Length}; chain_pem_length={chainPem.Length}; chain_has_begin={chainPem.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal)}");
                // Decoding here only feeds the log: a failure is recorded and the certificate is
                // still kept with its original Base64 text.
                if (!string.IsNullOrWhiteSpace(base64))
                {
                    try
                    {
                        var decoded = Convert.FromBase64String(base64);
                        log?.Invoke($"Leaf decode succeeded for usage={certificate.Usage}: bytes={decoded.Length}; first_byte={((decoded.Length > 0) ? $"0x{decoded[0]:X2}" : "<empty>")}");
                    }
                    catch (FormatException ex)
                    {
                        log?.Invoke($"Leaf decode failed for usage={certificate.Usage}: {ex.Message}");
                    }
                }

                fetchedCertificates.Add(new FetchedCertificate
                {
                    Usage = certificate.Usage ?? string.Empty,
                    CredentialId = certificate.CertificateUuid,
                    Subject = certificate.Subject ?? string.Empty,
                    Issuer = certificate.Issuer ?? string.Empty,
                    SerialNumber = certificate.SerialNumber ?? string.Empty,
                    IssuedAt = certificate.IssuedAt,
                    ExpiresAt = certificate.ExpiresAt,
                    CertificateDerBase64 = base64,
                    CertificateChainPem = chainPem
                });
            }

            // Certificates are merged only after every payload has passed the checks above, so an
            // exception thrown mid-loop leaves the caller's dictionary untouched.
            foreach (var certificate in fetchedCertificates)
            {
                certificatesByUsage[certificate.Usage] = certificate;
            }

            return (rawResponse, dualCertMode);
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive: best_effort and mandatory map to modes, null or empty
    /// reports a missing field, and anything else, such as Mandatory, is rejected as unknown.
    /// </summary>
    private static DualCertMode ParseDualCertMode(string? value) => value switch
    {
        "best_effort" => DualCertMode.BestEffort,
        "mandatory" => DualCertMode.Mandatory,
        null or "" => throw new InvalidOperationException("Certificate API payload is missing data.dual_cert_mode."),
        _ => throw new InvalidOperationException($"Certificate API returned unknown dual_cert_mode '{value}'.")
    };

    private sealed class CertificateApiResponse
    {
        public int Success { get; init; }

        public CertificateApiData? Data { get; init; }
    }

    private sealed class CertificateApiData
    {
        [JsonPropertyName("dual_cert_mode")]
        public string? DualCertMode { get; init; }

        /// <summary>
        /// Defaults to an empty array, so a data object without a certificates field yields an
        /// empty list.
        /// </summary>
        public IReadOnlyList<CertificatePayload> Certificates { get; init; } = Array.Empty<CertificatePayload>();
    }

    private sealed class CertificatePayload
    {
        [JsonPropertyName("certificate_uuid")]
        public string? CertificateUuid { get; init; }

        public string? Usage { get; init; }

        public string? Status { get; init; }

        public string? Subject { get; init; }

        public string? Issuer { get; init; }

        [JsonPropertyName("serial_number")]
        public string? SerialNumber { get; init; }

        [JsonPropertyName("issued_at")]
        public DateTimeOffset? IssuedAt { get; init; }

        [JsonPropertyName("expires_at")]
        public DateTimeOffset? ExpiresAt { get; init; }

        [JsonPropertyName("certificate_der_base64")]
        public string? CertificateDerBase64 { get; init; }

        [JsonPropertyName("certificate_chain_pem")]
        public string? CertificateChainPem { get; init; }
    }

    /// <summary>
    /// Returns an empty list when the data object is absent.
    /// </summary>
    private static IReadOnlyList<CertificatePayload> GetCertificatePayloads(CertificateApiResponse payload)
    {
        if (payload.Data is null)
        {
            return Array.Empty<CertificatePayload>();
        }

        return payload.Data.Certificates;
    }

    /// <summary>
    /// Empty or whitespace gives &lt;empty&gt;, and tokens of 16 characters or fewer are fully
    /// hidden. Longer tokens keep their first and last 8 characters, so a 40-character token logs
    /// as 19 characters with the middle 24 dropped.
    /// </summary>
    private static string RedactAccessToken(string accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return "<empty>";
        }

        if (accessToken.Length <= 16)
        {
            return "<redacted>";
        }

        return accessToken[..8] + "..." + accessToken[^8..];
    }
}
