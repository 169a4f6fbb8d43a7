using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SigningBackend;
using VirtualToken.Broker;
using VirtualToken.Contracts;
using Xunit;

namespace VirtualToken.Tests;

public sealed class BackendJobsTests
{
    /// <summary>
    /// Reads a broker JSON reply with the same JsonDefaults options the broker uses.
    /// </summary>
    private static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonDefaults.Options)!;

    [Fact]
    public async Task ResolveCredentialNeedsSessionAndReadsKeyMetadataFromTheBackend()
    {
        var backend = await StandInBackend.SharedAsync();
        var broker = Program.ComposeBroker(_ => { });
        var documentSigning = backend.Certificate(BackendState.DocumentSigning);
        // Before any session is set, the lookup is refused with 'Not authenticated'.
        Assert.Equal("Not authenticated", Read<ResolveCredentialResponse>(broker.ResolveCredentialJson(documentSigning.Uuid)).Message);

        // The expiry is passed as an OLE Automation date, five minutes ahead.
        broker.SetSession(await backend.SignInAsync(), DateTime.UtcNow.AddMinutes(5).ToOADate());
        // The uuid is sent upper-cased, so the broker is expected to match credential ids without
        // regard to case.
        var rsa = Read<ResolveCredentialResponse>(broker.ResolveCredentialJson(documentSigning.Uuid.ToUpperInvariant()));
        Assert.True(rsa.Success);
        Assert.Equal(BackendState.Subject, rsa.Subject);
        // The RSA key reports a component size of 256 bytes (2048 bits / 8) and an empty curve.
        // The P-256 key below reports 32 bytes and its curve name.
        Assert.Equal(("RSA", 2048, 256, ""), (rsa.KeyAlgorithm, rsa.KeyBits, rsa.ComponentSize, rsa.Curve));

        var ec = Read<ResolveCredentialResponse>(broker.ResolveCredentialJson(backend.Certificate(BackendState.ClientAuthentication).Uuid));
        Assert.Equal(("EC", 256, 32, "P-256"), (ec.KeyAlgorithm, ec.KeyBits, ec.ComponentSize, ec.Curve));

        // An id the account does not hold fails with a message that names the id.
        var unknown = Read<ResolveCredentialResponse>(broker.ResolveCredentialJson("not-held"));
        Assert.False(unknown.Success);
        Assert.Equal("No active certificate matches credential 'not-held'.", unknown.Message);
    }

    [Fact]
    public async Task QueuedSigningChecksTheCredentialAgainstTheDesktopUsageModeBeforeAskingTheTray()
    {
        var backend = await StandInBackend.SharedAsync();
        var broker = Program.ComposeBroker(_ => { });
        broker.SetSession(await backend.SignInAsync(), DateTime.UtcNow.AddMinutes(5).ToOADate());
        var clientAuthentication = backend.Certificate(BackendState.ClientAuthentication).Uuid;

        // With the mode set to document signing, a client-authentication key requested by a
        // browser process is refused with usage_mismatch before any tray prompt.
        DesktopModeSettingsStore.Save(new DesktopModeSettings { Mode = DesktopUsageMode.DocumentSigning });
        Assert.Equal("usage_mismatch", await EnqueueSignAsync(broker, clientAuthentication, "chrome.exe"));

        // In Auto mode a browser signs with client authentication: the request goes on to the tray, which COM can't reach here.
        DesktopModeSettingsStore.Save(new DesktopModeSettings { Mode = DesktopUsageMode.Auto });
        Assert.Equal("tray_unavailable", await EnqueueSignAsync(broker, clientAuthentication, "chrome.exe"));
    }

    /// <summary>
    /// Queues a SHA-256 hash for the key, with process id 4242 and the given process name. It then
    /// returns the ErrorCode of the polled result, or null when the JSON value is null.
    /// </summary>
    private static async Task<string?> EnqueueSignAsync(VirtualToken.Broker.Com.VirtualTokenBrokerComServer broker, string keyId, string originProcessName)
    {
        var requestId = broker.EnqueueSign(SHA256.HashData([1, 2, 3]), keyId, 4242, originProcessName);
        return JsonDocument.Parse(await BrokerTests.PollResultAsync(broker, requestId)).RootElement.GetProperty("ErrorCode").GetString();
    }

    [Fact]
    public async Task SigningProviderSignsWithTheUsageKeyAndChargesTheRole()
    {
        var backend = await StandInBackend.SharedAsync();
        var provider = new BackendSigningProvider(Program.CreateBackendHttpClient(), _ => { });
        var token = await backend.SignInAsync();
        // The second role's balance is read before signing so the charge can be checked
        // afterwards.
        var role = backend.State.Roles[1];
        var balance = role.Balance;
        var hash = SHA256.HashData("document"u8.ToArray());

        foreach (var usage in new[] { BackendState.DocumentSigning, BackendState.ClientAuthentication })
        {
            var result = await provider.SignHashAsync(
                usage, Convert.ToBase64String(hash), token, role.RoleUuid, Totp.Compute(backend.State.TotpSecret, DateTimeOffset.UtcNow), "approval", new CallerIdentity(), CancellationToken.None);
            Assert.True(result.Success, result.Message);
            var signature = Convert.FromBase64String(result.Signature!);
            var certificate = backend.Certificate(usage).Certificate;
            // Each signature is checked with the public key of the certificate for its usage: RSA
            // as PKCS#1 v1.5 over SHA-256, EC as a DER-encoded ECDSA signature.
            Assert.True(usage == BackendState.DocumentSigning
                ? certificate.GetRSAPublicKey()!.VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                : certificate.GetECDsaPublicKey()!.VerifyHash(hash, signature, DSASignatureFormat.Rfc3279DerSequence));
        }

        // Two signatures, one for each usage, take exactly two off the role's balance.
        Assert.Equal(balance - 2, role.Balance);
    }

    [Fact]
    public async Task SigningProviderTellsAWrongOtpFromAnUnknownTokenAndAnUnreachableService()
    {
        var backend = await StandInBackend.SharedAsync();
        var provider = new BackendSigningProvider(Program.CreateBackendHttpClient(), _ => { });
        var hash = Convert.ToBase64String(SHA256.HashData("document"u8.ToArray()));
        // Adding one modulo 1,000,000 gives a six-digit code unlike the current one. For example,
        // 999999 becomes 000000.
        var wrongCode = ((int.Parse(Totp.Compute(backend.State.TotpSecret, DateTimeOffset.UtcNow)) + 1) % 1_000_000).ToString("D6");

        // A valid token with a wrong code comes back as 422 invalid_otp, which the provider sorts
        // as RetryableOtp.
        var wrongOtp = await provider.SignHashAsync(
            BackendState.DocumentSigning, hash, await backend.SignInAsync(), null, wrongCode, "approval", null, CancellationToken.None);
        Assert.Equal((SigningFailureKind.RetryableOtp, "invalid_otp", 422), (wrongOtp.FailureKind, wrongOtp.ErrorCode, wrongOtp.HttpStatusCode));

        // An unknown bearer token gives AuthRequired, even though the code is also wrong.
        var unknownToken = await provider.SignHashAsync(
            BackendState.DocumentSigning, hash, "unknown-token", null, wrongCode, "approval", null, CancellationToken.None);
        Assert.Equal(SigningFailureKind.AuthRequired, unknownToken.FailureKind);

        // A backend is started and then disposed to get a URL with no server behind it. The send
        // fails at the transport and the provider returns Transient instead of throwing.
        var stopped = await StandInBackend.StartAsync();
        var unreachable = new BackendSigningProvider(new HttpClient { BaseAddress = new Uri(stopped.Url + "/") }, _ => { });
        await stopped.DisposeAsync();
        var transportError = await unreachable.SignHashAsync(
            BackendState.DocumentSigning, hash, "token", null, wrongCode, "approval", null, CancellationToken.None);
        Assert.Equal(SigningFailureKind.Transient, transportError.FailureKind);
    }
}
