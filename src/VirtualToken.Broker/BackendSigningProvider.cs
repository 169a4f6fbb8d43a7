/*
 * Posts a base64 hash to the signing API under a bearer token, with the usage, role, OTP, approval
 * session id and caller identity, and turns the reply into a SigningResult. A transport failure or
 * a client-side timeout becomes a transient backend_unavailable result instead of an exception. A
 * success status gives the signature read from data.signature. Any other status is parsed as a
 * backend error and sorted by status code into a failure kind. The injected HttpClient needs a
 * base address, because the request path is relative.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using VirtualToken.Contracts;

namespace VirtualToken.Broker;

/// <summary>
/// Sends a hash with the user's OTP to the signing service and returns its signature.
/// </summary>
internal sealed class BackendSigningProvider : ISigningProvider
{
    /// <summary>
    /// The path is relative and has no leading slash, so it is appended to the path of the client's
    /// base address. Program gives that base a trailing slash so this works.
    /// </summary>
    private const string SignHashPath = "publicapi/v1/signatures/hash";

    private readonly HttpClient _httpClient;
    private readonly Action<string> _log;

    public BackendSigningProvider(HttpClient httpClient, Action<string> log)
    {
        _httpClient = httpClient;
        _log = log;
    }

    public async Task<SigningResult> SignHashAsync(
        string usage,
        string hashBase64,
        string accessToken,
        string? roleUuid,
        string? otp,
        string? approvalSessionId,
        CallerIdentity? caller,
        CancellationToken ct)
    {
        // A blank or whitespace role id is sent as null rather than as an empty string. The other
        // fields are passed as given.
        using var request = new HttpRequestMessage(HttpMethod.Post, SignHashPath)
        {
            Content = JsonContent.Create(new SignHashBody
            {
                Usage = usage,
                Hash = hashBase64,
                RoleUuid = string.IsNullOrWhiteSpace(roleUuid) ? null : roleUuid,
                Otp = otp,
                ApprovalSessionId = approvalSessionId,
                Caller = caller
            })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        HttpResponseMessage response;
        // Only transport failures become a result here: an HttpRequestException, or a
        // TaskCanceledException while ct is not cancelled, which is how HttpClient reports its own
        // timeout. A cancellation requested through ct, and any other exception, still reach the
        // caller.
        try
        {
            response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            _log($"Signing backend unreachable. ApprovalSessionId={approvalSessionId} Message={ex.Message}");
            return new SigningResult
            {
                Success = false,
                Message = $"Signing service unavailable: {ex.Message}",
                ErrorCode = "backend_unavailable",
                FailureSource = "backend",
                FailureKind = SigningFailureKind.Transient
            };
        }

        // The response is created outside the try, so its disposal is set up here and covers both
        // the success path and the error path.
        using (response)
        {
            // The body is read before the status is checked, because both the success payload and
            // the error parser need it.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            _log($"Signing backend answered. ApprovalSessionId={approvalSessionId} Status={status}");
            if (response.IsSuccessStatusCode)
            {
                // A body that is not JSON throws JsonException here. A JSON body without data or
                // signature gives Success true with a null Signature.
                var payload = JsonSerializer.Deserialize<SignHashResponseBody>(body, JsonDefaults.Options);
                return new SigningResult
                {
                    Success = true,
                    Message = "Signature created.",
                    HttpStatusCode = status,
                    FailureSource = string.Empty,
                    Signature = payload?.Data?.Signature
                };
            }

            // The first matching case wins. A 401 gives AuthRequired whatever the body says, and a
            // 422 gives RetryableOtp only when the error code is invalid_otp. Any status of 500 or
            // above gives Transient. Anything else, such as 400, 403, or a 422 with another code,
            // gives Hard. The message falls back to one naming the status when the error carries
            // none.
            var error = BackendApiError.Parse(body);
            return new SigningResult
            {
                Success = false,
                Message = error.Message ?? $"Signing failed with status code {status}.",
                ErrorCode = error.ErrorCode,
                HttpStatusCode = status,
                FailureSource = "backend",
                FailureKind = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => SigningFailureKind.AuthRequired,
                    HttpStatusCode.UnprocessableEntity when error.ErrorCode == "invalid_otp" => SigningFailureKind.RetryableOtp,
                    _ when status >= 500 => SigningFailureKind.Transient,
                    _ => SigningFailureKind.Hard
                }
            };
        }
    }

    /// <summary>
    /// This is the request JSON. The attributes fix the snake_case property names that are sent.
    /// </summary>
    private sealed class SignHashBody
    {
        [JsonPropertyName("usage")]
        public string Usage { get; init; } = string.Empty;

        [JsonPropertyName("hash")]
        public string Hash { get; init; } = string.Empty;

        [JsonPropertyName("role_uuid")]
        public string? RoleUuid { get; init; }

        [JsonPropertyName("otp")]
        public string? Otp { get; init; }

        [JsonPropertyName("approval_session_id")]
        public string? ApprovalSessionId { get; init; }

        [JsonPropertyName("caller")]
        public CallerIdentity? Caller { get; init; }
    }

    /// <summary>
    /// Only data.signature is read. No attribute fixes these names, so which JSON names match
    /// depends on JsonDefaults.Options.
    /// </summary>
    private sealed class SignHashResponseBody
    {
        public SignatureData? Data { get; init; }
    }

    private sealed class SignatureData
    {
        public string? Signature { get; init; }
    }
}
