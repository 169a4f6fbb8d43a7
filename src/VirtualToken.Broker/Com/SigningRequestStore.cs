/*
 * Tracks COM signing requests in a concurrent map keyed by a fresh GUID and drives each one to a
 * terminal state in the background. Enqueue stores a Pending record, starts ProcessRequestAsync
 * without awaiting it and returns the id at once. That task checks the broker session, derives
 * caller context from the origin process name and calls the signing coordinator with a 180-second
 * limit. It then stores either the DER signature bytes (Completed) or a JSON failure payload
 * (Failed). Callers poll TryGetResult. Records are immutable and are replaced whole through
 * UpdateRequest, so a reader gets one complete record at a time.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using VirtualToken.Contracts;

namespace VirtualToken.Broker.Com;

internal sealed class SigningRequestStore
{
    private readonly SessionStore _sessionStore;
    private readonly SigningCoordinator _signingCoordinator;
    private readonly Action<string> _log;
    /// <summary>
    /// Nothing in this class removes entries, so finished requests stay queryable for as long as
    /// the store lives.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RequestState> _requests = new();

    public SigningRequestStore(SessionStore sessionStore, SigningCoordinator signingCoordinator, Action<string> log)
    {
        _sessionStore = sessionStore;
        _signingCoordinator = signingCoordinator;
        _log = log;
    }

    public Guid Enqueue(byte[] hash, string keyId, int originProcessId, string originProcessName)
    {
        return Enqueue(hash, keyId, originProcessId, originProcessName, null);
    }

    /// <summary>
    /// Rejects a null hash or a blank key id before any state is created. A blank callerJson simply
    /// means there is no caller identity.
    /// </summary>
    public Guid Enqueue(byte[] hash, string keyId, int originProcessId, string originProcessName, string? callerJson)
    {
        ArgumentNullException.ThrowIfNull(hash);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);

        var requestId = Guid.NewGuid();
        var callerIdentity = TryParseCallerIdentity(callerJson, requestId);
        // The hash is copied, so later changes to the caller's array cannot alter what gets
        // signed.
        _requests[requestId] = new RequestState
        {
            RequestId = requestId,
            Hash = hash.ToArray(),
            KeyId = keyId,
            OriginProcessId = originProcessId,
            OriginProcessName = originProcessName ?? string.Empty,
            CallerIdentity = callerIdentity,
            Status = RequestStatus.Pending
        };
        _log(
            $"COM EnqueueSign called. RequestId={requestId} KeyId={keyId} HashBytes={hash.Length} OriginProcessId={originProcessId} OriginProcessName={originProcessName} HasCallerIdentity={callerIdentity is not null}");

        // Not awaited, so the COM call returns immediately; ProcessRequestAsync catches its own
        // exceptions and records them in the request state.
        _ = ProcessRequestAsync(requestId);
        return requestId;
    }

    /// <summary>
    /// Returns true only for Completed or Failed. Completed yields a fresh copy of the signature
    /// bytes, or an empty array if none was stored. Failed yields the JSON failure string. Unknown
    /// ids and in-progress requests yield false with null.
    /// </summary>
    public bool TryGetResult(Guid requestId, out object? result)
    {
        _log($"COM GetResult called. RequestId={requestId}");
        if (!_requests.TryGetValue(requestId, out var current))
        {
            result = null;
            return false;
        }

        if (current.Status == RequestStatus.Completed)
        {
            result = current.Signature is null ? Array.Empty<byte>() : current.Signature.ToArray();
            return true;
        }

        if (current.Status == RequestStatus.Failed)
        {
            result = current.FailurePayloadJson;
            return true;
        }

        result = null;
        return false;
    }

    private async Task ProcessRequestAsync(Guid requestId)
    {
        try
        {
            // The request leaves Pending before any other work, so a poller can tell it has been
            // picked up.
            UpdateRequest(requestId, current => current with { Status = RequestStatus.WaitingForOtp });

            var request = GetRequest(requestId);
            var session = _sessionStore.GetBrokerSession();
            // Without an authenticated session holding a token, nothing is sent to the
            // coordinator; the failure is tagged AuthRequired with source frontend.
            if (!session.IsAuthenticated || string.IsNullOrWhiteSpace(session.AccessToken))
            {
                UpdateRequest(requestId, state => state with
                {
                    Status = RequestStatus.Failed,
                    Signature = null,
                    FailurePayloadJson = CreateFailurePayloadJson(
                        "Broker is not authenticated.",
                        "broker_not_authenticated",
                        null,
                        "frontend",
                        SigningFailureKind.AuthRequired)
                });
                _log($"COM request failed. RequestId={requestId} Message=Broker is not authenticated.");
                return;
            }

            // The coordinator gets a token that cancels after 180 seconds. Any exception raised by
            // the call ends up in the catch below as a Hard broker_exception failure.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(180));

            var contentBase64 = Convert.ToBase64String(request.Hash);
            var originProcessName = request.OriginProcessName ?? string.Empty;
            // Example: an origin of C:\Apps\msedge.exe gives display name Microsoft Edge, default
            // document Current browser signing request, category browser and local classification
            // authentication.
            var originDisplayName = GetOriginDisplayName(originProcessName);
            var defaultDocumentName = GetDefaultDocumentName(originProcessName);
            var callerCategory = GetCallerCategory(originProcessName);
            var callerLocalClassification = GetLocalClassification(originProcessName);
            // An identity parsed at enqueue time is extended with broker-derived context; without
            // one, an empty identity is extended instead. The display name is passed in two
            // argument positions.
            var callerIdentity = (request.CallerIdentity ?? new CallerIdentity()).WithBrokerContext(
                request.OriginProcessId,
                Path.GetFileName(originProcessName),
                originDisplayName,
                callerCategory,
                defaultDocumentName,
                originDisplayName,
                callerLocalClassification);
            var result = await _signingCoordinator
                .SignHashAsync(
                    request.KeyId,
                    contentBase64,
                    session.AccessToken,
                    session.RoleUuid,
                    defaultDocumentName,
                    originDisplayName,
                    request.OriginProcessId,
                    originProcessName,
                    callerIdentity,
                    timeoutCts.Token)
                .ConfigureAwait(false);
            // A success flag with a blank signature still counts as failure. The result's own
            // message, code, status, source and kind are carried into the payload.
            if (!result.Success || string.IsNullOrWhiteSpace(result.Signature))
            {
                UpdateRequest(requestId, state => state with
                {
                    Status = RequestStatus.Failed,
                    Signature = null,
                    FailurePayloadJson = CreateFailurePayloadJson(result)
                });
                _log($"COM request failed. RequestId={requestId} Message={result.Message}");
                return;
            }

            // The coordinator returns the signature as base64 text, and GetResult hands back the
            // decoded bytes. Malformed base64 throws and is caught below.
            var derSignature = Convert.FromBase64String(result.Signature);
            UpdateRequest(requestId, current => current with
            {
                Status = RequestStatus.Completed,
                Signature = derSignature
            });
            _log($"COM request completed. RequestId={requestId} SignatureBytes={derSignature.Length}");
        }
        catch (Exception ex)
        {
            UpdateRequest(requestId, current => current with
            {
                Status = RequestStatus.Failed,
                Signature = null,
                FailurePayloadJson = CreateFailurePayloadJson(ex.Message, "broker_exception", null, "frontend", SigningFailureKind.Hard)
            });
            _log($"COM request failed. RequestId={requestId} Message={ex.Message}");
        }
    }

    /// <summary>
    /// Copies the failure fields of a signing result into the shared payload builder.
    /// </summary>
    private static string CreateFailurePayloadJson(SigningResult signingResult)
    {
        return CreateFailurePayloadJson(
            signingResult.Message,
            signingResult.ErrorCode,
            signingResult.HttpStatusCode,
            signingResult.FailureSource,
            signingResult.FailureKind);
    }

    /// <summary>
    /// A blank message, code or source falls back to Signing failed., signing_failed or frontend.
    /// The kind is written as its enum name, for example AuthRequired. Default serializer options
    /// are used, so JSON property names match the C# names.
    /// </summary>
    private static string CreateFailurePayloadJson(
        string? message,
        string? errorCode,
        int? httpStatusCode,
        string? failureSource,
        SigningFailureKind failureKind)
    {
        var payload = new BrokerSignFailurePayload
        {
            Success = false,
            Message = string.IsNullOrWhiteSpace(message) ? "Signing failed." : message,
            ErrorCode = string.IsNullOrWhiteSpace(errorCode) ? "signing_failed" : errorCode,
            HttpStatusCode = httpStatusCode,
            FailureSource = string.IsNullOrWhiteSpace(failureSource) ? "frontend" : failureSource,
            FailureKind = failureKind.ToString()
        };
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// The add factory throws, so an update cannot create a missing request. ConcurrentDictionary
    /// may run the update delegate more than once under contention, so updates must have no side
    /// effects, as the with-expressions used here have none.
    /// </summary>
    private void UpdateRequest(Guid requestId, Func<RequestState, RequestState> update)
    {
        _requests.AddOrUpdate(
            requestId,
            _ => throw new InvalidOperationException($"Request '{requestId}' was not found."),
            (_, current) => update(current));
    }

    private RequestState GetRequest(Guid requestId)
    {
        if (!_requests.TryGetValue(requestId, out var request))
        {
            throw new InvalidOperationException($"Request '{requestId}' was not found.");
        }

        return request;
    }

    /// <summary>
    /// Blank input gives null. Malformed JSON is logged and becomes an identity marked
    /// verification_error, so a supplied but unreadable description can be told apart from no
    /// description at all.
    /// </summary>
    private CallerIdentity? TryParseCallerIdentity(string? callerJson, Guid requestId)
    {
        if (string.IsNullOrWhiteSpace(callerJson))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<CallerIdentity>(callerJson, JsonDefaults.Options);
        }
        catch (JsonException ex)
        {
            _log($"Caller identity JSON ignored. RequestId={requestId} Message={ex.Message}");
            return new CallerIdentity { SignatureStatus = "verification_error" };
        }
    }

    /// <summary>
    /// Matching uses the file name without its extension, lowercased, so C:\x\Chrome.EXE maps to
    /// Google Chrome. Unknown names come back as the bare executable name, and an empty name gives
    /// Signing client.
    /// </summary>
    private static string GetOriginDisplayName(string originProcessName)
    {
        var executableName = Path.GetFileNameWithoutExtension(originProcessName ?? string.Empty);
        return executableName.ToLowerInvariant() switch
        {
            "acrobat" => "Adobe Acrobat",
            "acrord32" => "Adobe Acrobat Reader",
            "chrome" => "Google Chrome",
            "msedge" => "Microsoft Edge",
            "firefox" => "Mozilla Firefox",
            "brave" => "Brave",
            "iexplore" => "Internet Explorer",
            _ => string.IsNullOrWhiteSpace(executableName) ? "Signing client" : executableName,
        };
    }

    /// <summary>
    /// Uses the same extension-stripped, case-insensitive matching as the display name. Anything
    /// not listed, including an empty name, is desktop_app.
    /// </summary>
    private static string GetCallerCategory(string originProcessName)
    {
        var executableName = Path.GetFileNameWithoutExtension(originProcessName ?? string.Empty);
        return executableName.ToLowerInvariant() switch
        {
            "chrome" or "msedge" or "firefox" or "iexplore" or "brave" => "browser",
            "acrobat" or "acrord32" => "document_signing_app",
            _ => "desktop_app",
        };
    }

    /// <summary>
    /// Browsers map to authentication. The blank test checks the full originProcessName, not the
    /// stripped name, so any non-blank unlisted name gives signing.
    /// </summary>
    private static string GetLocalClassification(string originProcessName)
    {
        var executableName = Path.GetFileNameWithoutExtension(originProcessName ?? string.Empty);
        if (executableName.Equals("chrome", StringComparison.OrdinalIgnoreCase)
            || executableName.Equals("msedge", StringComparison.OrdinalIgnoreCase)
            || executableName.Equals("firefox", StringComparison.OrdinalIgnoreCase)
            || executableName.Equals("brave", StringComparison.OrdinalIgnoreCase)
            || executableName.Equals("iexplore", StringComparison.OrdinalIgnoreCase))
        {
            return "authentication";
        }

        return string.IsNullOrWhiteSpace(originProcessName) ? "unknown" : "signing";
    }

    /// <summary>
    /// iexplore is not listed here, so it gets Current signing request even though the other
    /// mappings treat it as a browser.
    /// </summary>
    private static string GetDefaultDocumentName(string originProcessName)
    {
        var executableName = Path.GetFileNameWithoutExtension(originProcessName ?? string.Empty);
        return executableName.ToLowerInvariant() switch
        {
            "acrobat" => "Current Acrobat document",
            "acrord32" => "Current Acrobat document",
            "chrome" => "Current browser signing request",
            "msedge" => "Current browser signing request",
            "firefox" => "Current browser signing request",
            "brave" => "Current browser signing request",
            _ => "Current signing request"
        };
    }

    /// <summary>
    /// Shape of the JSON string that TryGetResult returns for failed requests; the builder above
    /// always sets Success to false.
    /// </summary>
    private sealed class BrokerSignFailurePayload
    {
        public bool Success { get; init; }

        public string Message { get; init; } = string.Empty;

        public string ErrorCode { get; init; } = string.Empty;

        public int? HttpStatusCode { get; init; }

        public string FailureSource { get; init; } = string.Empty;

        public string FailureKind { get; init; } = string.Empty;
    }
}
