/*
 * Immutable per-request record of the hash, key, origin process and caller, plus an outcome as
 * signature or failure JSON and status; init-only properties force changes through with-copies.
 */
namespace VirtualToken.Broker.Com;

using VirtualToken.Contracts;

internal sealed record RequestState
{
    public Guid RequestId { get; init; }

    public byte[] Hash { get; init; } = [];

    public string KeyId { get; init; } = string.Empty;

    public int OriginProcessId { get; init; }

    public string OriginProcessName { get; init; } = string.Empty;

    public CallerIdentity? CallerIdentity { get; init; }

    public byte[]? Signature { get; init; }

    public string? FailurePayloadJson { get; init; }

    public RequestStatus Status { get; init; }
}
