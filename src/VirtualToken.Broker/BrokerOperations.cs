/*
 * Turns each broker request into a JSON response string. Every public method consults the session
 * store, signing coordinator, credential resolver, certificate provider or certificate store
 * service. It then wraps the outcome in a response contract and passes it through the shared
 * Serialize helper. Status, auth-burst and TOTP calls report session state directly, while
 * credential resolution and hash signing first require an authenticated broker session with a
 * non-blank access token. Async collaborators are awaited with GetAwaiter().GetResult(), so each
 * call blocks the calling thread. Credential and signing failures come back as Success=false
 * responses, while the other methods let collaborator exceptions propagate.
 */
using System.Text.Json;

using VirtualToken.Contracts;

namespace VirtualToken.Broker;

/// <summary>
/// Holds no state beyond the injected collaborators and the log callback, and reads fresh session
/// data from _sessions on every request.
/// </summary>
internal sealed class BrokerOperations
{
    private readonly SessionStore _sessions;
    private readonly SigningCoordinator _signingCoordinator;
    private readonly ICertificateProvider _certificateProvider;
    private readonly CertificateStoreService _certificateStoreService;
    private readonly BackendCredentialResolver _credentialResolver;
    private readonly Action<string> _log;

    public BrokerOperations(
        SessionStore sessions,
        SigningCoordinator signingCoordinator,
        ICertificateProvider certificateProvider,
        CertificateStoreService certificateStoreService,
        BackendCredentialResolver credentialResolver,
        Action<string> log)
    {
        _sessions = sessions;
        _signingCoordinator = signingCoordinator;
        _certificateProvider = certificateProvider;
        _certificateStoreService = certificateStoreService;
        _credentialResolver = credentialResolver;
        _log = log;
    }

    /// <summary>
    /// Reports the latest session whichever session the caller holds; any state other than the
    /// three named ones falls to the idle message.
    /// </summary>
    public string SerializeStatus(string requestId)
    {
        var snapshot = _sessions.GetLatestSnapshot();
        var message = snapshot.State switch
        {
            AuthState.Authenticated => "Broker is authenticated.",
            AuthState.AwaitingTotp => "Broker is awaiting a TOTP code.",
            AuthState.Expired => "Authentication session expired.",
            _ => "Broker is idle."
        };

        return Serialize(new GetStatusResponse
        {
            Success = true,
            Message = message,
            RequestId = requestId,
            SessionId = snapshot.SessionId,
            AuthState = snapshot.State,
            ExpiresAt = snapshot.ExpiresAt
        });
    }

    public string SerializeBeginAuthBurst(string requestId)
    {
        // BeginAuthBurst changes session state; Success is always true and the returned snapshot
        // supplies the session id, state and expiry sent back.
        var snapshot = _sessions.BeginAuthBurst();
        return Serialize(new BeginAuthBurstResponse
        {
            Success = true,
            Message = "Authentication started. Awaiting TOTP code.",
            RequestId = requestId,
            SessionId = snapshot.SessionId,
            AuthState = snapshot.State,
            ExpiresAt = snapshot.ExpiresAt
        });
    }

    public string SerializeSubmitTotp(string requestId, string sessionId, string code)
    {
        // SubmitTotp builds the complete response itself, so this method only serializes it.
        return Serialize(_sessions.SubmitTotp(requestId, sessionId, code));
    }

