/*
 * Runs one hash-signing request end to end. It resolves the backend credential for the key and
 * picks a certificate usage from the desktop mode setting or the origin process. It then makes up
 * to three OTP approval rounds. Each round opens an approval session, asks the tray agent over COM
 * to prompt the user, waits for a decision and hands the OTP to the signing provider. Outcomes
 * come back as SigningResult values, and the tray is told of success, timeout and final failure.
 * TrayComNotifier creates a fresh tray COM object for each call, binding late by ProgID, and
 * releases it afterwards.
 */
using System.Text.Json;
using VirtualToken.Contracts;

namespace VirtualToken.Broker;

internal sealed class SigningCoordinator
{
    /// <summary>
    /// Applies to each round, and every retry starts a new 60-second wait, so three rounds can take
    /// about 180 seconds.
    /// </summary>
    private static readonly TimeSpan ApprovalTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Matched case-insensitively against the origin's file name without extension; consulted only
    /// when the mode fixes neither usage.
    /// </summary>
    private static readonly HashSet<string> BrowserProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome",
        "msedge",
        "firefox",
        "brave",
        "iexplore"
    };

    /// <summary>
    /// Only a RetryableOtp failure uses up another round; every other outcome ends the request at
    /// once.
    /// </summary>
    private const int MaxOtpAttempts = 3;

    private readonly ApprovalSessionStore _approvalSessions;
    private readonly TrayComNotifier _trayNotifier;
    private readonly ISigningProvider _signingProvider;
    private readonly BackendCredentialResolver _credentialResolver;
    private readonly Action<string> _log;

    public SigningCoordinator(
        ApprovalSessionStore approvalSessions,
        TrayComNotifier trayNotifier,
        ISigningProvider signingProvider,
        BackendCredentialResolver credentialResolver,
        Action<string> log)
    {
        _approvalSessions = approvalSessions;
        _trayNotifier = trayNotifier;
        _signingProvider = signingProvider;
        _credentialResolver = credentialResolver;
        _log = log;
    }

    /// <summary>
    /// It resolves the credential first and checks the usage against the certificate before any
    /// approval round runs, so a bad key or usage fails without prompting the user. The approval
    /// session id of each round goes to the backend with that round's OTP.
    /// </summary>
    public async Task<SigningResult> SignHashAsync(
        string keyReference,
        string hashBase64,
        string accessToken,
        string? roleUuid,
        string documentName,
        string origin,
        int originProcessId,
        string originProcessName,
        CallerIdentity caller,
        CancellationToken cancellationToken)
    {
        _log($"Sign request received. KeyId={keyReference} Document={documentName} Origin={origin}");

        var credentialResolution = await _credentialResolver
            .ResolveAsync(accessToken, keyReference, cancellationToken)
            .ConfigureAwait(false);
        // Failure here is Hard, and the resolver's error code, HTTP status and source are copied
        // through so the caller sees the backend's reason.
        if (!credentialResolution.Success || !CertificateUsages.IsSupported(credentialResolution.Usage))
        {
            _log($"Credential resolution failed before signing. Message={credentialResolution.Message}");
            return new SigningResult
            {
                Success = false,
                Message = credentialResolution.Message,
                ErrorCode = credentialResolution.ErrorCode,
                HttpStatusCode = credentialResolution.HttpStatusCode,
                FailureSource = credentialResolution.FailureSource,
                FailureKind = SigningFailureKind.Hard
            };
        }

        // Loaded on every request, so a changed mode takes effect on the next signature.
        var desktopModeSettings = DesktopModeSettingsStore.Load();
        var usage = SelectUsage(desktopModeSettings.Mode, originProcessName);
        // The caller is replaced by a copy tagged "authentication" or "signing", and that copy is
        // what the backend receives.
        caller = caller.WithLocalClassification(UsageToLocalClassification(usage));
        _log($"Signing usage selected. Mode={desktopModeSettings.Mode} OriginProcess={originProcessName} Usage={usage}");
        // A unified certificate skips this check. Otherwise the names must match ignoring case:
        // for example, with chrome.exe as origin and no fixed mode, the selected usage is
        // ClientAuthentication, and a DocumentSigning certificate yields usage_mismatch.
        if (!credentialResolution.IsUnifiedSingleCertificate &&
            !string.Equals(credentialResolution.Usage, usage, StringComparison.OrdinalIgnoreCase))
        {
            var mismatch = $"Installed certificate usage '{credentialResolution.Usage}' does not match selected usage '{usage}'.";
            _log($"Signing usage mismatch. {mismatch}");
            return new SigningResult
            {
                Success = false,
                Message = mismatch,
                ErrorCode = "usage_mismatch",
                FailureSource = "frontend",
                FailureKind = SigningFailureKind.Hard
            };
        }

        SigningResult? lastResult = null;
        for (var attempt = 1; attempt <= MaxOtpAttempts; attempt++)
        {
            // Each round opens a new session, so a retry gets a new SessionId, and the tray and
            // backend see a different id per round.
            var pending = _approvalSessions.CreateSession(keyReference, hashBase64, documentName, origin);
            _log($"OTP attempt started. Attempt={attempt} ApprovalSessionId={pending.SessionId} KeyId={keyReference}");

            var approvalRequest = new SignatureApprovalRequest
            {
                SessionId = pending.SessionId,
                DocumentName = pending.DocumentName,
                Origin = pending.Origin,
                KeyId = pending.KeyId,
                OriginProcessId = originProcessId,
                OriginProcessName = originProcessName,
                ErrorMessage = attempt == 1
                    ? string.Empty
                    : "That code was not accepted. Enter a fresh 6-digit code."
            };

            // Without the tray there is no way to collect an OTP, so the request ends Hard, and
            // the message carries the COM exception text.
            if (!_trayNotifier.TryNotifySignatureRequested(approvalRequest, out var trayMessage))
            {
                return new SigningResult
                {
                    Success = false,
                    Message = $"Tray agent unavailable: {trayMessage}",
                    ErrorCode = "tray_unavailable",
                    FailureSource = "frontend",
                    FailureKind = SigningFailureKind.Hard
                };
            }

            _log($"Waiting for OTP approval. ApprovalSessionId={pending.SessionId}");
            var decision = await _approvalSessions.WaitForDecisionAsync(
                pending.SessionId,
                ApprovalTimeout,
                cancellationToken).ConfigureAwait(false);

            // Timeout is checked before approval. The tray is told to drop the prompt, and the
            // result is UserCancelled rather than Hard.
            if (decision.TimedOut)
            {
                _log($"OTP approval timed out. ApprovalSessionId={pending.SessionId}");
                _trayNotifier.NotifySigningFailure(pending.SessionId, "Signing timed out before an OTP code was entered.");
                return new SigningResult
                {
                    Success = false,
                    Message = "Signing approval timed out.",
                    ErrorCode = "approval_timed_out",
                    FailureSource = "frontend",
                    FailureKind = SigningFailureKind.UserCancelled
                };
            }

            // A rejection and an approval with a blank OTP both count as rejected, and no tray
            // notification is sent on this path.
            if (!decision.Approved || string.IsNullOrWhiteSpace(decision.Otp))
            {
                _log($"Signing request rejected. ApprovalSessionId={pending.SessionId}");
                return new SigningResult
                {
                    Success = false,
                    Message = "Signing approval rejected.",
                    ErrorCode = "approval_rejected",
                    FailureSource = "frontend",
                    FailureKind = SigningFailureKind.UserCancelled
                };
            }

            _log($"OTP received. ApprovalSessionId={pending.SessionId}");
            _log($"Calling backend. ApprovalSessionId={pending.SessionId}");
            lastResult = await _signingProvider.SignHashAsync(
                usage,
                hashBase64,
                accessToken,
                roleUuid,
                decision.Otp,
                pending.SessionId,
                caller,
                cancellationToken).ConfigureAwait(false);

            if (lastResult.Success)
            {
                _log($"Signature returned. ApprovalSessionId={pending.SessionId}");
                _trayNotifier.NotifySigningSucceeded(pending.SessionId);
                return lastResult;
            }

            // For example, RetryableOtp on rounds 1 and 2 starts a new round, but on round 3 it
            // falls through to the failure notice and is returned as is.
            if (lastResult.FailureKind == SigningFailureKind.RetryableOtp && attempt < MaxOtpAttempts)
            {
                _log($"OTP rejected by backend; retrying. Attempt={attempt} ApprovalSessionId={pending.SessionId}");
                continue;
            }

            _trayNotifier.NotifySigningFailure(pending.SessionId, lastResult.Message);
            return lastResult;
        }

        return lastResult ?? new SigningResult
        {
            Success = false,
            Message = "Signing failed.",
            ErrorCode = "signing_failed",
            FailureSource = "frontend",
            FailureKind = SigningFailureKind.Hard
        };
    }

    /// <summary>
    /// The fixed modes force a usage; any other mode decides by origin. For example, "msedge.exe"
    /// gives ClientAuthentication and "winword" gives DocumentSigning.
    /// </summary>
    private static string SelectUsage(DesktopUsageMode mode, string originProcessName)
        => mode switch
        {
            DesktopUsageMode.ClientAuthentication => CertificateUsages.ClientAuthentication,
            DesktopUsageMode.DocumentSigning => CertificateUsages.DocumentSigning,
            _ => IsBrowserOrigin(originProcessName)
                ? CertificateUsages.ClientAuthentication
                : CertificateUsages.DocumentSigning
        };

    private static bool IsBrowserOrigin(string originProcessName)
    {
        // Strips directory and extension, so "C:\Apps\firefox.exe" becomes "firefox"; a null name
        // becomes empty and counts as not a browser.
        var name = Path.GetFileNameWithoutExtension(originProcessName ?? string.Empty);
        return BrowserProcessNames.Contains(name);
    }

    /// <summary>
    /// Any usage other than the two known ones maps to "unknown".
    /// </summary>
    private static string UsageToLocalClassification(string usage)
        => string.Equals(usage, CertificateUsages.ClientAuthentication, StringComparison.OrdinalIgnoreCase)
            ? "authentication"
            : string.Equals(usage, CertificateUsages.DocumentSigning, StringComparison.OrdinalIgnoreCase)
                ? "signing"
                : "unknown";
}

