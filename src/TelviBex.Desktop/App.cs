/*
 * Starts the desktop process in one of three ways chosen from its arguments. It can register or
 * unregister the tray COM local server and exit. It can run as a COM-activated embedded tray host
 * with no window. Otherwise it runs interactively with a main window, tray host and tray local
 * server. The interactive path keeps one process per session through a named mutex: a later launch
 * sets a named auto-reset event, and the first instance's background listener turns that into a
 * window restore on the UI thread.
 */
using System.Windows;

namespace VirtualToken.Desktop;

public partial class App : Application
{
    private const string SingleInstanceMutexName = @"Local\VirtualToken.Desktop";
    private const string RestoreSignalName = @"Local\VirtualToken.Desktop.Restore";
    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// True only when this process created the mutex; ReleaseMutex is valid only for the owner, so
    /// OnExit checks this before releasing.
    /// </summary>
    private bool _ownsSingleInstanceMutex;
    private EventWaitHandle? _restoreSignal;
    private CancellationTokenSource? _restoreSignalCancellationTokenSource;
    private DesktopTrayHost? _trayHost;
    private EmbeddedTrayHost? _embeddedTrayHost;
    private VirtualTokenTrayLocalServer? _trayLocalServer;

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            base.OnStartup(e);
            // Set before any window exists so the process ends only through an explicit Shutdown
            // call, not when windows close; the embedded and hidden paths run with no visible
            // window.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            DesktopLogger.Log($"Desktop process starting. Args={FormatArgs(e.Args)}");

            // Registration commands are checked before the startup mode is parsed, so they run
            // without claiming the single-instance mutex and end the process right after.
            if (TrayComRegistrationManager.IsRegistrationCommand(e.Args))
            {
                TrayComRegistrationManager.RegisterLocalServer(ResolveExecutablePath(), DesktopLogger.Log);
                Shutdown();
                return;
            }

            if (TrayComRegistrationManager.IsUnregistrationCommand(e.Args))
            {
                TrayComRegistrationManager.UnregisterLocalServer(DesktopLogger.Log);
                Shutdown();
                return;
            }

            var startupMode = DesktopStartupMode.Parse(e.Args);
            // Embedding mode skips protocol registration and the single-instance check, and
            // creates no main window.
            if (startupMode.IsEmbedding)
            {
                _embeddedTrayHost = new EmbeddedTrayHost(DesktopLogger.Log);
                _trayLocalServer = new VirtualTokenTrayLocalServer(new VirtualTokenTrayComServer(_embeddedTrayHost, DesktopLogger.Log), DesktopLogger.Log);
                _trayLocalServer.Start();
            }
            else
            {
                // Runs before the instance check, so a second launch also registers the handler
                // before redirecting to the running instance.
                ProtocolRegistration.RegisterCurrentUserHandler(ResolveExecutablePath(), DesktopLogger.Log);

                if (!TryAcquireSingleInstance())
                {
                    SignalRunningInstance();
                    Shutdown();
                    return;
                }

                // The event is created only after the mutex is won, so a launch arriving before
                // this line finds no event, and SignalRunningInstance just logs that.
                _restoreSignal = new EventWaitHandle(false, EventResetMode.AutoReset, RestoreSignalName);
                StartRestoreSignalListener();

                var mainWindow = new MainWindow();
                MainWindow = mainWindow;

                _trayHost = new DesktopTrayHost(mainWindow, DesktopLogger.Log);
                _trayLocalServer = new VirtualTokenTrayLocalServer(new VirtualTokenTrayComServer(_trayHost, DesktopLogger.Log), DesktopLogger.Log);
                _trayLocalServer.Start();

                if (startupMode.ShouldStartVisible)
                {
                    mainWindow.Show();
                }
                else
                {
                    mainWindow.StartHidden();
                }
            }
        }
        catch (Exception ex)
        {
            DesktopLogger.Log($"Desktop startup failed: {ex}");
            // Exit code 1 marks a failed start; this also covers ResolveExecutablePath throwing
            // when the process path is unknown.
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cancelling ends the restore listener loop at its next check.
        _restoreSignalCancellationTokenSource?.Cancel();
        _restoreSignalCancellationTokenSource?.Dispose();
        _restoreSignal?.Dispose();
        _trayLocalServer?.Dispose();
        _trayHost?.Dispose();
        _embeddedTrayHost = null;

        if (_singleInstanceMutex is not null)
        {
            if (_ownsSingleInstanceMutex)
            {
                _singleInstanceMutex.ReleaseMutex();
            }

            _singleInstanceMutex.Dispose();
        }

        base.OnExit(e);
    }

    private bool TryAcquireSingleInstance()
    {
        // initiallyOwned true grants ownership only when the mutex is newly created; if another
        // instance already holds the name, createdNew is false and this process gets a handle it
        // does not own.
        _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
        _ownsSingleInstanceMutex = createdNew;
        return createdNew;
    }

    private void SignalRunningInstance()
    {
        try
        {
            using var restoreSignal = EventWaitHandle.OpenExisting(RestoreSignalName);
            restoreSignal.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            DesktopLogger.Log("Restore signal was unavailable while redirecting to the running desktop instance.");
        }
    }

    private void StartRestoreSignalListener()
    {
        if (_restoreSignal is null)
        {
            return;
        }

        _restoreSignalCancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = _restoreSignalCancellationTokenSource.Token;
        var signal = _restoreSignal;

        _ = Task.Run(() =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Waits 250 ms at a time rather than blocking indefinitely, so cancellation is
                // noticed within about a quarter second; the auto-reset event clears itself on a
                // successful wait, so each Set from a second launch triggers one restore.
                if (!signal.WaitOne(250))
                {
                    continue;
                }

                // Re-checked because a signal can arrive just as shutdown cancels the token; the
                // restore is skipped then.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Invoke blocks this pool thread until the UI thread has run the restore, since
                // window calls must run on the dispatcher thread.
                Dispatcher.Invoke(() =>
                {
                    if (MainWindow is MainWindow mainWindow)
                    {
                        mainWindow.RestoreFromBackground();
                    }
                });
            }
        }, cancellationToken);
    }

    private static string ResolveExecutablePath()
    {
        return Environment.ProcessPath
            ?? throw new InvalidOperationException("Unable to determine the desktop executable path.");
    }

    private static string FormatArgs(string[] args)
    {
        return args.Length == 0
            ? "<none>"
            : string.Join(' ', args.Select(arg => $"\"{arg}\""));
    }

    /// <summary>
    /// Unknown arguments are ignored and matching ignores case; for example, --BACKGROUND gives
    /// StartHidden true and ShouldStartVisible false, and /Embedding alone also makes
    /// ShouldStartVisible false.
    /// </summary>
    private readonly record struct DesktopStartupMode(bool IsEmbedding, bool StartHidden)
    {
        public bool ShouldStartVisible => !IsEmbedding && !StartHidden;

        public static DesktopStartupMode Parse(IEnumerable<string> args)
        {
            var isEmbedding = false;
            var startHidden = false;

            foreach (var arg in args)
            {
                if (string.Equals(arg, "/Embedding", StringComparison.OrdinalIgnoreCase))
                {
                    isEmbedding = true;
                    continue;
                }

                if (string.Equals(arg, "--background", StringComparison.OrdinalIgnoreCase))
                {
                    startHidden = true;
                }
            }

            return new DesktopStartupMode(isEmbedding, startHidden);
        }
    }
}
