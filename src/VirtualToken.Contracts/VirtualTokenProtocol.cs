/*
 * Defines the request and response messages for the broker protocol and the usage constants they
 * use. Each request class fixes its Type string in its constructor and carries a RequestId.
 * Session-bound requests also carry a SessionId. Every response shares a success flag, a message,
 * request and session ids, an authentication state and an optional expiry, and adds its own
 * payload where one exists.
 */
using System.Text.Json.Serialization;

namespace VirtualToken.Contracts;

/// <summary>
/// No converter attribute is set here, so this enum's JSON form depends on the options; with
/// JsonDefaults.Options it is written as a name such as "AwaitingTotp".
/// </summary>
public enum AuthState
{
    Idle,
    AwaitingTotp,
    Authenticated,
    Expired
}

/// <summary>
/// These are the values request constructors assign to Type; a lookup must match the exact
/// spelling.
/// </summary>
public static class RequestTypes
{
    public const string GetStatus = "GetStatus";
    public const string SetSession = "SetSession";
    public const string ResolveCredential = "ResolveCredential";
    public const string BeginAuthBurst = "BeginAuthBurst";
    public const string SubmitTotp = "SubmitTotp";
    public const string SignHash = "SignHash";
    public const string SignHashByCredential = "SignHashByCredential";
    public const string GetCertificateMetadata = "GetCertificateMetadata";
    public const string InstallTestCertificate = "InstallTestCertificate";
    public const string ListCertificates = "ListCertificates";
    public const string RemoveTestCertificates = "RemoveTestCertificates";
}

/// <summary>
/// The uppercase member names appear as-is in JSON when written as strings, for example
/// "AUTH_REQUIRED".
/// </summary>
public enum CredentialSignResultCode
{
    OK,
    AUTH_REQUIRED,
    AUTH_EXPIRED,
    ERROR
}

public enum DualCertMode
{
    BestEffort,
    Mandatory
}

public static class CertificateUsages
{
    public const string DocumentSigning = "document_signing";
    public const string ClientAuthentication = "client_authentication";

    /// <summary>
    /// The comparison ignores case, so "Document_Signing" returns true, while null or "signing"
    /// return false.
    /// </summary>
    public static bool IsSupported(string? usage) =>
        string.Equals(usage, DocumentSigning, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(usage, ClientAuthentication, StringComparison.OrdinalIgnoreCase);
}

public abstract class RequestBase
{
    /// <summary>
    /// Derived constructors set Type, but an init setter runs after the constructor, so an object
    /// initializer or the deserializer can still replace it.
    /// </summary>
    public string Type { get; init; } = "";
    public string RequestId { get; init; } = "";
}

public abstract class SessionRequestBase : RequestBase
{
    /// <summary>
    /// Defaults to empty, so a request built without a session id sends "" rather than null.
    /// </summary>
    public string SessionId { get; init; } = "";
}

public abstract class ResponseBase
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public string RequestId { get; init; } = "";
    public string SessionId { get; init; } = "";
    public AuthState AuthState { get; init; }
    /// <summary>
    /// Stays null unless the sender sets it.
    /// </summary>
    public DateTime? ExpiresAt { get; init; }
}

public sealed class GetStatusRequest : RequestBase
{
    public GetStatusRequest()
    {
        Type = RequestTypes.GetStatus;
    }
}

/// <summary>
/// This response adds no fields of its own; the base class carries the whole result.
/// </summary>
public sealed class GetStatusResponse : ResponseBase;

public sealed class SetSessionResponse : ResponseBase;

public sealed class ResolveCredentialRequest : RequestBase
{
    /// <summary>
    /// The attribute fixes the wire name to "credential_id" while other properties keep their C#
    /// names.
    /// </summary>
    [JsonPropertyName("credential_id")]
    public string CredentialId { get; init; } = "";

    public ResolveCredentialRequest()
    {
        Type = RequestTypes.ResolveCredential;
    }
}

public sealed class ResolveCredentialResponse : ResponseBase
{
    [JsonPropertyName("credential_id")]
    public string CredentialId { get; init; } = "";

    [JsonPropertyName("key_algorithm")]
    public string KeyAlgorithm { get; init; } = "";

    [JsonPropertyName("key_bits")]
    public int KeyBits { get; init; }

    [JsonPropertyName("curve")]
    public string Curve { get; init; } = "";

    [JsonPropertyName("component_size")]
    public int ComponentSize { get; init; }

