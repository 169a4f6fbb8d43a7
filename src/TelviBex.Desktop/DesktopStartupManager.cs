/*
 * Registers the desktop executable to run with --background at sign-in through the current user's
 * Run key, unless it runs from a development checkout or the user has opted out. The opt-out is a
 * DWORD in a separate preferences key. SetRegistered writes it on every call, so
 * EnsureRegisteredForInstalledBuilds does not re-add an entry the user turned off.
 */
using System.IO;
using Microsoft.Win32;

namespace VirtualToken.Desktop;

internal static class DesktopStartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "TelviBex.Desktop";
    private const string LegacyRunValueName = "VirtualToken.Desktop";
    private const string LegacyTrayRunValueName = "VirtualToken.Tray";
    private const string PreferencesKeyPath = @"Software\Obdelix\VirtualToken";
    private const string LaunchAtSignInDisabledValueName = "LaunchAtSignInDisabled";
    private static readonly string CurrentExecutablePath = Path.GetFullPath(
        Environment.ProcessPath ?? throw new InvalidOperationException("Unable to resolve desktop executable path."));
    /// <summary>
    /// The path is quoted so spaces survive; IsRegistered compares against this exact string.
    /// </summary>
    private static readonly string ExpectedRunValue = $"\"{CurrentExecutablePath}\" --background";

    public static void EnsureRegisteredForInstalledBuilds(Action<string> log)
    {
        if (IsDevelopmentWorkspace(CurrentExecutablePath))
        {
            log("Skipping startup registration because the app is running from the development workspace.");
            return;
        }

        if (IsRegistered() || IsDisabledByUser())
        {
            return;
        }

        SetRegistered(true);
        log("Registered desktop app to launch in the background at sign-in.");
    }

    public static bool IsDevelopmentWorkspace(string executablePath)
    {
        // Walks from the executable's folder up to the drive root; a VirtualToken.slnx in any
        // ancestor marks a development workspace. For example, C:\src\repo\bin\Debug\app.exe
        // counts if C:\src\repo holds that file.
        var current = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(executablePath)) ?? ".");
        while (current is not null)
        {
            if (File.Exists(Path.Combine(current.FullName, "VirtualToken.slnx")))
            {
                return true;
            }

            current = current.Parent;
        }

        return false;
    }

    public static bool IsRegistered()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        var currentValue = runKey?.GetValue(RunValueName) as string;
        // The match ignores case, so a Run value that points at another path or lacks --background
        // counts as unregistered.
        return currentValue is not null && string.Equals(currentValue, ExpectedRunValue, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDisabledByUser()
    {
        using var preferencesKey = Registry.CurrentUser.OpenSubKey(PreferencesKeyPath);
        // Only a stored DWORD of 1 counts as disabled; a missing key or value means enabled.
        return preferencesKey?.GetValue(LaunchAtSignInDisabledValueName) is 1;
    }

    public static void SetRegistered(bool registered)
    {
        using (var preferencesKey = Registry.CurrentUser.CreateSubKey(PreferencesKeyPath, writable: true))
        {
            // The preference is written before the Run key, so the choice is kept even if opening
            // the Run key then throws.
            preferencesKey.SetValue(LaunchAtSignInDisabledValueName, registered ? 0 : 1, RegistryValueKind.DWord);
        }

        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
            ?? throw new InvalidOperationException("Unable to open the current user Run registry key.");

        if (registered)
        {
            runKey.SetValue(RunValueName, ExpectedRunValue, RegistryValueKind.String);
            // Old value names are removed so that only the current entry launches the app.
            runKey.DeleteValue(LegacyRunValueName, throwOnMissingValue: false);
            runKey.DeleteValue(LegacyTrayRunValueName, throwOnMissingValue: false);
            return;
        }

        runKey.DeleteValue(RunValueName, throwOnMissingValue: false);
        runKey.DeleteValue(LegacyRunValueName, throwOnMissingValue: false);
        runKey.DeleteValue(LegacyTrayRunValueName, throwOnMissingValue: false);
    }
}
