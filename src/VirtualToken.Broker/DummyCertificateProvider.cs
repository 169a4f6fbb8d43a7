/*
 * Supplies a made-up certificate description with fixed subject and issuer strings, whose
 * thumbprint, serial and validity window are regenerated on every call.
 */
namespace VirtualToken.Broker;

using VirtualToken.Contracts;

internal sealed class DummyCertificateProvider : ICertificateProvider
{
    public CertificateInfo GetCertificate()
    {
        return new CertificateInfo
        {
            Subject = "CN=Jane Doe, O=Example Works SRL, C=RO",
            Issuer = "CN=Example Qualified CA Class 3 G1",
            Thumbprint = Guid.NewGuid().ToString("N").ToUpperInvariant(),
            SerialNumber = Guid.NewGuid().ToString("N")[..16].ToUpperInvariant(),
            NotBefore = DateTime.UtcNow.AddDays(-1),
            NotAfter = DateTime.UtcNow.AddYears(1)
        };
    }
}
