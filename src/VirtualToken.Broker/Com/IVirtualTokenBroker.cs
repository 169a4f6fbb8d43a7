/*
 * Declares the COM contract the broker exposes to out-of-process clients, callable through its
 * vtable or through IDispatch by the fixed DispIds. Signing is asynchronous: EnqueueSign returns a
 * request id, and the caller polls GetResult with it until a terminal result appears. The Json
 * methods take and return strings. SetSession or SetSessionWithRole must supply an access token
 * before any enqueued signing can succeed.
 */
using System.Runtime.InteropServices;

namespace VirtualToken.Broker.Com;

[ComVisible(true)]
[Guid("4EE413AE-1AE7-4A77-8C3A-18D1A11E234B")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IVirtualTokenBroker
{
    /// <summary>
    /// The hash arrives as a SAFEARRAY of bytes, and the returned string is the request GUID to
    /// pass to GetResult.
    /// </summary>
    [DispId(1)]
    string EnqueueSign(
        [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] hash,
        [MarshalAs(UnmanagedType.BStr)] string keyId,
        int originProcessId,
        [MarshalAs(UnmanagedType.BStr)] string originProcessName);

    /// <summary>
    /// Returns a VARIANT: the signature bytes on success, a JSON failure string on failure, or
    /// empty while the request is unknown or still running.
    /// </summary>
    [DispId(2)]
    [return: MarshalAs(UnmanagedType.Struct)]
    object? GetResult([MarshalAs(UnmanagedType.BStr)] string requestId);

    [DispId(3)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string ResolveCredentialJson([MarshalAs(UnmanagedType.BStr)] string credentialId);

    [DispId(4)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetStatusJson([MarshalAs(UnmanagedType.BStr)] string requestId);

    [DispId(5)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string BeginAuthBurstJson([MarshalAs(UnmanagedType.BStr)] string requestId);

    [DispId(6)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string SubmitTotpJson(
        [MarshalAs(UnmanagedType.BStr)] string requestId,
        [MarshalAs(UnmanagedType.BStr)] string sessionId,
        [MarshalAs(UnmanagedType.BStr)] string code);

    [DispId(7)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string SignHashJson(
        [MarshalAs(UnmanagedType.BStr)] string requestId,
        [MarshalAs(UnmanagedType.BStr)] string sessionId,
        [MarshalAs(UnmanagedType.BStr)] string hash);

    [DispId(8)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetCertificateMetadataJson(
        [MarshalAs(UnmanagedType.BStr)] string requestId,
        [MarshalAs(UnmanagedType.BStr)] string sessionId);

    [DispId(9)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string InstallTestCertificateJson([MarshalAs(UnmanagedType.BStr)] string requestId);

    [DispId(10)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string ListCertificatesJson([MarshalAs(UnmanagedType.BStr)] string requestId);

    [DispId(11)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string RemoveTestCertificatesJson([MarshalAs(UnmanagedType.BStr)] string requestId);

    /// <summary>
    /// The expiry is an OLE Automation date, and the server treats it as UTC.
    /// </summary>
    [DispId(12)]
    void SetSession([MarshalAs(UnmanagedType.BStr)] string accessToken, double expiresAtUtcOaDate);

    /// <summary>
    /// The outcome of the approval is not reported to the caller; the server only logs it.
    /// </summary>
    [DispId(13)]
    void ApprovePendingSignature(
        [MarshalAs(UnmanagedType.BStr)] string sessionId,
        [MarshalAs(UnmanagedType.BStr)] string otp);

    [DispId(14)]
    void RejectPendingSignature([MarshalAs(UnmanagedType.BStr)] string sessionId);

    [DispId(15)]
    void ClearSession();

    [DispId(16)]
    void SetSessionWithRole(
        [MarshalAs(UnmanagedType.BStr)] string accessToken,
        double expiresAtUtcOaDate,
        [MarshalAs(UnmanagedType.BStr)] string roleUuid);

    /// <summary>
    /// Same as EnqueueSign, with an extra JSON caller description; unparseable JSON does not reject
    /// the request.
    /// </summary>
    [DispId(17)]
    string EnqueueSignWithCallerJson(
        [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] hash,
        [MarshalAs(UnmanagedType.BStr)] string keyId,
        int originProcessId,
        [MarshalAs(UnmanagedType.BStr)] string originProcessName,
        [MarshalAs(UnmanagedType.BStr)] string callerJson);
}
