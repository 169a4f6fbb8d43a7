/*
 * Registers a per-user custom URI scheme so that links using it launch the given executable with
 * the full URI as its argument. Writing under the current user's Classes key needs no elevation.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace VirtualToken.Desktop;

internal static class ProtocolRegistration
{
    private const string ProtocolName = "telvibex";
    private const string ProtocolKeyPath = @"Software\Classes\telvibex";

    public static void RegisterCurrentUserHandler(string executablePath, Action<string>? log = null)
    {
        // Every failure is caught and only logged, so a failed registry write does not stop the
        // caller.
        try
        {
            using (var protocolKey = Registry.CurrentUser.CreateSubKey(ProtocolKeyPath))
            {
                // The default value names the scheme, and the empty "URL Protocol" value marks the
                // key as a URL handler.
                protocolKey?.SetValue(null, "URL:TelviBex Protocol", RegistryValueKind.String);
                protocolKey?.SetValue("URL Protocol", string.Empty, RegistryValueKind.String);
            }

            using var iconKey = Registry.CurrentUser.CreateSubKey($@"{ProtocolKeyPath}\DefaultIcon");
            iconKey?.SetValue(null, $"{executablePath},0", RegistryValueKind.String);

            using var commandKey = Registry.CurrentUser.CreateSubKey($@"{ProtocolKeyPath}\shell\open\command");
            // %1 is quoted so that a URI containing spaces reaches the program as one argument.
            commandKey?.SetValue(null, $"\"{executablePath}\" \"%1\"", RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            log?.Invoke($"Unable to register TelviBex protocol handler: {ex.Message}");
        }
    }
}
