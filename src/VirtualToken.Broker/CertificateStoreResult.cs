/*
 * Bundles a certificate with a created-new flag and a removed-duplicates count.
 */
namespace VirtualToken.Broker;

using VirtualToken.Contracts;

internal sealed record CertificateStoreResult(
    CertificateInfo Certificate,
    bool CreatedNew,
    int RemovedDuplicates);
