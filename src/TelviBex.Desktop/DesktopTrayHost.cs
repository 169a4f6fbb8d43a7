/*
 * Owns the tray icon for the desktop window and turns broker signing notifications into UI on the
 * window's dispatcher. A signing request opens a modal approval form. Each path through
 * ShowApprovalDialog ends in either an approval with the entered OTP or a rejection, sent through
 * BrokerApprovalClient. Failure and success notices are posted asynchronously, as a balloon tip or
 * a balance refresh. Clicking the tray icon opens a small menu form for opening the window,
 * toggling launch at sign-in and exiting, and construction also performs the first-run startup
 * registration.
 */
using System.IO;
using System.Windows;
using System.Windows.Forms;
using VirtualToken.Contracts;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace VirtualToken.Desktop;

internal sealed class DesktopTrayHost : IDisposable, ITrayNotificationHost
{
    private readonly MainWindow _mainWindow;
    private readonly Action<string> _log;
    private readonly NotifyIcon _notifyIcon;
    private readonly BrokerApprovalClient _brokerClient = new();
    /// <summary>
    /// False when running from a development workspace; it is passed to the menu form and makes
    /// ToggleLaunchAtSignIn do nothing.
    /// </summary>
    private readonly bool _launchAtSignInEnabled;
    private TrayMenuForm? _menuForm;

    public DesktopTrayHost(MainWindow mainWindow, Action<string> log)
    {
        _mainWindow = mainWindow;
        _log = log;
        _launchAtSignInEnabled = !DesktopStartupManager.IsDevelopmentWorkspace(
            Environment.ProcessPath ?? throw new InvalidOperationException("Unable to resolve desktop executable path."));

        DesktopStartupManager.EnsureRegisteredForInstalledBuilds(log);

        _notifyIcon = new NotifyIcon
        {
            Text = "TelviBex",
            Icon = LoadTrayIcon(),
            Visible = true
        };

        _notifyIcon.MouseUp += NotifyIcon_MouseUp;
        _mainWindow.HiddenToBackground += MainWindow_HiddenToBackground;
        _log("Desktop tray host initialized.");
    }

    public void NotifySignatureRequested(SignatureApprovalRequest request)
    {
        if (_mainWindow.Dispatcher.CheckAccess())
        {
            ShowApprovalDialog(request);
        }
        else
        {
            // Invoke blocks the calling thread until the dialog has been answered, so the caller
            // returns only after the approval or rejection is sent.
            _mainWindow.Dispatcher.Invoke(() => ShowApprovalDialog(request));
        }
    }

    public void NotifySigningFailure(string sessionId, string message)
    {
        // BeginInvoke posts the work and returns at once, unlike the blocking path used for
        // signature requests.
        _mainWindow.Dispatcher.BeginInvoke(() =>
        {
            _log($"Signing failure notification. SessionId={sessionId} Message={message}");

            ShowNotification("Signing failed", message);
        });
    }

    public void NotifySigningSucceeded(string sessionId)
    {
        _mainWindow.Dispatcher.BeginInvoke(async () =>
        {
            _log($"Signing success notification. SessionId={sessionId}; refreshing role balances.");
            await _mainWindow.RefreshRoleBalancesAfterSigningAsync();
        });
    }