    public string SerializeResolveCredential(string requestId, string credentialId)
    {
        _log($"Resolving credential {Safe(credentialId)}");
        // Uses the broker-wide session rather than a caller-supplied session id, so every caller
        // sees the same authentication status.
        var snapshot = _sessions.GetBrokerSession();
        if (!snapshot.IsAuthenticated || string.IsNullOrWhiteSpace(snapshot.AccessToken))
        {
            _log("Credential invalid");
            return Serialize(new ResolveCredentialResponse
            {
                Success = false,
                Message = "Not authenticated",
                RequestId = requestId,
                AuthState = snapshot.State,
                ExpiresAt = snapshot.ExpiresAt
            });
        }

        ResolveCredentialResult result;
        try
        {
            // Blocks on the resolver with no cancellation; an exception is logged with its type
            // and message but reported only as a generic resolver error.
            result = _credentialResolver.ResolveAsync(snapshot.AccessToken, credentialId, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _log($"Credential resolver error. CredentialId={Safe(credentialId)} Type={ex.GetType().Name} Message={ex.Message}");
            return Serialize(new ResolveCredentialResponse
            {
                Success = false,
                Message = "Credential resolver error",
                RequestId = requestId,
                AuthState = snapshot.State,
                ExpiresAt = snapshot.ExpiresAt
            });
        }
        // A resolver that returns normally but unsuccessfully has its own message passed through
        // to the caller.
        if (!result.Success)
        {
            _log("Credential invalid");
            return Serialize(new ResolveCredentialResponse
            {
                Success = false,
                Message = result.Message,
                RequestId = requestId,
                AuthState = snapshot.State,
                ExpiresAt = snapshot.ExpiresAt
            });
        }

        _log("Credential valid");
        // Expiry prefers the credential's own value and falls back to the session's; missing key
        // metadata yields empty strings and zero sizes rather than nulls.
        return Serialize(new ResolveCredentialResponse
        {
            Success = true,
            Message = "Credential valid",
            RequestId = requestId,
            AuthState = snapshot.State,
            ExpiresAt = result.ExpiresAt ?? snapshot.ExpiresAt,
            CredentialId = result.CredentialId,
            Subject = result.Subject,
            KeyAlgorithm = result.KeyMetadata?.KeyAlgorithm ?? string.Empty,
            Curve = result.KeyMetadata?.Curve ?? string.Empty,
            KeyBits = result.KeyMetadata?.KeyBits ?? 0,
            ComponentSize = result.KeyMetadata?.ComponentSize ?? 0
        });
    }

    /// <summary>
    /// Checks the hash and signing session, then calls the signing coordinator up to three times
    /// under one shared 90-second timeout; only a Transient failure on attempt 1 or 2 leads to
    /// another attempt.
    /// </summary>
    public string SerializeSignHash(string requestId, string sessionId, string hash)
    {
        // The caller identity is fixed for every request rather than read from the requesting
        // process, and the same name serves as both application name and executable path.
        const string callerAppName = "Obdelix Sign";
        const string callerKind = "desktop_app";
        var callerExecutablePath = "Obdelix Sign";

        _log($"RequestId={Safe(requestId)} SessionId={Safe(sessionId)} Type={RequestTypes.SignHash} Stage=Start Result=<pending> DurationMs=<pending>");
        // A blank hash is rejected before any session lookup, so this response carries no auth
        // state or expiry.
        if (string.IsNullOrWhiteSpace(hash))
        {
            return Serialize(new SignHashResponse
            {
                Success = false,
                Message = "Hash must not be empty.",
                RequestId = requestId,
                SessionId = sessionId
            });
        }

        // The validated state and expiry are echoed on the later responses, except the
        // not-authenticated and auth-required paths.
        var validation = _sessions.ValidateSigningSession(requestId, sessionId);
        if (!validation.Success)
        {
            return Serialize(new SignHashResponse
            {
                Success = false,
                Message = validation.Message,
                RequestId = requestId,
                SessionId = sessionId,
                AuthState = validation.State,
                ExpiresAt = validation.ExpiresAt
            });
        }

        // One token covers all attempts, so a slow first attempt leaves less time for retries; the
        // source is disposed when the method returns.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        SigningResult? lastFailure = null;
        // Example: Transient on attempts 1 and 2 retries; Transient again on attempt 3 reaches the
        // break, and the final response carries attempt 3's message.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            _log($"RequestId={Safe(requestId)} SessionId={Safe(sessionId)} Type={RequestTypes.SignHash} Attempt={attempt} Stage=Start Result=<pending> DurationMs=<pending>");
            try
            {
                // Reread on each attempt so a change to the token or authentication state between
                // retries takes effect.
                var currentSnapshot = _sessions.GetBrokerSession();
                if (!currentSnapshot.IsAuthenticated || string.IsNullOrWhiteSpace(currentSnapshot.AccessToken))
                {
                    return Serialize(new SignHashResponse
                    {
                        Success = false,
                        Message = "Broker is not authenticated",
                        RequestId = requestId,
                        SessionId = sessionId,
                        AuthState = currentSnapshot.State,
                        ExpiresAt = currentSnapshot.ExpiresAt
                    });
                }

                // The process id passed is the broker's own, not the requester's; the timeout
                // token is forwarded so the coordinator can observe the 90-second limit.
                var result = _signingCoordinator.SignHashAsync(
                    sessionId,
                    hash,
                    currentSnapshot.AccessToken,
                    currentSnapshot.RoleUuid,
                    "Active desktop signing request",
                    "Desktop",
                    Environment.ProcessId,
                    callerAppName,
                    new CallerIdentity().WithBrokerContext(
                        Environment.ProcessId,
                        callerExecutablePath,
                        callerAppName,
                        callerKind,
                        "Active desktop signing request",
                        "Desktop",
                        "unknown"),
                    timeoutCts.Token).GetAwaiter().GetResult();
                // Recorded before the outcome checks so the final response can reuse the last
                // attempt's message once the loop ends.
                lastFailure = result;

                stopwatch.Stop();
                _log($"RequestId={Safe(requestId)} SessionId={Safe(sessionId)} Type={RequestTypes.SignHash} Attempt={attempt} Stage=Finish Result={(result.Success ? "Success" : "Failure")} DurationMs={stopwatch.ElapsedMilliseconds}");

                if (result.Success)
                {
                    return Serialize(new SignHashResponse
                    {
                        Success = true,
                        Message = result.Message,
                        Signature = result.Signature,
                        RequestId = requestId,
                        SessionId = sessionId,
                        AuthState = validation.State,
                        ExpiresAt = validation.ExpiresAt
                    });
                }

                // Hard failures end the request at once with no retry, keeping the validated
                // session state in the response.
                if (result.FailureKind == SigningFailureKind.Hard)
                {
                    return Serialize(new SignHashResponse
                    {
                        Success = false,
                        Message = result.Message,
                        RequestId = requestId,
                        SessionId = sessionId,
                        AuthState = validation.State,
                        ExpiresAt = validation.ExpiresAt
                    });
                }

                // User cancellation is also final; the response is built the same way as for a
                // hard failure.
                if (result.FailureKind == SigningFailureKind.UserCancelled)
                {
                    return Serialize(new SignHashResponse
                    {
                        Success = false,
                        Message = result.Message,
                        RequestId = requestId,
                        SessionId = sessionId,
                        AuthState = validation.State,
                        ExpiresAt = validation.ExpiresAt
                    });
                }

                // Overrides the validated state with Expired and clears the expiry, even though
                // validation succeeded before the loop.
                if (result.FailureKind == SigningFailureKind.AuthRequired)
                {
                    return Serialize(new SignHashResponse
                    {
                        Success = false,
                        Message = result.Message,
                        RequestId = requestId,
                        SessionId = sessionId,
                        AuthState = AuthState.Expired,
                        ExpiresAt = null
                    });
                }

                if (result.FailureKind == SigningFailureKind.Transient && attempt < 3)
                {
                    _log($"RequestId={Safe(requestId)} SessionId={Safe(sessionId)} Type={RequestTypes.SignHash} Attempt={attempt} Message=Temporary failure, retrying...");
                    continue;
                }

                // Any other failure kind, or Transient on the last attempt, stops the loop without
                // retrying.
                break;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                _log($"Signing provider error for RequestId={Safe(requestId)} SessionId={Safe(sessionId)} Attempt={attempt}: {ex.Message}");
                // An exception ends the loop immediately, with no retry even on early attempts;
                // its message becomes the reported failure.
                lastFailure = new SigningResult { Message = ex.Message };
                break;
            }
        }

        // Falls back to a generic message when the last failure had a null, empty or whitespace
        // message.
        return Serialize(new SignHashResponse
        {
            Success = false,
            Message = !string.IsNullOrWhiteSpace(lastFailure?.Message) ? lastFailure.Message : "Signing failed after retries",
            RequestId = requestId,
            SessionId = sessionId,
            AuthState = validation.State,
            ExpiresAt = validation.ExpiresAt
        });
    }

