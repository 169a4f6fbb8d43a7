/*
 * Holds one broker session behind a lock: the access token, role, expiry, auth state and the
 * single session id currently honoured. Every public method takes the lock. Most methods apply the
 * expiry check first, while SetSession applies it last. SetSession, ClearSession and
 * BeginAuthBurst each issue a new id. After that, any request still carrying an earlier id is
 * answered as Expired, so callers must use the id from their latest snapshot.
 */
namespace VirtualToken.Broker;

using VirtualToken.Contracts;

internal sealed class SessionStore
{
    /// <summary>
    /// Guards every field below, and methods ending in Locked assume it is already held.
    /// </summary>
    private readonly Lock _syncRoot = new();
    private string _latestSessionId = string.Empty;
    private string? _accessToken;
    private string? _roleUuid;
    private DateTime? _expiresAtUtc;
    private AuthState _state = AuthState.Idle;

    public void SetSession(string accessToken, DateTime expiresAtUtc, string? roleUuid = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);

        lock (_syncRoot)
        {
            _accessToken = accessToken;
            _roleUuid = string.IsNullOrWhiteSpace(roleUuid) ? null : roleUuid;
            // SpecifyKind relabels the value without converting it, so a local 10:00 is stored as
            // 10:00 UTC, not shifted.
            _expiresAtUtc = DateTime.SpecifyKind(expiresAtUtc, DateTimeKind.Utc);
            _latestSessionId = Guid.NewGuid().ToString("D");
            _state = AuthState.Authenticated;
            // If the given expiry has already passed, the session becomes Expired and drops its
            // token straight after being marked Authenticated.
            RefreshExpiredStateLocked();
        }
    }

    public void ClearSession()
    {
        lock (_syncRoot)
        {
            _accessToken = null;
            _roleUuid = null;
            _expiresAtUtc = null;
            // Rotating the id here makes every id handed out earlier fail lookups, even though the
            // state returns to Idle.
            _latestSessionId = Guid.NewGuid().ToString("D");
            _state = AuthState.Idle;
        }
    }

    public BrokerSessionSnapshot GetBrokerSession()
    {
        lock (_syncRoot)
        {
            RefreshExpiredStateLocked();
            return new BrokerSessionSnapshot(
                _latestSessionId,
                _state,
                _expiresAtUtc,
                _accessToken,
                _roleUuid);
        }
    }

    /// <summary>
    /// Builds exactly the same snapshot as GetBrokerSession.
    /// </summary>
    public BrokerSessionSnapshot GetLatestSnapshot()
    {
        lock (_syncRoot)
        {
            RefreshExpiredStateLocked();
            return new BrokerSessionSnapshot(
                _latestSessionId,
                _state,
                _expiresAtUtc,
                _accessToken,
                _roleUuid);
        }
    }

    public BrokerSessionSnapshot GetSnapshot(string sessionId)
    {
        lock (_syncRoot)
        {
            RefreshExpiredStateLocked();

            // The comparison ignores case, so an uppercased copy of the GUID still matches.
            if (string.Equals(sessionId, _latestSessionId, StringComparison.OrdinalIgnoreCase))
            {
                return new BrokerSessionSnapshot(
                    _latestSessionId,
                    _state,
                    _expiresAtUtc,
                    _accessToken,
                    _roleUuid);
            }

            // An unknown id yields Expired with the caller's own id, no token and no role, yet it
            // still reports the current expiry.
            return new BrokerSessionSnapshot(sessionId, AuthState.Expired, _expiresAtUtc, null, null);
        }
    }

    /// <summary>
    /// If the token had expired, the refresh above clears it, so this method moves the state from
    /// Expired to AwaitingTotp rather than keeping Expired.
    /// </summary>
    public BrokerSessionSnapshot BeginAuthBurst()
    {
        lock (_syncRoot)
        {
            RefreshExpiredStateLocked();
            _latestSessionId = Guid.NewGuid().ToString("D");

            if (_accessToken is null)
            {
                _state = AuthState.AwaitingTotp;
            }
            else
            {
                _state = AuthState.Authenticated;
            }

            return new BrokerSessionSnapshot(
                _latestSessionId,
                _state,
                _expiresAtUtc,
                _accessToken,
                _roleUuid);
        }
    }

    public SubmitTotpResponse SubmitTotp(string requestId, string sessionId, string code)
    {
        lock (_syncRoot)
        {
            RefreshExpiredStateLocked();

            // A null or stale id fails this ordinal comparison and is reported as Expired.
            if (!string.Equals(sessionId, _latestSessionId, StringComparison.OrdinalIgnoreCase))
            {
                return new SubmitTotpResponse
                {
                    Success = false,
                    Message = "Session not found.",
                    RequestId = requestId,
                    SessionId = sessionId,
                    AuthState = AuthState.Expired,
                    ExpiresAt = _expiresAtUtc
                };
            }

            // A blank code leaves the state untouched and echoes it back.
            if (string.IsNullOrWhiteSpace(code))
            {
                return new SubmitTotpResponse
                {
                    Success = false,
                    Message = "Code must not be empty.",
                    RequestId = requestId,
                    SessionId = sessionId,
                    AuthState = _state,
                    ExpiresAt = _expiresAtUtc
                };
            }

            // From here on, the result depends only on whether a token is held, and the content of
            // a non-blank code is not examined.
            _state = _accessToken is null ? AuthState.AwaitingTotp : AuthState.Authenticated;

            return new SubmitTotpResponse
            {
                Success = _state == AuthState.Authenticated,
                Message = _state == AuthState.Authenticated ? "Authentication complete." : "Broker session is missing an OAuth session.",
                RequestId = requestId,
                SessionId = sessionId,
                AuthState = _state,
                ExpiresAt = _expiresAtUtc
            };
        }
    }

    public SigningValidationResult ValidateSigningSession(string requestId, string sessionId)
    {
        lock (_syncRoot)
        {
            RefreshExpiredStateLocked();

            // A blank id is rejected up front with the same message as a mismatched one.
            if (string.IsNullOrWhiteSpace(sessionId) ||
                !string.Equals(sessionId, _latestSessionId, StringComparison.OrdinalIgnoreCase))
            {
                return new SigningValidationResult(false, "Session not found.", requestId, sessionId, AuthState.Expired, _expiresAtUtc);
            }

            // Both conditions must hold, the Authenticated state and a non-blank token, matching
            // the IsAuthenticated check on snapshots.
            if (_state != AuthState.Authenticated || string.IsNullOrWhiteSpace(_accessToken))
            {
                return new SigningValidationResult(false, "Broker authentication required.", requestId, sessionId, _state, _expiresAtUtc);
            }

            return new SigningValidationResult(true, "OK", requestId, sessionId, _state, _expiresAtUtc);
        }
    }

    /// <summary>
    /// The expiry bound is inclusive, so an expiry equal to now counts as expired. The role and
    /// expiry are kept, so snapshots still show the past time. The state stays Expired until
    /// SetSession, ClearSession or BeginAuthBurst changes it.
    /// </summary>
    private void RefreshExpiredStateLocked()
    {
        if (_expiresAtUtc.HasValue && _expiresAtUtc.Value <= DateTime.UtcNow)
        {
            _state = AuthState.Expired;
            _accessToken = null;
        }
    }
}

internal sealed record BrokerSessionSnapshot(
    string SessionId,
    AuthState State,
    DateTime? ExpiresAt,
    string? AccessToken,
    string? RoleUuid)
{
    public bool IsAuthenticated => State == AuthState.Authenticated && !string.IsNullOrWhiteSpace(AccessToken);
}

/// <summary>
/// Success is true only when the id matches the latest one and the session is authenticated with a
/// token.
/// </summary>
internal sealed record SigningValidationResult(
    bool Success,
    string Message,
    string RequestId,
    string SessionId,
    AuthState State,
    DateTime? ExpiresAt);
