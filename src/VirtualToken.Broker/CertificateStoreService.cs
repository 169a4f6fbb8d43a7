/*
 * Manages self-signed test certificates in the current user's personal certificate store on
 * Windows. A certificate counts as one of these when its subject starts with the fixed prefix or
 * its friendly name matches, and each public method opens the store and filters by that test.
 * GetOrCreateCertificate keeps only the newest match and removes the others, creating a new
 * 2048-bit RSA certificate only when none exist. Listing converts the matches to CertificateInfo,
 * and removal deletes every one of them.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using VirtualToken.Contracts;

namespace VirtualToken.Broker;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class CertificateStoreService
{
    /// <summary>
    /// The full subject is used only when creating; matching uses the common-name prefix, so
    /// certificates with other organization fields still count.
    /// </summary>
    private const string SubjectName = "CN=VirtualToken Test User, O=Northwind Test SRL, C=RO";
    private const string SubjectPrefix = "CN=VirtualToken Test User";
    private const string FriendlyName = "VirtualToken Certificate";

    public CertificateInfo InstallTestCertificate()
    {
        return GetOrCreateCertificate().Certificate;
    }

    public CertificateStoreResult GetOrCreateCertificate()
    {
        // Opened read-write because duplicates may be removed or a new certificate added in the
        // same call.
        using var store = OpenStore(OpenFlags.ReadWrite);
        // Newest first by NotBefore: with three matches, index 0 is kept, two are removed, and the
        // result reports CreatedNew false with 2 removed duplicates.
        var existing = store.Certificates
            .OfType<X509Certificate2>()
            .Where(IsVirtualTokenCertificate)
            .OrderByDescending(certificate => certificate.NotBefore)
            .ToList();

        if (existing.Count > 0)
        {
            var selected = existing[0];
            foreach (var duplicate in existing.Skip(1))
            {
                store.Remove(duplicate);
            }

            return new CertificateStoreResult(ToCertificateInfo(selected), false, existing.Count - 1);
        }

        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(SubjectName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as a non-CA end entity limited to digital signatures, with a
        // subject key identifier and the client-authentication usage added below.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        var usages = new OidCollection
        {
            new Oid("1.3.6.1.5.5.7.3.2", "Client Authentication")
        };
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(usages, false));

        // NotBefore one day in the past makes the certificate already valid even on a clock that
        // is somewhat behind.
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = DateTimeOffset.UtcNow.AddYears(1);

        using var created = request.CreateSelfSigned(notBefore, notAfter);

        // Export and reimport into the CurrentUser\My store with PersistKeySet.
        var pfxBytes = created.Export(X509ContentType.Pfx);
        // The key from CreateSelfSigned is ephemeral; reloading from PFX with PersistKeySet keeps
        // the private key stored after these objects are disposed.
        using var imported = X509CertificateLoader.LoadPkcs12(
            pfxBytes,
            null,
            X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        // Set before Add so the stored entry carries the friendly name that
        // IsVirtualTokenCertificate also matches.
        imported.FriendlyName = FriendlyName;
        store.Add(imported);
        return new CertificateStoreResult(ToCertificateInfo(imported), true, 0);
    }

    public IReadOnlyList<CertificateInfo> ListInstalledVirtualTokenCertificates()
    {
        using var store = OpenStore(OpenFlags.ReadOnly);
        return store.Certificates
            .OfType<X509Certificate2>()
            .Where(IsVirtualTokenCertificate)
            .Select(ToCertificateInfo)
            .ToList();
    }

    /// <summary>
    /// Removes every match, including ones matched only by friendly name, and returns how many;
    /// with no matches it returns 0.
    /// </summary>
    public int RemoveTestCertificates()
    {
        using var store = OpenStore(OpenFlags.ReadWrite);
        var matches = store.Certificates
            .OfType<X509Certificate2>()
            .Where(IsVirtualTokenCertificate)
            .ToList();

        foreach (var certificate in matches)
        {
            store.Remove(certificate);
        }

        return matches.Count;
    }

    private static X509Store OpenStore(OpenFlags flags)
    {
        var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(flags);
        return store;
    }

    /// <summary>
    /// Case-insensitive, and either the subject prefix or the friendly name is enough.
    /// </summary>
    private static bool IsVirtualTokenCertificate(X509Certificate2 certificate)
    {
        return certificate.Subject.StartsWith(SubjectPrefix, StringComparison.OrdinalIgnoreCase)
            || string.Equals(certificate.FriendlyName, FriendlyName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null thumbprint or serial number becomes an empty string; the validity dates are the
    /// X509Certificate2 values in local time.
    /// </summary>
    private static CertificateInfo ToCertificateInfo(X509Certificate2 certificate)
    {
        return new CertificateInfo
        {
            Subject = certificate.Subject,
            Issuer = certificate.Issuer,
            Thumbprint = certificate.Thumbprint ?? string.Empty,
            SerialNumber = certificate.SerialNumber ?? string.Empty,
            NotBefore = certificate.NotBefore,
            NotAfter = certificate.NotAfter
        };
    }
}