    /// <summary>
    /// The session id only selects the snapshot echoed back; the certificate comes from the
    /// provider whatever the session state, and Success is always true.
    /// </summary>
    public string SerializeGetCertificateMetadata(string requestId, string sessionId)
    {
        var snapshot = _sessions.GetSnapshot(sessionId);
        return Serialize(new GetCertificateMetadataResponse
        {
            Success = true,
            Message = "Certificate metadata retrieved.",
            RequestId = requestId,
            SessionId = snapshot.SessionId,
            AuthState = snapshot.State,
            ExpiresAt = snapshot.ExpiresAt,
            Certificate = _certificateProvider.GetCertificate()
        });
    }

    public string SerializeInstallTestCertificate(string requestId)
    {
        // This call can also delete duplicate store entries; the log records whether a certificate
        // was created or reused and how many duplicates were removed.
        var result = _certificateStoreService.GetOrCreateCertificate();
        var action = result.CreatedNew ? "created" : "reused";
        _log($"RequestId={Safe(requestId)} Type={RequestTypes.InstallTestCertificate} CertificateAction={action} RemovedDuplicates={result.RemovedDuplicates}");
        return Serialize(new InstallTestCertificateResponse
        {
            Success = true,
            Message = result.CreatedNew ? "Test certificate created." : "Existing test certificate reused.",
            RequestId = requestId,
            Certificate = result.Certificate
        });
    }

    public string SerializeListCertificates(string requestId)
    {
        // The count in the message equals the length of the list returned.
        var certificates = _certificateStoreService.ListInstalledVirtualTokenCertificates();
        return Serialize(new ListCertificatesResponse
        {
            Success = true,
            Message = $"Found {certificates.Count} VirtualToken certificate(s).",
            RequestId = requestId,
            Certificates = certificates
        });
    }

    public string SerializeRemoveTestCertificates(string requestId)
    {
        // Success is true even when zero certificates were removed.
        var removed = _certificateStoreService.RemoveTestCertificates();
        return Serialize(new RemoveTestCertificatesResponse
        {
            Success = true,
            Message = $"Removed {removed} VirtualToken certificate(s).",
            RequestId = requestId,
            RemovedCount = removed
        });
    }

    private static string Safe(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "<none>" : value;
    }

    /// <summary>
    /// Every response type is written with the same serializer settings from JsonDefaults.Options.
    /// </summary>
    private static string Serialize<T>(T response) => JsonSerializer.Serialize(response, JsonDefaults.Options);
}
