/*
 * Writes or removes the registry entries that let COM start this executable as a local server for
 * the tray class, under its CLSID and two ProgIDs. The command-line checks decide which path runs.
 * Both paths use the same hive under Software\Classes: HKLM when the process runs as an
 * administrator, HKCU otherwise.
 */
using System.Security.Principal;
using Microsoft.Win32;

namespace VirtualToken.Desktop;

/// <summary>COM local server registration of <see cref="VirtualTokenTrayComServer"/>, as the broker registers its own.</summary>
internal static class TrayComRegistrationManager
{
    private const string ClassesRoot = @"Software\Classes";
    private const string DisplayName = "VirtualToken Tray COM Local Server";

    public static bool IsRegistrationCommand(string[] args)
        => args.Any(arg => string.Equals(arg, "--register-com", StringComparison.OrdinalIgnoreCase));

    public static bool IsUnregistrationCommand(string[] args)
        => args.Any(arg => string.Equals(arg, "--unregister-com", StringComparison.OrdinalIgnoreCase));

    public static void RegisterLocalServer(string executablePath, Action<string> log)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentNullException.ThrowIfNull(log);

        var clsid = FormatClsid();
        // The full path is quoted so that paths with spaces survive. /Embedding is the switch COM
        // passes when it launches a local server.
        var command = $"\"{Path.GetFullPath(executablePath)}\" /Embedding";
        var classKey = $@"CLSID\{clsid}";
        var progId = VirtualTokenTrayComServer.ProgId;
        var versionedProgId = VirtualTokenTrayComServer.VersionedProgId;
        (string Key, string Name, string Value)[] values =
        [
            (progId, string.Empty, DisplayName),
            (progId, "CLSID", clsid),
            ($@"{progId}\CLSID", string.Empty, clsid),
            ($@"{progId}\CurVer", string.Empty, versionedProgId),
            (versionedProgId, string.Empty, DisplayName),
            ($@"{versionedProgId}\CLSID", string.Empty, clsid),
            (classKey, string.Empty, DisplayName),
            ($@"{classKey}\LocalServer32", string.Empty, command),
            ($@"{classKey}\ProgId", string.Empty, versionedProgId),
            ($@"{classKey}\VersionIndependentProgID", string.Empty, progId)
        ];

        // Each tuple is written under Software\Classes of the chosen hive, and an empty name
        // writes the key's default value, logged as (Default). Keys are created when missing and
        // values are overwritten, so registering twice leaves the same entries.
        var root = GetRegistrationRoot(log);
        log($"Registering tray COM Local Server GUID {clsid}");
        foreach (var (key, name, value) in values)
        {
            using var registryKey = root.CreateSubKey($@"{ClassesRoot}\{key}", writable: true)
                ?? throw new InvalidOperationException($"Unable to create registry key {key}.");
            registryKey.SetValue(name, value, RegistryValueKind.String);
            log($"Wrote {root.Name}\\{ClassesRoot}\\{key} {(name.Length == 0 ? "(Default)" : name)} = {value}");
        }
    }

    public static void UnregisterLocalServer(Action<string> log)
    {
        ArgumentNullException.ThrowIfNull(log);

        var root = GetRegistrationRoot(log);
        log($"Unregistering tray COM Local Server GUID {FormatClsid()}");
        // Removing the CLSID key and both ProgID trees deletes every key RegisterLocalServer
        // writes. With throwOnMissingSubKey false, unregistering twice only repeats the log lines.
        foreach (var key in new[] { $@"CLSID\{FormatClsid()}", VirtualTokenTrayComServer.ProgId, VirtualTokenTrayComServer.VersionedProgId })
        {
            root.DeleteSubKeyTree($@"{ClassesRoot}\{key}", throwOnMissingSubKey: false);
            log($"Removed {root.Name}\\{ClassesRoot}\\{key}");
        }
    }

    /// <summary>
    /// Doubled braces in the interpolated string produce literal braces around the class id, the
    /// form the CLSID keys use.
    /// </summary>
    private static string FormatClsid() => $"{{{VirtualTokenTrayComServer.ClassId}}}";

    private static RegistryKey GetRegistrationRoot(Action<string> log)
    {
        using var identity = WindowsIdentity.GetCurrent();
        // The hive depends on elevation. Registration and unregistration must therefore run with
        // the same rights, or they act on different hives.
        if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
        {
            log("Using machine-wide tray COM registration under HKLM.");
            return Registry.LocalMachine;
        }

        log("Using per-user tray COM registration under HKCU.");
        return Registry.CurrentUser;
    }
}
