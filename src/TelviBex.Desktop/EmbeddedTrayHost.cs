/*
 * Handles broker signing requests without a tray icon, using the application's dispatcher instead
 * of a window. It shows the same modal approval form and answers each request with an approval or
 * a rejection through BrokerApprovalClient. Failure and success notices are only logged.
 */
using VirtualToken.Contracts;
using WpfApplication = System.Windows.Application;

namespace VirtualToken.Desktop;

internal sealed class EmbeddedTrayHost : ITrayNotificationHost
{
    private readonly Action<string> _log;
    private readonly BrokerApprovalClient _brokerClient = new();

    public EmbeddedTrayHost(Action<string> log)
    {
        _log = log;
        _log("Embedded tray host initialized.");
    }

    public void NotifySignatureRequested(SignatureApprovalRequest request)
    {
        var dispatcher = WpfApplication.Current.Dispatcher;
        if (dispatcher.CheckAccess())
        {
            ShowApprovalDialog(request);
        }
        else
        {
            // Invoke blocks the caller until the dialog is answered.
            dispatcher.Invoke(() => ShowApprovalDialog(request));
        }
    }

    public void NotifySigningFailure(string sessionId, string message)
    {
        _log($"Embedded signing failure notification skipped. SessionId={sessionId} Message={message}");
    }

    public void NotifySigningSucceeded(string sessionId)
    {
        _log($"Embedded signing success notification skipped. SessionId={sessionId}");
    }

    private void ShowApprovalDialog(SignatureApprovalRequest request)
    {
        // Rejects at once when the dispatcher is shutting down, since no dialog can be shown.
        if (WpfApplication.Current.Dispatcher.HasShutdownStarted)
        {
            _brokerClient.RejectPendingSignature(request.SessionId);
            _log($"Embedded host rejected. SessionId={request.SessionId} Reason=Dispatcher unavailable.");
            return;
        }

        _log($"Embedded sign request. SessionId={request.SessionId} Document={request.DocumentName} Origin={request.Origin}");
        using var dialog = new SignatureApprovalForm(request);
        var result = dialog.ShowDialog();
        // A timeout rejects the request whatever the dialog returned and, unlike the tray host,
        // shows no notification.
        if (dialog.TimedOut)
        {
            _brokerClient.RejectPendingSignature(request.SessionId);
            _log($"Embedded approval dialog timed out. SessionId={request.SessionId}");
            return;
        }

        // Approval needs both OK and a non-blank OTP; every other outcome falls through to
        // rejection.
        if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.Otp))
        {
            dialog.RestoreOriginWindow();
            _brokerClient.ApprovePendingSignature(request.SessionId, dialog.Otp);
            _log($"Embedded host approved. SessionId={request.SessionId}");
            return;
        }

        _brokerClient.RejectPendingSignature(request.SessionId);
        _log($"Embedded host rejected. SessionId={request.SessionId}");
    }
}
