/*
 * Writes and removes the registry entries that let COM start this executable as an out-of-process
 * local server. There are two ProgID keys: the version-independent one points through CurVer to
 * the versioned one, and both map to the class CLSID. The CLSID key's LocalServer32 command
 * launches the executable with /Embedding. Each call picks the hive on its own: HKLM when the
 * process holds the Administrators role, HKCU otherwise, always under Software\Classes. The
 * argument checks only detect the flags, and callers then run Register or Unregister with a log
 * callback that receives each step.
 */
using System.Security.Principal;
using Microsoft.Win32;

namespace VirtualToken.Broker.Com;

internal static class ComRegistrationManager
{
    /// <summary>
    /// Relative to the chosen hive, so entries land in HKLM\Software\Classes or
    /// HKCU\Software\Classes, the two sources Windows merges into HKEY_CLASSES_ROOT.
    /// </summary>
    private const string ClassesRoot = @"Software\Classes";
    private const string DisplayName = "VirtualToken Broker COM Local Server";

    /// <summary>
    /// Matches the flag anywhere in the argument list and ignores case, so "--REGISTER-COM" also
    /// counts.
    /// </summary>
    public static bool IsRegistrationCommand(string[] args)
        => args.Any(arg => string.Equals(arg, "--register-com", StringComparison.OrdinalIgnoreCase));

