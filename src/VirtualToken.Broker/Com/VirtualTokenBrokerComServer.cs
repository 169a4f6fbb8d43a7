/*
 * COM-creatable broker object that implements the dual interface itself, with no generated class
 * interface, under a fixed CLSID and ProgId. Each method is a thin adapter: asynchronous signing
 * goes to SigningRequestStore, the JSON request methods to BrokerOperations, session tokens to
 * SessionStore and approvals to ApprovalSessionStore. The constructor is internal, so the object
 * is built in-process with its stores and handed to COM clients by a class factory.
 */
using System.Runtime.InteropServices;

namespace VirtualToken.Broker.Com;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
[Guid(ClassId)]
[ProgId(ProgId)]
public sealed class VirtualTokenBrokerComServer : IVirtualTokenBroker
{
    /// <summary>
    /// VirtualTokenBrokerLocalServer parses this value as the CLSID under which it registers the
    /// class factory.
    /// </summary>
    public const string ClassId = "A94A6C1C-3656-4D2A-865A-1D7D6269A514";
    public const string ProgId = "VirtualToken.Broker";
    public const string VersionedProgId = "VirtualToken.Broker.1";
    private readonly SigningRequestStore _requestStore;
    private readonly ApprovalSessionStore _approvalSessions;
    private readonly SessionStore _sessionStore;
    private readonly BrokerOperations _operations;
    private readonly Action<string> _log;

    internal VirtualTokenBrokerComServer(
        SigningRequestStore requestStore,
        ApprovalSessionStore approvalSessions,
        SessionStore sessionStore,
        BrokerOperations operations,
        Action<string> log)
    {
        _requestStore = requestStore;
        _approvalSessions = approvalSessions;
        _sessionStore = sessionStore;
        _operations = operations;
        _log = log;
    }

    /// <summary>
    /// The request GUID is returned in D format, hyphenated with no braces, for the client to pass
    /// back to GetResult.
    /// </summary>
    public string EnqueueSign(byte[] hash, string keyId, int originProcessId, string originProcessName)
    {
        return _requestStore.Enqueue(hash, keyId, originProcessId, originProcessName).ToString("D");
    }

    public string EnqueueSignWithCallerJson(byte[] hash, string keyId, int originProcessId, string originProcessName, string callerJson)
    {
        return _requestStore.Enqueue(hash, keyId, originProcessId, originProcessName, callerJson).ToString("D");
    }

    /// <summary>
    /// An id that is not a GUID is logged and otherwise treated like an unfinished request. Both
    /// return null, so a client cannot tell them apart from the result alone.
    /// </summary>
    public object? GetResult(string requestId)
    {
        if (!Guid.TryParse(requestId, out var parsedRequestId))
        {
            _log($"COM GetResult received invalid request id '{requestId}'.");
            return null;
        }

        if (!_requestStore.TryGetResult(parsedRequestId, out var result))
        {
            return null;
        }
        return result;
    }

    public string ResolveCredentialJson(string credentialId)
    {
        _log($"COM ResolveCredentialJson called. CredentialId={credentialId}");
        // The credential is resolved in the ksp-open context for every caller.
        return _operations.SerializeResolveCredential("ksp-open", credentialId);
    }

    public string GetStatusJson(string requestId)
    {
        return _operations.SerializeStatus(requestId);
    }

    public string BeginAuthBurstJson(string requestId)
    {
        return _operations.SerializeBeginAuthBurst(requestId);
    }

    public string SubmitTotpJson(string requestId, string sessionId, string code)
    {
        return _operations.SerializeSubmitTotp(requestId, sessionId, code);
    }

    public string SignHashJson(string requestId, string sessionId, string hash)
    {
        return _operations.SerializeSignHash(requestId, sessionId, hash);
    }

    public string GetCertificateMetadataJson(string requestId, string sessionId)
    {
        return _operations.SerializeGetCertificateMetadata(requestId, sessionId);
    }

    public string InstallTestCertificateJson(string requestId)
    {
        return _operations.SerializeInstallTestCertificate(requestId);
    }

    public string ListCertificatesJson(string requestId)
    {
        return _operations.SerializeListCertificates(requestId);
    }

    public string RemoveTestCertificatesJson(string requestId)
    {
        return _operations.SerializeRemoveTestCertificates(requestId);
    }

    /// <summary>
    /// DateTime.FromOADate reads whole days from the OLE base date, with the fraction as the time
    /// of day. SpecifyKind labels the result UTC without shifting it, so the client must send a UTC
    /// value. No role is stored.
    /// </summary>
    public void SetSession(string accessToken, double expiresAtUtcOaDate)
    {
        var expiresAtUtc = DateTime.SpecifyKind(DateTime.FromOADate(expiresAtUtcOaDate), DateTimeKind.Utc);
        _sessionStore.SetSession(accessToken, expiresAtUtc, null);
        _log($"COM SetSession called. ExpiresAtUtc={expiresAtUtc:O}");
    }

    public void SetSessionWithRole(string accessToken, double expiresAtUtcOaDate, string roleUuid)
    {
        var expiresAtUtc = DateTime.SpecifyKind(DateTime.FromOADate(expiresAtUtcOaDate), DateTimeKind.Utc);
        _sessionStore.SetSession(accessToken, expiresAtUtc, roleUuid);
        _log($"COM SetSessionWithRole called. ExpiresAtUtc={expiresAtUtc:O} RoleUuid={(string.IsNullOrWhiteSpace(roleUuid) ? "<none>" : roleUuid)}");
    }

    /// <summary>
    /// Whether an approval session matched is only logged; the COM caller receives no result.
    /// </summary>
    public void ApprovePendingSignature(string sessionId, string otp)
    {
        var approved = _approvalSessions.Approve(sessionId, otp);
        _log($"COM ApprovePendingSignature called. SessionId={sessionId} Approved={approved}");
    }

    public void RejectPendingSignature(string sessionId)
    {
        var found = _approvalSessions.Reject(sessionId);
        _log($"COM RejectPendingSignature called. SessionId={sessionId} Rejected={found}");
    }

    public void ClearSession()
    {
        _sessionStore.ClearSession();
        _log("COM ClearSession called.");
    }
}
