/*
 * Drives the desktop window: OAuth sign-in, loading the account's certificates and roles, saving
 * the usage mode and role choices, and diagnostic buttons that call the broker and show its reply.
 * Every action runs through RunAsync, which clears the message line, shows any failure there and
 * then refreshes the sign-in controls. OAuth token events are moved onto the dispatcher. There, a
 * new token is handed to the broker with the saved role, and a cleared token wipes the lists and
 * the broker session. The last session id a broker reply carries is kept and sent with later
 * certificate, TOTP and signing calls.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using VirtualToken.Contracts;

namespace VirtualToken.Desktop;

public partial class MainWindow : Window
{
    // Often enough that a token about to expire is refreshed, and handed to the broker, before the broker's session runs out.
    private static readonly TimeSpan TokenCheckInterval = TimeSpan.FromSeconds(15);

    private readonly OAuthService _oauthService;
    private readonly BackendCertificateService _certificateService;
    private readonly BackendRoleService _roleService;
    private readonly BrokerComClient _brokerClient = new();
    private readonly DispatcherTimer _tokenTimer;
    /// <summary>
    /// Set only by RequestExit. Until then, OnClosing hides the window instead of closing it.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Raised while code fills or resets the combo boxes, so their SelectionChanged handlers skip
    /// selections the user did not make.
    /// </summary>
    private bool _loadingSelections;
    /// <summary>
    /// Empty until a broker reply carries a session id. A later reply without one keeps the
    /// previous id.
    /// </summary>
    private string _brokerSessionId = string.Empty;

    public MainWindow()
    {
        InitializeComponent();

        // A blank or unset variable falls back to the default authority.
        var authority = Environment.GetEnvironmentVariable("VIRTUALTOKEN_AUTH_AUTHORITY");
        _oauthService = new OAuthService(new OAuthOptions
        {
            Authority = string.IsNullOrWhiteSpace(authority) ? OAuthOptions.DefaultAuthority : authority
        });
        // One client is shared by the certificate and role services, so both send tokens from the
        // same OAuth service.
        var httpClient = new AuthenticatedHttpClient(_oauthService);
        _certificateService = new BackendCertificateService(httpClient);
        _roleService = new BackendRoleService(httpClient);

        // InvokeAsync runs the handlers on the window's dispatcher. RunAsync turns any failure
        // into a message instead of an unhandled exception.
        _oauthService.TokensUpdated += tokens => Dispatcher.InvokeAsync(() => RunAsync(() => HandSessionToBrokerAsync(tokens.AccessToken, tokens.ExpiresAt)));
        _oauthService.TokensCleared += () => Dispatcher.InvokeAsync(() => RunAsync(OnTokensClearedAsync));

        _tokenTimer = new DispatcherTimer { Interval = TokenCheckInterval };
        // Each tick only asks for a valid token and discards it. Any hand-off of a new token to
        // the broker happens through the TokensUpdated handler above.
        _tokenTimer.Tick += async (_, _) => await RunAsync(() => _oauthService.GetValidAccessTokenAsync(DesktopLogger.Log));

        // Keeps the initial selection, loaded from the saved settings, from being written straight
        // back as a user change.
        _loadingSelections = true;
        UsageModeCombo.ItemsSource = Enum.GetValues<DesktopUsageMode>();
        UsageModeCombo.SelectedItem = DesktopModeSettingsStore.Load().Mode;
        _loadingSelections = false;
        UpdateAccountState();
    }

    /// <summary>Raised when closing the window hid it to the tray instead of exiting.</summary>
    public event EventHandler? HiddenToBackground;

    public void StartHidden()
    {
        // The window gets its handle without being shown, so the tray can bring it up later.
        new WindowInteropHelper(this).EnsureHandle();
        DesktopLogger.Log("Desktop started in the background.");
    }

    public void RestoreFromBackground()
    {
        Show();
        // Show does not undo minimizing, so the state is reset before Activate brings the window
        // forward.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    /// <summary>Lets the next close exit instead of hiding to the tray.</summary>
    public void RequestExit()
    {
        _exitRequested = true;
    }

    /// <summary>
    /// When signed out, this returns a completed task without calling the role API. Otherwise it
    /// reloads only the roles and leaves the certificate list as it is.
    /// </summary>
    public Task RefreshRoleBalancesAfterSigningAsync()
        => _oauthService.IsLoggedIn ? RunAsync(LoadRolesAsync) : Task.CompletedTask;

    protected override void OnClosing(CancelEventArgs e)
    {
        // Unless RequestExit was called first, closing is cancelled and the window is hidden, so
        // the timer and the broker session keep running.
        if (!_exitRequested)
        {
            e.Cancel = true;
            Hide();
            HiddenToBackground?.Invoke(this, EventArgs.Empty);
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timer is stopped first, so no further tick calls into the disposed OAuth service.
        _tokenTimer.Stop();
        _oauthService.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// If LoginAsync throws, the timer is not started. The final UpdateAccountState in RunAsync
    /// then re-enables the button, because the user is still signed out.
    /// </summary>
    private async void SignIn_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        SignInButton.IsEnabled = false;
        await _oauthService.LoginAsync(DesktopLogger.Log);
        _tokenTimer.Start();
        UpdateAccountState();
        await LoadAccountAsync();
    });

    /// <summary>
    /// Only clears the tokens. The UI reset and the broker clear are left to the TokensCleared
    /// handler.
    /// </summary>
    private void SignOut_Click(object sender, RoutedEventArgs e) => _oauthService.ClearTokens();

    private async void RefreshAccount_Click(object sender, RoutedEventArgs e) => await RunAsync(LoadAccountAsync);

    private async void RolesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips programmatic selections made under the guard, and cleared selections, where
        // SelectedItem is null.
        if (_loadingSelections || RolesCombo.SelectedItem is not BackendRole role)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // Passing null for the mode keeps the saved mode. The role is saved even when signed
            // out.
            SaveSettings(null, role.RoleUuid);
            DesktopLogger.Log($"Role selected. RoleUuid={role.RoleUuid}");
            if (_oauthService.IsLoggedIn)
            {
                // HandSessionToBrokerAsync reads the role from the settings just saved. The broker
                // session therefore switches to the new role at once.
                await HandSessionToBrokerAsync(await _oauthService.GetValidAccessTokenAsync(DesktopLogger.Log), _oauthService.ExpiresAt!.Value);
            }
        });
    }

    private async void UsageModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingSelections || UsageModeCombo.SelectedItem is not DesktopUsageMode mode)
        {
            return;
        }

        await RunAsync(() =>
        {
            SaveSettings(mode, null);
            DesktopLogger.Log($"Usage mode saved. Mode={mode}");
            return Task.CompletedTask;
        });
    }

    private async void BrokerStatus_Click(object sender, RoutedEventArgs e)
        => await RunBrokerToolAsync(() => _brokerClient.GetStatusAsync(NewRequestId()));

    private async void CertificateMetadata_Click(object sender, RoutedEventArgs e)
        => await RunBrokerToolAsync(
            () => _brokerClient.GetCertificateMetadataAsync(NewRequestId(), _brokerSessionId),
            response => DescribeCertificate(response.Certificate));

    private async void InstallTestCertificate_Click(object sender, RoutedEventArgs e)
        => await RunBrokerToolAsync(
            () => _brokerClient.InstallTestCertificateAsync(NewRequestId()),
            response => DescribeCertificate(response.Certificate));

    private async void ListCertificates_Click(object sender, RoutedEventArgs e)
        => await RunBrokerToolAsync(
            () => _brokerClient.ListCertificatesAsync(NewRequestId()),
            response => string.Join(Environment.NewLine, response.Certificates.Select(DescribeCertificate)));

    private async void RemoveTestCertificates_Click(object sender, RoutedEventArgs e)
        => await RunBrokerToolAsync(() => _brokerClient.RemoveTestCertificatesAsync(NewRequestId()));

    private async void BeginAuthBurst_Click(object sender, RoutedEventArgs e)
        => await RunBrokerToolAsync(() => _brokerClient.BeginAuthBurstAsync(NewRequestId()));

    private async void SubmitTotp_Click(object sender, RoutedEventArgs e)
        => await RunBrokerToolAsync(() => _brokerClient.SubmitTotpAsync(NewRequestId(), _brokerSessionId, TotpCodeBox.Text.Trim()));

    private async void SignHash_Click(object sender, RoutedEventArgs e)
    {
        // The UTF-8 bytes of the text are hashed with SHA-256 and sent as base64, so the broker
        // signs the digest, not the text. Even an empty box gives a 32-byte digest, which is 44
        // base64 characters.
        var hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(SignTextBox.Text)));
        await RunBrokerToolAsync(
            () => _brokerClient.SignHashAsync(NewRequestId(), _brokerSessionId, hash),
            response => string.IsNullOrWhiteSpace(response.Signature) ? string.Empty : $"Signature: {response.Signature}");
    }

    /// <summary>
    /// Shared path for the broker buttons. It runs the call and keeps any non-blank session id. It
    /// then shows the message, auth state and session id, with the optional details on a second
    /// line when they are not blank.
    /// </summary>
    private Task RunBrokerToolAsync<TResponse>(Func<Task<TResponse>> call, Func<TResponse, string>? details = null)
        where TResponse : ResponseBase
        => RunAsync(async () =>
        {
            var response = await call();
            if (!string.IsNullOrWhiteSpace(response.SessionId))
            {
                _brokerSessionId = response.SessionId;
            }

            var extra = details?.Invoke(response);
            BrokerOutput.Text = $"{response.Message} (AuthState={response.AuthState}, SessionId={response.SessionId})"
                + (string.IsNullOrWhiteSpace(extra) ? string.Empty : Environment.NewLine + extra);
            DesktopLogger.Log($"Broker answered. Type={typeof(TResponse).Name} Success={response.Success} Message={response.Message}");
        });

    private async Task HandSessionToBrokerAsync(string accessToken, DateTimeOffset expiresAt)
    {
        // The role is read from the settings at every hand-off, so the broker gets the latest
        // saved choice, or null when none is saved.
        var roleUuid = DesktopModeSettingsStore.Load().SelectedRoleUuid;
        await _brokerClient.SetSessionAsync(accessToken, expiresAt.UtcDateTime, roleUuid);
        DesktopLogger.Log($"Session handed to the broker. ExpiresAt={expiresAt:O} RoleUuid={roleUuid ?? "<none>"}");
    }

    private async Task OnTokensClearedAsync()
    {
        _tokenTimer.Stop();
        // The UI is reset before ClearSessionAsync, so the window shows the signed-out state even
        // if the broker call throws. RunAsync then reports that failure.
        CertificatesList.ItemsSource = null;
        DualCertModeText.Text = string.Empty;
        _loadingSelections = true;
        RolesCombo.ItemsSource = null;
        _loadingSelections = false;
        UpdateAccountState();
        await _brokerClient.ClearSessionAsync();
        DesktopLogger.Log("Signed out; broker session cleared.");
    }

    private async Task LoadAccountAsync()
    {
        var certificates = await _certificateService.FetchCertificatesAsync(DesktopLogger.Log);
        DualCertModeText.Text = $"Dual-certificate mode: {certificates.DualCertMode}";
        CertificatesList.ItemsSource = certificates.Certificates;
        // Roles load only after the certificates. A certificate failure throws before this call
        // and leaves the role list as it was.
        await LoadRolesAsync();
    }

    private async Task LoadRolesAsync()
    {
        var roles = await _roleService.FetchRolesAsync(DesktopLogger.Log);
        var selectedRoleUuid = DesktopModeSettingsStore.Load().SelectedRoleUuid;
        _loadingSelections = true;
        RolesCombo.ItemsSource = roles;
        // The saved uuid is matched ignoring case. With no match, or no saved role, nothing is
        // selected, and the guard keeps the change from being saved.
        RolesCombo.SelectedItem = roles.FirstOrDefault(role => string.Equals(role.RoleUuid, selectedRoleUuid, StringComparison.OrdinalIgnoreCase));
        _loadingSelections = false;
    }

    private void UpdateAccountState()
    {
        var signedIn = _oauthService.IsLoggedIn;
        AccountStatusText.Text = signedIn ? $"Signed in. Session valid until {_oauthService.ExpiresAt:HH:mm:ss}." : "Not signed in.";
        SignInButton.IsEnabled = !signedIn;
        SignOutButton.IsEnabled = signedIn;
    }

    /// <summary>
    /// Clears the message line so an old error does not linger. On failure, only the exception
    /// message is shown, while the full exception goes to the log.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            MessageText.Text = string.Empty;
            await action();
        }
        catch (Exception ex)
        {
            MessageText.Text = ex.Message;
            DesktopLogger.Log($"Desktop action failed: {ex}");
        }
        finally
        {
            UpdateAccountState();
        }
    }

    /// <summary>Saves what changed and keeps the other settings as they are.</summary>
    private static void SaveSettings(DesktopUsageMode? mode, string? selectedRoleUuid)
    {
        // The store is read again right before writing. For example, SaveSettings(mode, null)
        // writes the new mode together with the stored role uuid and managed certificates.
        var settings = DesktopModeSettingsStore.Load();
        DesktopModeSettingsStore.Save(new DesktopModeSettings
        {
            Mode = mode ?? settings.Mode,
            SelectedRoleUuid = selectedRoleUuid ?? settings.SelectedRoleUuid,
            ManagedCertificates = settings.ManagedCertificates
        });
    }

    private static string DescribeCertificate(CertificateInfo? certificate)
        => certificate is null
            ? string.Empty
            : $"{certificate.Subject} | Issuer={certificate.Issuer} | Thumbprint={certificate.Thumbprint} | Valid {certificate.NotBefore:yyyy-MM-dd} to {certificate.NotAfter:yyyy-MM-dd}";

    /// <summary>
    /// The "D" format gives the hyphenated 36-character form, and each broker call gets a fresh id.
    /// </summary>
    private static string NewRequestId() => Guid.NewGuid().ToString("D");
}
