/*
 * Calls a COM broker, registered under a ProgID, by late-bound method name without blocking the
 * calling thread. Each call runs on the thread pool, creates a fresh broker instance, invokes one
 * named method through reflection, and releases the instance when done. Methods ending in Json
 * return a JSON string, which is deserialized with the shared options into the matching response
 * type. The session calls fall back to an older method, or return false, when the broker lacks a
 * newer member; that case is detected by the COM error that IsUnknownMemberError checks.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using VirtualToken.Contracts;

namespace VirtualToken.Desktop;

internal sealed class BrokerComClient
{
    /// <summary>
    /// IsUnknownMemberError compares against this error code; when a COM call fails with it, the
    /// named method is treated as absent on the broker.
    /// </summary>
    private const int DispEUnknownName = unchecked((int)0x80020006);
    private const string BrokerProgId = "VirtualToken.Broker";

    public async Task SetSessionAsync(string accessToken, DateTime expiresAtUtc, string? roleUuid)
    {
        try
        {
            // Tries the role-aware method first. The expiry is sent as an OLE Automation date (a
            // double), and a null role is sent as an empty string.
            await InvokeAsync("SetSessionWithRole", accessToken, expiresAtUtc.ToOADate(), roleUuid ?? string.Empty);
        }
        catch (Exception ex) when (IsUnknownMemberError(ex))
        {
            // Only a missing-member error reaches this line, so an older broker gets the session
            // without the role; any other failure propagates.
            await InvokeAsync("SetSession", accessToken, expiresAtUtc.ToOADate());
        }
    }

    public async Task<bool> ClearSessionAsync()
    {
        try
        {
            await InvokeAsync("ClearSession");
            return true;
        }
        catch (Exception ex) when (IsUnknownMemberError(ex))
        {
            // False means the broker has no ClearSession member; other errors still throw.
            return false;
        }
    }

    public Task<GetStatusResponse> GetStatusAsync(string requestId) =>
        InvokeJsonAsync<GetStatusResponse>("GetStatusJson", requestId);

    public Task<BeginAuthBurstResponse> BeginAuthBurstAsync(string requestId) =>
        InvokeJsonAsync<BeginAuthBurstResponse>("BeginAuthBurstJson", requestId);

    public Task<SubmitTotpResponse> SubmitTotpAsync(string requestId, string sessionId, string code) =>
        InvokeJsonAsync<SubmitTotpResponse>("SubmitTotpJson", requestId, sessionId, code);

    public Task<SignHashResponse> SignHashAsync(string requestId, string sessionId, string hash) =>
        InvokeJsonAsync<SignHashResponse>("SignHashJson", requestId, sessionId, hash);

    public Task<GetCertificateMetadataResponse> GetCertificateMetadataAsync(string requestId, string sessionId) =>
        InvokeJsonAsync<GetCertificateMetadataResponse>("GetCertificateMetadataJson", requestId, sessionId);

    public Task<InstallTestCertificateResponse> InstallTestCertificateAsync(string requestId) =>
        InvokeJsonAsync<InstallTestCertificateResponse>("InstallTestCertificateJson", requestId);

    public Task<ListCertificatesResponse> ListCertificatesAsync(string requestId) =>
        InvokeJsonAsync<ListCertificatesResponse>("ListCertificatesJson", requestId);

    public Task<RemoveTestCertificatesResponse> RemoveTestCertificatesAsync(string requestId) =>
        InvokeJsonAsync<RemoveTestCertificatesResponse>("RemoveTestCertificatesJson", requestId);

    private static Task InvokeAsync(string methodName, params object[] args) =>
        Task.Run(() =>
        {
            using var invoker = CreateBrokerInvoker();
            invoker.Invoke(methodName, args);
        });

    private static Task<TResponse> InvokeJsonAsync<TResponse>(string methodName, params object[] args)
        where TResponse : ResponseBase =>
        Task.Run(() =>
        {
            using var invoker = CreateBrokerInvoker();
            // Every caller passes the request id as the first string argument, so it is picked up
            // here only to label the deserialization error.
            var requestId = args.OfType<string>().FirstOrDefault() ?? string.Empty;
            var json = invoker.Invoke(methodName, args) as string;
            // A null, non-string or blank result is rejected before parsing.
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidOperationException($"Broker method '{methodName}' returned an empty response.");
            }

            var response = JsonSerializer.Deserialize<TResponse>(json, JsonDefaults.Options);
            return response
                ?? throw new InvalidOperationException($"Unable to deserialize {typeof(TResponse).Name} for request '{requestId}'.");
        });

    private static ComInvoker CreateBrokerInvoker()
    {
        var brokerType = Type.GetTypeFromProgID(BrokerProgId, throwOnError: true)
            ?? throw new InvalidOperationException($"Unable to resolve COM ProgID '{BrokerProgId}'.");
        var instance = Activator.CreateInstance(brokerType)
            ?? throw new InvalidOperationException("Unable to create Broker COM instance.");

        return new ComInvoker(brokerType, instance);
    }

    private static bool IsUnknownMemberError(Exception ex)
    {
        // Reflection may wrap the COM error in a TargetInvocationException, so the inner exception
        // is checked instead.
        if (ex is TargetInvocationException { InnerException: { } inner })
        {
            ex = inner;
        }

        return ex is COMException { ErrorCode: DispEUnknownName };
    }

    private sealed class ComInvoker : IDisposable
    {
        private readonly Type _type;
        private readonly object _instance;

        public ComInvoker(Type type, object instance)
        {
            _type = type;
            _instance = instance;
        }

        public object? Invoke(string methodName, params object[] args) =>
            _type.InvokeMember(
                methodName,
                BindingFlags.InvokeMethod,
                binder: null,
                target: _instance,
                args: args);

        public void Dispose()
        {
            // Release applies only to runtime-callable wrappers; a plain managed instance is left
            // alone.
            if (Marshal.IsComObject(_instance))
            {
                Marshal.ReleaseComObject(_instance);
            }
        }
    }
}
