// Stand-in for the sign-in service and the signing service API: not the real servers (shared/backend-api.md).
using System.Text.Json;

namespace SigningBackend;

public static class SigningBackendApp
{
    /// <summary>Builds the stand-in on <paramref name="url"/> (port 0 takes a free port).</summary>
    public static WebApplication Build(string url, TimeSpan? tokenLifetime = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Services.ConfigureHttpJsonOptions(options =>
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);

        var lifetimeSeconds = int.TryParse(Environment.GetEnvironmentVariable("STUB_TOKEN_LIFETIME_SECONDS"), out var seconds) ? seconds : 300;
        var totpSecret = Environment.GetEnvironmentVariable("STUB_TOTP_SECRET");
        var state = new BackendState(
            tokenLifetime ?? TimeSpan.FromSeconds(lifetimeSeconds),
            string.IsNullOrWhiteSpace(totpSecret) ? Totp.DefaultSecret : totpSecret);
        builder.Services.AddSingleton(state);

        var app = builder.Build();
        MapSignIn(app, state);
        MapSigningApi(app, state);
        return app;
    }

    private static void MapSignIn(WebApplication app, BackendState state)
    {
        app.MapGet("/realms/{realm}/protocol/openid-connect/auth", (HttpRequest request) =>
        {
            string? Query(string name) => request.Query[name].FirstOrDefault() is { Length: > 0 } value ? value : null;
            var clientId = Query("client_id");
            var redirectUri = Query("redirect_uri");
            var codeChallenge = Query("code_challenge");
            if (clientId is null || redirectUri is null || codeChallenge is null || Query("scope") is null
                || Query("response_type") != "code" || Query("code_challenge_method") != "S256")
            {
                return Results.BadRequest(new { error = "invalid_request" });
            }

            // The one test user is signed in without a login page.
            var code = state.IssueCode(clientId, redirectUri, codeChallenge);
            // The redirect carries only the code, so a state value sent with the request is not
            // passed back to the client, whereas an OAuth 2.0 authorization server returns it
            // unchanged with the code.
            return Results.Redirect($"{redirectUri}?code={Uri.EscapeDataString(code)}");
        });

        app.MapPost("/realms/{realm}/protocol/openid-connect/token", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new { error = "invalid_grant" });
            }

            var form = await request.ReadFormAsync();
            string Form(string name) => form[name].ToString();
            var tokens = Form("grant_type") switch
            {
                "authorization_code" => state.RedeemCode(Form("code"), Form("client_id"), Form("redirect_uri"), Form("code_verifier")),
                "refresh_token" => state.Refresh(Form("refresh_token"), Form("client_id")),
                _ => null
            };
            return tokens is null ? Results.BadRequest(new { error = "invalid_grant" }) : Results.Json(tokens);
        });
    }

    private static void MapSigningApi(WebApplication app, BackendState state)
    {
        var api = app.MapGroup("/publicapi/v1").AddEndpointFilter(async (context, next) =>
        {
            var authorization = context.HttpContext.Request.Headers.Authorization.ToString();
            return authorization.StartsWith("Bearer ", StringComparison.Ordinal) && state.IsValidAccessToken(authorization["Bearer ".Length..])
                ? await next(context)
                : Error(StatusCodes.Status401Unauthorized, "unauthorized", "The access token is unknown or expired.");
        });

        api.MapGet("/account/certificates/active", () => Results.Json(new
        {
            success = 1,
            data = new
            {
                dual_cert_mode = "mandatory",
                certificates = state.Certificates.Select(account => new
                {
                    certificate_uuid = account.Uuid,
                    usage = account.Usage,
                    status = "active",
                    subject = account.Certificate.Subject,
                    issuer = account.Certificate.Issuer,
                    serial_number = account.Certificate.SerialNumber,
                    issued_at = new DateTimeOffset(account.Certificate.NotBefore.ToUniversalTime()),
                    expires_at = new DateTimeOffset(account.Certificate.NotAfter.ToUniversalTime()),
                    certificate_der_base64 = Convert.ToBase64String(account.Certificate.RawData),
                    certificate_chain_pem = account.Certificate.ExportCertificatePem() + "\n" + state.CaCertificate.ExportCertificatePem()
                })
            }
        }));

        api.MapGet("/account/roles", () => Results.Json(new
        {
            success = 1,
            data = new { roles = state.Roles.Select(role => new { role_uuid = role.RoleUuid, name = role.Name, balance = role.Balance }) }
        }));

        api.MapPost("/signatures/hash", (SignHashRequest body) =>
        {
            var account = state.Certificates.FirstOrDefault(candidate => candidate.Usage == body.Usage);
            var hash = TryDecodeBase64(body.Hash);
            var role = body.RoleUuid is null
                ? state.Roles[0]
                : state.Roles.FirstOrDefault(candidate => string.Equals(candidate.RoleUuid, body.RoleUuid, StringComparison.OrdinalIgnoreCase));
            if (account is null || hash is null || !AccountCertificate.IsSupportedHashLength(hash.Length) || role is null)
            {
                return Error(StatusCodes.Status400BadRequest, "invalid_request", "The hash, usage or role is not valid.");
            }

            if (!Totp.Verify(state.TotpSecret, body.Otp, DateTimeOffset.UtcNow))
            {
                return Error(StatusCodes.Status422UnprocessableEntity, "invalid_otp", "The one-time code is not valid.");
            }

            if (!state.TryCharge(role))
            {
                return Error(StatusCodes.Status402PaymentRequired, "insufficient_balance", $"Role '{role.Name}' has no signatures left.");
            }

            return Results.Json(new { success = 1, data = new { signature = Convert.ToBase64String(account.SignHash(hash)) } });
        });
    }

    private static IResult Error(int statusCode, string errorCode, string message)
        => Results.Json(new { success = 0, error_code = errorCode, message }, statusCode: statusCode);

    private static byte[]? TryDecodeBase64(string? value)
    {
        try
        {
            return string.IsNullOrEmpty(value) ? null : Convert.FromBase64String(value);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private sealed record SignHashRequest(
        string? Usage,
        string? Hash,
        string? RoleUuid,
        string? Otp,
        string? ApprovalSessionId,
        JsonElement? Caller);
}
