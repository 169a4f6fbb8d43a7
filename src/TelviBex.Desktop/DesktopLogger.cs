/*
 * Appends lines stamped with local time to a single log file in the user's temp directory.
 */
namespace VirtualToken.Desktop;

internal static class DesktopLogger
{
    private static readonly Lock SyncRoot = new();
    private static readonly string LogFilePath = Path.Combine(
        Path.GetTempPath(),
        "VirtualToken.Desktop.log");

    public static string GetLogFilePath() => LogFilePath;

    public static void Log(string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        // The lock keeps concurrent callers in this process from interleaving their appends.
        using (SyncRoot.EnterScope())
        {
            File.AppendAllText(LogFilePath, line + Environment.NewLine);
        }
    }
}
