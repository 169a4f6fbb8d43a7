/*
 * Internal tray callbacks taking either a typed signature approval request or a session id with a
 * failure message.
 */
namespace VirtualToken.Desktop;

internal interface ITrayNotificationHost
{
    void NotifySignatureRequested(VirtualToken.Contracts.SignatureApprovalRequest request);

    void NotifySigningFailure(string sessionId, string message);

    void NotifySigningSucceeded(string sessionId);
}
