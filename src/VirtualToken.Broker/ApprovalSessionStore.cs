/*
 * Holds each pending signature approval under a fresh session id until a waiter collects the
 * tray's decision. Approve or Reject completes the session's TaskCompletionSource. The waiter's
 * await picks the result up whether the answer came before or after the wait began. The session is
 * removed once the wait ends, however it ends.
 */
using System.Collections.Concurrent;

namespace VirtualToken.Broker;

/// <summary>
/// Signature approvals waiting for the tray's answer. The tray answers on another thread,
/// possibly before the coordinator starts waiting.
/// </summary>
internal sealed class ApprovalSessionStore
{
    /// <summary>
    /// Session ids are looked up ignoring case.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingApproval> _sessions = new(StringComparer.OrdinalIgnoreCase);

    public PendingApproval CreateSession(string keyReference, string hashBase64, string documentName, string origin)
    {
        var session = new PendingApproval
        {
            SessionId = Guid.NewGuid().ToString("D"),
            KeyId = keyReference,
            HashBase64 = hashBase64,
            DocumentName = documentName,
            Origin = origin
        };
        _sessions[session.SessionId] = session;
        return session;
    }

    public async Task<ApprovalDecision> WaitForDecisionAsync(string sessionId, TimeSpan timeout, CancellationToken ct)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            // An unknown or already collected id reads as a plain rejection, not as a timeout.
            return new ApprovalDecision(false, null, false);
        }

        try
        {
            // Only a timeout becomes a TimedOut decision. Cancellation through ct propagates as an
            // exception, and the finally block still removes the session.
            return await session.Decision.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return new ApprovalDecision(false, null, true);
        }
        finally
        {
            _sessions.TryRemove(sessionId, out _);
        }
    }

    public bool Approve(string sessionId, string otp) => TryDecide(sessionId, new ApprovalDecision(true, otp, false));

    public bool Reject(string sessionId) => TryDecide(sessionId, new ApprovalDecision(false, null, false));

    /// <summary>
    /// Only the first decision counts. TrySetResult fails for later ones, and the method returns
    /// false for those, for blank ids and for unknown ids.
    /// </summary>
    private bool TryDecide(string sessionId, ApprovalDecision decision)
        => !string.IsNullOrWhiteSpace(sessionId)
            && _sessions.TryGetValue(sessionId, out var session)
            && session.Decision.TrySetResult(decision);
}

internal sealed class PendingApproval
{
    public string SessionId { get; init; } = string.Empty;

    public string KeyId { get; init; } = string.Empty;

    public string HashBase64 { get; init; } = string.Empty;

    public string DocumentName { get; init; } = string.Empty;

    public string Origin { get; init; } = string.Empty;

    /// <summary>
    /// Asynchronous continuations keep the waiter's code from running inline on the tray's thread
    /// when it sets the result.
    /// </summary>
    public TaskCompletionSource<ApprovalDecision> Decision { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

internal sealed record ApprovalDecision(bool Approved, string? Otp, bool TimedOut);