    /// <summary>
    /// With no attribute, the name is "Subject", matched without regard to case under
    /// JsonDefaults.Options.
    /// </summary>
    public string Subject { get; init; } = "";
}

public sealed class BeginAuthBurstRequest : RequestBase
{
    public BeginAuthBurstRequest()
    {
        Type = RequestTypes.BeginAuthBurst;
    }
}

public sealed class BeginAuthBurstResponse : ResponseBase;

/// <summary>
/// Being session-bound, the code travels with the SessionId it applies to.
/// </summary>
public sealed class SubmitTotpRequest : SessionRequestBase
{
    public string Code { get; init; } = "";

    public SubmitTotpRequest()
    {
        Type = RequestTypes.SubmitTotp;
    }
}

public sealed class SubmitTotpResponse : ResponseBase;

public sealed class SignHashRequest : SessionRequestBase
{
    public string Hash { get; init; } = "";

    public SignHashRequest()
    {
        Type = RequestTypes.SignHash;
    }
}

public sealed class SignHashResponse : ResponseBase
{
    public string? Signature { get; init; }
}

/// <summary>
/// Unlike SignHashRequest, this derives from RequestBase and names a credential instead of a
/// session.
/// </summary>
public sealed class SignHashByCredentialRequest : RequestBase
{
    public string CredentialId { get; init; } = "";
    public string Hash { get; init; } = "";

    public SignHashByCredentialRequest()
    {
        Type = RequestTypes.SignHashByCredential;
    }
}

public sealed class SignHashByCredentialResponse : ResponseBase
{
    /// <summary>
    /// OK is the zero value, so without this default an unset code would read as success; a
    /// response with no code in its JSON stays ERROR.
    /// </summary>
    public CredentialSignResultCode ResultCode { get; init; } = CredentialSignResultCode.ERROR;
    public string? Signature { get; init; }
}

public sealed class GetCertificateMetadataRequest : SessionRequestBase
{
    public GetCertificateMetadataRequest()
    {
        Type = RequestTypes.GetCertificateMetadata;
    }
}

public sealed class GetCertificateMetadataResponse : ResponseBase
{
    public CertificateInfo? Certificate { get; init; }
}

public sealed class InstallTestCertificateRequest : RequestBase
{
    public InstallTestCertificateRequest()
    {
        Type = RequestTypes.InstallTestCertificate;
    }
}

public sealed class InstallTestCertificateResponse : ResponseBase
{
    public CertificateInfo? Certificate { get; init; }
}

public sealed class ListCertificatesRequest : RequestBase
{
    public ListCertificatesRequest()
    {
        Type = RequestTypes.ListCertificates;
    }
}

public sealed class ListCertificatesResponse : ResponseBase
{
    /// <summary>
    /// Defaults to an empty array, so a response with no list enumerates as empty rather than
    /// throwing.
    /// </summary>
    public IReadOnlyList<CertificateInfo> Certificates { get; init; } = Array.Empty<CertificateInfo>();
}

public sealed class RemoveTestCertificatesRequest : RequestBase
{
    public RemoveTestCertificatesRequest()
    {
        Type = RequestTypes.RemoveTestCertificates;
    }
}

public sealed class RemoveTestCertificatesResponse : ResponseBase
{
    /// <summary>
    /// Stays zero unless set.
    /// </summary>
    public int RemovedCount { get; init; }
}

public sealed class CertificateInfo
{
    public string Subject { get; init; } = "";
    public string Issuer { get; init; } = "";
    public string Thumbprint { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    /// <summary>
    /// The DateTime Kind is not constrained here; it follows whatever the sender or deserializer
    /// produces.
    /// </summary>
    public DateTime NotBefore { get; init; }
    public DateTime NotAfter { get; init; }
}

/// <summary>Sent by the broker to the tray over COM, as JSON with <see cref="JsonDefaults.Options"/>.</summary>
public sealed class SignatureApprovalRequest
{
    /// <summary>
    /// Each string defaults to empty, so fields the sender leaves out read as "" rather than null.
    /// </summary>
    public string SessionId { get; init; } = "";
    public string DocumentName { get; init; } = "";
    public string Origin { get; init; } = "";
    public string KeyId { get; init; } = "";
    /// <summary>
    /// Stays zero when the JSON omits it.
    /// </summary>
    public int OriginProcessId { get; init; }
    public string OriginProcessName { get; init; } = "";
    public string ErrorMessage { get; init; } = "";
}