    private void ShowApprovalDialog(SignatureApprovalRequest request)
    {
        // No dialog can be shown while the dispatcher is shutting down, so the pending signature
        // is rejected at once.
        if (_mainWindow.Dispatcher.HasShutdownStarted)
        {
            _brokerClient.RejectPendingSignature(request.SessionId);
            _log($"User rejected. SessionId={request.SessionId} Reason=Desktop dispatcher unavailable.");
            return;
        }

        _log($"Received sign request. SessionId={request.SessionId} Document={request.DocumentName} Origin={request.Origin}");
        using var dialog = new SignatureApprovalForm(request);
        var result = dialog.ShowDialog();
        // The timeout is checked before the dialog result, so an expired dialog is rejected
        // whatever it returned.
        if (dialog.TimedOut)
        {
            _brokerClient.RejectPendingSignature(request.SessionId);
            _log($"Approval dialog timed out. SessionId={request.SessionId}");
            ShowNotification("Signing timed out", "The approval request expired before an OTP code was entered.");
            return;
        }

        // Approval needs both OK and a non-blank OTP; any other outcome, including cancel,
        // rejects.
        if (result == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.Otp))
        {
            dialog.RestoreOriginWindow();
            _brokerClient.ApprovePendingSignature(request.SessionId, dialog.Otp);
            _log($"User approved. SessionId={request.SessionId}");
        }
        else
        {
            _brokerClient.RejectPendingSignature(request.SessionId);
            _log($"User rejected. SessionId={request.SessionId}");
        }
    }

    private void ShowNotification(string title, string message)
    {
        // A blank message is replaced with a generic one, and the tip is requested for 5000 ms.
        var balloonText = string.IsNullOrWhiteSpace(message) ? "The request could not be completed." : message;
        _notifyIcon.BalloonTipTitle = title;
        _notifyIcon.BalloonTipText = balloonText;
        _notifyIcon.ShowBalloonTip(5000);
    }

    private void ToggleLaunchAtSignIn()
    {
        if (!_launchAtSignInEnabled)
        {
            return;
        }

        try
        {
            // Reads the current registry state rather than a cached flag, so the toggle flips
            // whatever is actually stored.
            var registered = !DesktopStartupManager.IsRegistered();
            DesktopStartupManager.SetRegistered(registered);
            _menuForm?.SetLaunchAtSignInState(registered, _launchAtSignInEnabled);
        }
        catch (Exception ex)
        {
            _log($"Failed to update startup registration: {ex}");
            ShowNotification("Startup registration failed", ex.Message);
        }
    }

    private void OpenDesktop()
    {
        _mainWindow.RestoreFromBackground();
    }

    private void ExitVirtualToken()
    {
        _mainWindow.RequestExit();
        WpfApplication.Current.Shutdown();
    }

    private void NotifyIcon_MouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button is not (MouseButtons.Right or MouseButtons.Left))
        {
            return;
        }

        ShowTrayMenu(Cursor.Position);
    }

    private void ShowTrayMenu(System.Drawing.Point anchor)
    {
        // Clicking the icon while the menu is open closes the menu, so the icon works as a toggle.
        if (_menuForm is not null && !_menuForm.IsDisposed && _menuForm.Visible)
        {
            _menuForm.Close();
            _menuForm = null;
            return;
        }

        _menuForm?.Dispose();
        _menuForm = new TrayMenuForm(OpenDesktop, ToggleLaunchAtSignIn, ExitVirtualToken, DesktopStartupManager.IsRegistered(), _launchAtSignInEnabled);
        // Each menu form disposes itself and clears the field when it closes, so the next click
        // builds a fresh one.
        _menuForm.FormClosed += (_, _) =>
        {
            _menuForm?.Dispose();
            _menuForm = null;
        };
        _menuForm.ShowNear(anchor);
    }

    public void Dispose()
    {
        _mainWindow.HiddenToBackground -= MainWindow_HiddenToBackground;
        _menuForm?.Close();
        _menuForm?.Dispose();
        // The icon is hidden before disposal so that it leaves the notification area.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }

    private void MainWindow_HiddenToBackground(object? sender, EventArgs e)
    {
        _notifyIcon.BalloonTipTitle = "TelviBex is still running";
        _notifyIcon.BalloonTipText = "TelviBex is still running in the tray. Use this tray icon to open or exit the app.";
        _notifyIcon.BalloonTipIcon = ToolTipIcon.None;
        _notifyIcon.ShowBalloonTip(5000);
    }

    private static System.Drawing.Icon LoadTrayIcon()
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "virtualtoken-app.ico");
            if (File.Exists(iconPath))
            {
                return new System.Drawing.Icon(iconPath);
            }
        }
        catch
        {
        }

        // Falls back to the system shield icon when the file is absent or fails to load.
        return System.Drawing.SystemIcons.Shield;
    }
}