/// <summary>
/// FailureKind decides the coordinator's retry: only RetryableOtp leads to another OTP round.
/// </summary>
internal sealed class SigningResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public string? ErrorCode { get; init; }

    public int? HttpStatusCode { get; init; }

    public string FailureSource { get; init; } = string.Empty;

    public string? Signature { get; init; }

    public SigningFailureKind FailureKind { get; init; }
}

/// <summary>
/// Only TryNotifySignatureRequested reports failure. The other two swallow every exception, so a
/// tray problem never changes a signing result that is already decided.
/// </summary>
internal sealed class TrayComNotifier
{
    private const string TrayProgId = "VirtualToken.Tray";

    public bool TryNotifySignatureRequested(SignatureApprovalRequest request, out string message)
    {
        try
        {
            using var tray = CreateTrayInvoker();
            // The whole request goes to the tray as one JSON string serialized with the shared
            // options.
            tray.Invoke("NotifySignatureRequested", JsonSerializer.Serialize(request, JsonDefaults.Options));
            message = "Tray notified.";
            return true;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    public void NotifySigningFailure(string sessionId, string message)
    {
        try
        {
            using var tray = CreateTrayInvoker();
            tray.Invoke("NotifySigningFailure", sessionId, message);
        }
        catch
        {
        }
    }

    public void NotifySigningSucceeded(string sessionId)
    {
        try
        {
            using var tray = CreateTrayInvoker();
            tray.Invoke("NotifySigningSucceeded", sessionId);
        }
        catch
        {
        }
    }

    private static ComInvoker CreateTrayInvoker()
    {
        // throwOnError: true already throws when the ProgID is not registered, so the ?? branch
        // only covers a null return.
        var trayType = Type.GetTypeFromProgID(TrayProgId, throwOnError: true)
            ?? throw new InvalidOperationException($"Unable to resolve COM ProgID '{TrayProgId}'.");
        var tray = Activator.CreateInstance(trayType)
            ?? throw new InvalidOperationException("Unable to create Tray COM instance.");
        return new ComInvoker(trayType, tray);
    }

    /// <summary>
    /// Calls tray methods by name through InvokeMember with the arguments in order. Dispose
    /// releases the runtime callable wrapper at once instead of waiting for garbage collection.
    /// </summary>
    private sealed class ComInvoker : IDisposable
    {
        private readonly Type _type;
        private readonly object _instance;

        public ComInvoker(Type type, object instance)
        {
            _type = type;
            _instance = instance;
        }

        public object? Invoke(string methodName, params object?[] args)
            => _type.InvokeMember(
                methodName,
                System.Reflection.BindingFlags.InvokeMethod,
                binder: null,
                _instance,
                args);

        public void Dispose()
        {
            // ReleaseComObject throws on an object that is not a COM object, hence the guard.
            if (System.Runtime.InteropServices.Marshal.IsComObject(_instance))
            {
                _ = System.Runtime.InteropServices.Marshal.ReleaseComObject(_instance);
            }
        }
    }
}
