/*
 * Runs the broker process. With a registration or unregistration argument it only changes the COM
 * local-server registration and exits. Otherwise it builds the broker and serves it as a COM local
 * server on the STA main thread until Ctrl+C. ComposeBroker wires shared stores, one HttpClient
 * and one credential resolver into the signing and operations parts, and the tests call it too.
 * Each step logs through Log, which appends timestamped lines to one file in the temp folder.
 */
using VirtualToken.Broker.Com;

namespace VirtualToken.Broker;

internal static class Program
{
    /// <summary>
    /// Used when VIRTUALTOKEN_API_BASE_URL is unset, empty or whitespace.
    /// </summary>
    private const string DefaultApiBaseUrl = "https://api.signing-service.example";
    /// <summary>
    /// Guards the log file so that concurrent Log calls append whole lines one at a time.
    /// </summary>
    private static readonly Lock LogSyncRoot = new();
    private static readonly string LogFilePath = Path.Combine(Path.GetTempPath(), "VirtualToken.Broker.log");

    /// <summary>
    /// Exit code 0 covers registration, unregistration and a normal stop. Exit code 1 comes from
    /// any exception, after it has been logged.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            Log($"Broker process starting. Args={string.Join(' ', args)}");

            // The registration checks run first, so a registration run never starts the server.
            if (ComRegistrationManager.IsRegistrationCommand(args))
            {
                ComRegistrationManager.RegisterLocalServer(ResolveExecutablePath(), Log);
                return 0;
            }

            if (ComRegistrationManager.IsUnregistrationCommand(args))
            {
                ComRegistrationManager.UnregisterLocalServer(Log);
                return 0;
            }

            using var stopSignal = new ManualResetEvent(false);
            // Setting e.Cancel keeps the process alive after Ctrl+C. Main then leaves through its
            // using blocks, disposing the server, and returns 0.
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stopSignal.Set();
            };

            // The server is disposed only when Main leaves this scope, after the wait ends or
            // after an exception.
            using var localServer = new VirtualTokenBrokerLocalServer(ComposeBroker(Log), Log);
            localServer.Start();
            Log("Broker COM local server started.");

            // A managed wait on the STA thread pumps COM calls while the broker is running.
            stopSignal.WaitOne();
            Log("Broker COM local server stopping.");
            return 0;
        }
        catch (Exception ex)
        {
            Log($"Broker failed: {ex}");
            return 1;
        }
    }

    /// <summary>Joins the broker's parts as the COM local server serves them.</summary>
    internal static VirtualTokenBrokerComServer ComposeBroker(Action<string> log)
    {
        // Instances are shared. The client serves both the resolver and the signing provider, and
        // the credential resolver serves both the coordinator and BrokerOperations. The session
        // store goes to the request store, the operations and the COM server, and the approval
        // store to the coordinator and the COM server.
        var backendClient = CreateBackendHttpClient();
        var sessions = new SessionStore();
        var approvalSessions = new ApprovalSessionStore();
        var credentialResolver = new BackendCredentialResolver(backendClient, log);
        var signingCoordinator = new SigningCoordinator(
            approvalSessions,
            new TrayComNotifier(),
            new BackendSigningProvider(backendClient, log),
            credentialResolver,
            log);
        var requestStore = new SigningRequestStore(sessions, signingCoordinator, log);
        var operations = new BrokerOperations(
            sessions,
            signingCoordinator,
            new DummyCertificateProvider(),
            new CertificateStoreService(),
            credentialResolver,
            log);
        return new VirtualTokenBrokerComServer(requestStore, approvalSessions, sessions, operations, log);
    }

    /// <summary>The signing service API client, on <c>VIRTUALTOKEN_API_BASE_URL</c>.</summary>
    internal static HttpClient CreateBackendHttpClient()
    {
        // The variable is read on every call. A trailing slash is forced, so a base ending in /api
        // becomes /api/ and the relative signing path resolves under it instead of replacing api.
        // A value that is not an absolute URI makes the Uri constructor throw.
        var baseUrl = Environment.GetEnvironmentVariable("VIRTUALTOKEN_API_BASE_URL");
        return new HttpClient
        {
            BaseAddress = new Uri((string.IsNullOrWhiteSpace(baseUrl) ? DefaultApiBaseUrl : baseUrl).TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Throws when the runtime cannot report the process path. Main logs this and returns 1.
    /// </summary>
    private static string ResolveExecutablePath()
    {
        return Environment.ProcessPath
            ?? throw new InvalidOperationException("Unable to determine the broker executable path.");
    }

    private static void Log(string message)
    {
        // The timestamp is local time to the second, not UTC.
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        lock (LogSyncRoot)
        {
            File.AppendAllText(LogFilePath, line + Environment.NewLine);
        }
    }
}
