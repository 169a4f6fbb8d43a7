/*
 * Tests the broker's COM-facing JSON methods on a broker from Program.ComposeBroker with logging
 * discarded. The methods covered are session status, the TOTP auth burst, the dummy certificate
 * metadata, store certificates, and signing argument checks. The approval session store is also
 * tested on its own. xUnit makes a new class instance for each test, so every test gets its own
 * broker. The certificate test works in the current user's personal store and re-adds the test
 * certificates it found there.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using VirtualToken.Broker;
using VirtualToken.Contracts;
using Xunit;

namespace VirtualToken.Tests;

public sealed class BrokerTests
{
    private readonly VirtualToken.Broker.Com.VirtualTokenBrokerComServer _broker = Program.ComposeBroker(_ => { });

    private static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonDefaults.Options)!;

    [Fact]
    public void SessionIsSetClearedAndExpires()
    {
        // An expiry five minutes ahead gives Authenticated with its status message.
        _broker.SetSessionWithRole("token", DateTime.UtcNow.AddMinutes(5).ToOADate(), "role-1");
        var status = Read<GetStatusResponse>(_broker.GetStatusJson("r1"));
        Assert.Equal(AuthState.Authenticated, status.AuthState);
        Assert.Equal("Broker is authenticated.", status.Message);

        // After ClearSession the state is Idle, not Expired.
        _broker.ClearSession();
        Assert.Equal(AuthState.Idle, Read<GetStatusResponse>(_broker.GetStatusJson("r2")).AuthState);

        // SetSession accepts an expiry a minute in the past, and the next status call reports it
        // as Expired.
        _broker.SetSession("token", DateTime.UtcNow.AddMinutes(-1).ToOADate());
        status = Read<GetStatusResponse>(_broker.GetStatusJson("r3"));
        Assert.Equal(AuthState.Expired, status.AuthState);
        Assert.Equal("Authentication session expired.", status.Message);
    }

    [Fact]
    public void AuthBurstAwaitsTotpAndRefusesWrongSessionOrEmptyCode()
    {
        // Beginning a burst puts the broker into AwaitingTotp and returns the session id that is
        // used below.
        var burst = Read<BeginAuthBurstResponse>(_broker.BeginAuthBurstJson("r1"));
        Assert.Equal(AuthState.AwaitingTotp, burst.AuthState);
        Assert.Equal(AuthState.AwaitingTotp, Read<GetStatusResponse>(_broker.GetStatusJson("r2")).AuthState);

        var wrongSession = Read<SubmitTotpResponse>(_broker.SubmitTotpJson("r3", Guid.NewGuid().ToString(), "123456"));
        Assert.False(wrongSession.Success);
        Assert.Equal("Session not found.", wrongSession.Message);

        // With the real burst session, an empty code is refused with its own message.
        var emptyCode = Read<SubmitTotpResponse>(_broker.SubmitTotpJson("r4", burst.SessionId, ""));
        Assert.False(emptyCode.Success);
        Assert.Equal("Code must not be empty.", emptyCode.Message);
    }

    [Fact]
    public void CertificateMetadataIsTheDummyCertificate()
    {
        // The broker is composed with DummyCertificateProvider, and the answer carries that
        // provider's fixed subject.
        var response = Read<GetCertificateMetadataResponse>(_broker.GetCertificateMetadataJson("r1", "s1"));
        Assert.True(response.Success);
        Assert.Equal("CN=Jane Doe, O=Example Works SRL, C=RO", response.Certificate!.Subject);
    }

    [Fact]
    public void TestCertificateIsInstalledReusedListedAndRemoved()
    {
        // The store is opened read-write so the test can record, add and restore certificates.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // Test certificates already present are kept, so the first removal count can be checked
        // against them and they can be put back in finally.
        var before = store.Certificates.Where(c => c.Subject.StartsWith("CN=VirtualToken Test User", StringComparison.Ordinal)).ToList();
        try
        {
            // The first removal must remove exactly the test certificates that were found.
            Assert.Equal(before.Count, Read<RemoveTestCertificatesResponse>(_broker.RemoveTestCertificatesJson("r0")).RemovedCount);

            // Creating sets the Windows-only FriendlyName; elsewhere the test adds the certificate that install would create.
            var created = OperatingSystem.IsWindows()
                ? Read<InstallTestCertificateResponse>(_broker.InstallTestCertificateJson("r1"))
                : new InstallTestCertificateResponse { Certificate = new CertificateInfo { Thumbprint = AddTestCertificate(store) } };
            // A second install finds the certificate just created and returns it instead of making
            // another, so the thumbprints must match.
            var reused = Read<InstallTestCertificateResponse>(_broker.InstallTestCertificateJson("r2"));
            Assert.Equal("Existing test certificate reused.", reused.Message);
            Assert.Equal(created.Certificate!.Thumbprint, reused.Certificate!.Thumbprint);

            var listed = Read<ListCertificatesResponse>(_broker.ListCertificatesJson("r3"));
            Assert.Contains(listed.Certificates, c => c.Thumbprint == created.Certificate.Thumbprint);

            // One certificate is removed, and afterwards the broker lists none.
            Assert.Equal(1, Read<RemoveTestCertificatesResponse>(_broker.RemoveTestCertificatesJson("r4")).RemovedCount);
            Assert.Empty(Read<ListCertificatesResponse>(_broker.ListCertificatesJson("r5")).Certificates);
        }
        finally
        {
            // Runs even when an assertion fails. It removes any test certificate left behind and
            // re-adds the ones found at the start.
            _broker.RemoveTestCertificatesJson("r6");
            foreach (var certificate in before)
            {
                store.Add(certificate);
            }
        }
    }

    [Fact]
    public async Task EnqueueSignWithoutSessionFailsWithBrokerNotAuthenticated()
    {
        // No session was set, so the queued request ends with broker_not_authenticated. The result
        // arrives asynchronously and has to be polled.
        var requestId = _broker.EnqueueSign([1, 2, 3], "credential", 42, "acrobat.exe");

        var payload = await PollResultAsync(_broker, requestId);
        Assert.Equal("broker_not_authenticated", JsonDocument.Parse(payload).RootElement.GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public void SignHashRefusesEmptyHashAndUnknownSession()
    {
        // With a valid broker session, an empty hash and an unknown signing session id are each
        // refused with their own message.
        _broker.SetSession("token", DateTime.UtcNow.AddMinutes(5).ToOADate());

        Assert.Equal("Hash must not be empty.", Read<SignHashResponse>(_broker.SignHashJson("r1", "s1", "")).Message);
        var unknown = Read<SignHashResponse>(_broker.SignHashJson("r2", Guid.NewGuid().ToString(), "AAAA"));
        Assert.False(unknown.Success);
        Assert.Equal("Session not found.", unknown.Message);
    }

    private static string AddTestCertificate(X509Store store)
    {
        // The subject starts with the prefix filtered on above, so the broker's reuse and removal
        // treat this certificate as a test certificate.
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        var request = new System.Security.Cryptography.X509Certificates.CertificateRequest(
            "CN=VirtualToken Test User, O=Northwind Test SRL, C=RO",
            rsa,
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        // The certificate is valid from a day ago for one year. Only its thumbprint is returned.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        store.Add(certificate);
        return certificate.Thumbprint;
    }

    internal static async Task<string> PollResultAsync(VirtualToken.Broker.Com.VirtualTokenBrokerComServer broker, string requestId)
    {
        // Up to 200 polls 50 ms apart, about ten seconds, before a TimeoutException. GetResult
        // gives a string once the request has finished.
        for (var i = 0; i < 200; i++)
        {
            if (broker.GetResult(requestId) is string payload)
            {
                return payload;
            }

            await Task.Delay(50);
        }

        throw new TimeoutException($"No result for request {requestId}.");
    }
}

/// <summary>
/// The approval store is tested on its own, without the broker.
/// </summary>
public sealed class ApprovalSessionStoreTests
{
    private readonly ApprovalSessionStore _store = new();

    [Fact]
    public async Task ApprovalFromAnotherThreadHandsTheOtpToTheWaiterOnce()
    {
        // The wait starts before the approval, so the approval from another thread has to reach a
        // waiter that is already pending.
        var pending = _store.CreateSession("key", "AAAA", "doc.pdf", "Adobe Acrobat");
        var wait = _store.WaitForDecisionAsync(pending.SessionId, TimeSpan.FromSeconds(10), CancellationToken.None);

        Assert.True(await Task.Run(() => _store.Approve(pending.SessionId, "123456")));
        var decision = await wait;
        Assert.True(decision.Approved);
        Assert.Equal("123456", decision.Otp);
        // A second approval of the same session is refused, so the OTP is handed out only once.
        Assert.False(_store.Approve(pending.SessionId, "654321"));
    }

    [Fact]
    public async Task RejectionAndTimeoutEndTheWaitAndUnknownIdsAreRefused()
    {
        var rejected = _store.CreateSession("key", "AAAA", "doc.pdf", "Adobe Acrobat");
        // The session is rejected before anyone waits. The later wait still returns that decision
        // as not approved and not timed out.
        Assert.True(_store.Reject(rejected.SessionId));
        var decision = await _store.WaitForDecisionAsync(rejected.SessionId, TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.False(decision.Approved);
        Assert.False(decision.TimedOut);

        var ignored = _store.CreateSession("key", "AAAA", "doc.pdf", "Adobe Acrobat");
        // With no decision, the 50 ms wait ends TimedOut, and the timed-out session can no longer
        // be rejected.
        Assert.True((await _store.WaitForDecisionAsync(ignored.SessionId, TimeSpan.FromMilliseconds(50), CancellationToken.None)).TimedOut);
        Assert.False(_store.Reject(ignored.SessionId));
        Assert.False(_store.Approve("unknown", "123456"));
    }
}
