/*
 * Carries the usable certificates, the required dual-certificate mode and the unparsed response
 * body.
 */
using VirtualToken.Contracts;

namespace VirtualToken.Desktop;

internal sealed record CertificateFetchResult(
    IReadOnlyList<FetchedCertificate> Certificates,
    DualCertMode DualCertMode,
    string RawResponse);
