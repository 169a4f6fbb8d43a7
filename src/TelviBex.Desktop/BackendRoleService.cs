/*
 * Fetches the signed-in account's roles from the backend through the shared authenticated client
 * and unwraps them from the API's success envelope. The request line and status are sent to the
 * optional log before the body is checked. A missing role list yields an empty list, never null.
 */
using System.Net.Http;
using System.Text.Json.Serialization;
using VirtualToken.Contracts;

namespace VirtualToken.Desktop;

internal sealed class BackendRoleService
{
    private static Uri RolesEndpoint => BackendCertificateService.ApiEndpoint("publicapi/v1/account/roles");

    private readonly AuthenticatedHttpClient _httpClient;

    public BackendRoleService(AuthenticatedHttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<IReadOnlyList<BackendRole>> FetchRolesAsync(Action<string>? log = null, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, RolesEndpoint);
        log?.Invoke($"API Request: {request.Method} {request.RequestUri}");
        using var response = await _httpClient.SendAsync(request, log, cancellationToken);
        log?.Invoke($"API Response Status: {(int)response.StatusCode} {response.ReasonPhrase}");
        // The body is read before EnsureSuccessStatusCode. A failing status therefore still
        // throws, but only after its status line has been logged.
        var rawResponse = await response.Content.ReadAsStringAsync(cancellationToken);
        response.EnsureSuccessStatusCode();

        var payload = System.Text.Json.JsonSerializer.Deserialize<RoleApiResponse>(rawResponse, JsonDefaults.Options)
            ?? throw new InvalidOperationException("Role API returned an empty payload.");
        // A body that parses but carries any success value other than 1 is rejected. This includes
        // a missing field, which reads as 0.
        if (payload.Success != 1)
        {
            throw new InvalidOperationException("Role API reported an unsuccessful response.");
        }

        return payload.Data?.Roles ?? Array.Empty<BackendRole>();
    }

    private sealed class RoleApiResponse
    {
        public int Success { get; init; }

        public RoleApiData? Data { get; init; }
    }

    private sealed class RoleApiData
    {
        public IReadOnlyList<BackendRole> Roles { get; init; } = Array.Empty<BackendRole>();
    }
}

internal sealed class BackendRole
{
    [JsonPropertyName("role_uuid")]
    public string RoleUuid { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    /// <summary>Signatures the role has left.</summary>
    public int Balance { get; init; }
}