    public static bool IsUnregistrationCommand(string[] args)
        => args.Any(arg => string.Equals(arg, "--unregister-com", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Throws before touching the registry if the path is null or whitespace or if log is null.
    /// CreateSubKey opens keys that already exist, so re-running overwrites values in place. If a
    /// step throws, the keys already written stay behind.
    /// </summary>
    public static void RegisterLocalServer(string executablePath, Action<string> log)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentNullException.ThrowIfNull(log);

        // Resolves a relative path against the current directory now, because COM later launches
        // the server from a directory of its own.
        var fullPath = Path.GetFullPath(executablePath);
        // The quotes keep a path with spaces as one argument. For example, C:\Apps\Broker.exe
        // becomes "C:\Apps\Broker.exe" /Embedding.
        var command = $"\"{fullPath}\" /Embedding";
        var clsid = FormatClsid();
        var classKey = $@"{ClassesRoot}\CLSID\{clsid}";
        var localServerKey = $@"{classKey}\LocalServer32";
        // These full paths only feed the log text; the child keys below are created by their short
        // names under the already opened parent keys.
        var progId = $@"{ClassesRoot}\{VirtualTokenBrokerComServer.ProgId}";
        var progIdClsid = $@"{progId}\CLSID";
        var progIdCurVer = $@"{progId}\CurVer";
        var versionedProgId = $@"{ClassesRoot}\{VirtualTokenBrokerComServer.VersionedProgId}";
        var versionedProgIdClsid = $@"{versionedProgId}\CLSID";

        // The hive is chosen once, before any write, so every entry of one registration lands in
        // the same hive.
        var root = GetRegistrationRoot(log);
        log($"Registering COM Local Server GUID {clsid}");

        // The top-level keys must exist, so a null result throws; the child keys below use ?. and
        // are skipped when null.
        using var progIdKey = root.CreateSubKey(progId, writable: true)
            ?? throw new InvalidOperationException("Unable to create ProgID registry key.");
        // An empty value name writes the key's (Default) value.
        progIdKey.SetValue(string.Empty, DisplayName, RegistryValueKind.String);
        log($"Wrote {FormatHive(root)}\\{progId} (Default) = {DisplayName}");
        // The CLSID is stored both as a named value here and as the default of the CLSID subkey
        // below.
        progIdKey.SetValue("CLSID", clsid, RegistryValueKind.String);
        log($"Wrote {FormatHive(root)}\\{progId} CLSID = {clsid}");

        using (var key = progIdKey.CreateSubKey("CLSID", writable: true))
        {
            key?.SetValue(string.Empty, clsid, RegistryValueKind.String);
            log($"Wrote {FormatHive(root)}\\{progIdClsid} (Default) = {clsid}");
        }

        // CurVer lets a lookup by the version-independent ProgID resolve to the versioned ProgID.
        using (var key = progIdKey.CreateSubKey("CurVer", writable: true))
        {
            key?.SetValue(string.Empty, VirtualTokenBrokerComServer.VersionedProgId, RegistryValueKind.String);
            log($"Wrote {FormatHive(root)}\\{progIdCurVer} (Default) = {VirtualTokenBrokerComServer.VersionedProgId}");
        }

        using var versionedProgIdKey = root.CreateSubKey(versionedProgId, writable: true)
            ?? throw new InvalidOperationException("Unable to create versioned ProgID registry key.");
        versionedProgIdKey.SetValue(string.Empty, DisplayName, RegistryValueKind.String);
        log($"Wrote {FormatHive(root)}\\{versionedProgId} (Default) = {DisplayName}");

        using (var key = versionedProgIdKey.CreateSubKey("CLSID", writable: true))
        {
            key?.SetValue(string.Empty, clsid, RegistryValueKind.String);
            log($"Wrote {FormatHive(root)}\\{versionedProgIdClsid} (Default) = {clsid}");
        }

        // The CLSID key is written last. Its default is the display name, and it holds the launch
        // command and the links back to both ProgIDs.
        using var clsidKey = root.CreateSubKey(classKey, writable: true)
            ?? throw new InvalidOperationException("Unable to create CLSID registry key.");
        clsidKey.SetValue(string.Empty, DisplayName, RegistryValueKind.String);
        log($"Wrote {FormatHive(root)}\\{classKey} (Default) = {DisplayName}");

        using (var key = clsidKey.CreateSubKey("LocalServer32", writable: true))
        {
            // The (Default) of LocalServer32 is the command line COM runs to start the server for
            // this class.
            key?.SetValue(string.Empty, command, RegistryValueKind.String);
            log($"Wrote {FormatHive(root)}\\{localServerKey} (Default) = {command}");
        }

        using (var key = clsidKey.CreateSubKey("ProgId", writable: true))
        {
            key?.SetValue(string.Empty, VirtualTokenBrokerComServer.VersionedProgId, RegistryValueKind.String);
            log($"Wrote {FormatHive(root)}\\{classKey}\\ProgId (Default) = {VirtualTokenBrokerComServer.VersionedProgId}");
        }

        // Declared with using var, so this key is disposed when the method returns rather than at
        // the end of a block.
        using var versionIndependentKey = clsidKey.CreateSubKey("VersionIndependentProgID", writable: true);
        versionIndependentKey?.SetValue(string.Empty, VirtualTokenBrokerComServer.ProgId, RegistryValueKind.String);
        log($"Wrote {FormatHive(root)}\\{classKey}\\VersionIndependentProgID (Default) = {VirtualTokenBrokerComServer.ProgId}");
    }

    /// <summary>
    /// Deletes the three trees whole, and throwOnMissingSubKey: false lets repeat or partial runs
    /// succeed. It uses the same hive rule, so an unelevated run removes only HKCU entries and
    /// leaves any written under HKLM.
    /// </summary>
    public static void UnregisterLocalServer(Action<string> log)
    {
        ArgumentNullException.ThrowIfNull(log);

        var root = GetRegistrationRoot(log);
        var classKey = $@"{ClassesRoot}\CLSID\{FormatClsid()}";
        var progId = $@"{ClassesRoot}\{VirtualTokenBrokerComServer.ProgId}";
        var versionedProgId = $@"{ClassesRoot}\{VirtualTokenBrokerComServer.VersionedProgId}";

        log($"Unregistering COM Local Server GUID {FormatClsid()}");
        root.DeleteSubKeyTree(classKey, throwOnMissingSubKey: false);
        log($"Removed {FormatHive(root)}\\{classKey}");
        root.DeleteSubKeyTree(progId, throwOnMissingSubKey: false);
        log($"Removed {FormatHive(root)}\\{progId}");
        root.DeleteSubKeyTree(versionedProgId, throwOnMissingSubKey: false);
        log($"Removed {FormatHive(root)}\\{versionedProgId}");
    }

    /// <summary>
    /// The doubled braces are escapes around the interpolation, so the class id text comes out
    /// wrapped in a single pair of braces.
    /// </summary>
    private static string FormatClsid()
        => $"{{{VirtualTokenBrokerComServer.ClassId}}}";

    private static RegistryKey GetRegistrationRoot(Action<string> log)
    {
        if (IsRunningAsAdministrator())
        {
            log("Using machine-wide COM registration under HKLM.");
            return Registry.LocalMachine;
        }

        log("Using per-user COM registration under HKCU.");
        return Registry.CurrentUser;
    }

    /// <summary>
    /// With UAC, an administrator's unelevated token reports false here, which sends registration
    /// to HKCU.
    /// </summary>
    private static bool IsRunningAsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Only shortens the hive names for log lines; any other hive name passes through unchanged.
    /// </summary>
    private static string FormatHive(RegistryKey root)
        => root.Name switch
        {
            "HKEY_LOCAL_MACHINE" => "HKLM",
            "HKEY_CURRENT_USER" => "HKCU",
            _ => root.Name
        };
}
