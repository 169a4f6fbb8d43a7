/*
 * Stores the user's desktop usage mode, selected role id and a string-keyed map of leaf and
 * intermediate certificate thumbprints as indented JSON under the per-user local application data
 * folder. Load and Save share one static lock, so threads in one process never read and write the
 * file at the same time. Load falls back to default settings when the file is missing, unreadable
 * or malformed. Save turns I/O and access failures into InvalidOperationException.
 */
using System.Threading;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VirtualToken.Contracts;

/// <summary>
/// The attribute makes the mode serialize as its name, such as "ClientAuthentication", even under
/// serializer options that add no enum converter.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DesktopUsageMode
{
    Auto,
    DocumentSigning,
    ClientAuthentication
}

public sealed class ManagedCertificateState
{
    /// <summary>
    /// The empty string and empty list are defaults, so a new or partly deserialized state never
    /// exposes null here.
    /// </summary>
    public string LeafThumbprint { get; init; } = "";
    public IReadOnlyList<string> IntermediateThumbprints { get; init; } = Array.Empty<string>();
}

public sealed class DesktopModeSettings
{
    /// <summary>The user's desktop usage mode.</summary>
    public DesktopUsageMode Mode { get; init; }
    public string? SelectedRoleUuid { get; init; }
    /// <summary>
    /// Starts empty, so callers can add entries without first checking for null.
    /// </summary>
    public Dictionary<string, ManagedCertificateState> ManagedCertificates { get; init; } = new();
}

public static class DesktopModeSettingsStore
{
    /// <summary>
    /// The lock only coordinates threads in this process; it does not stop other processes from
    /// touching the file.
    /// </summary>
    private static readonly Lock SyncRoot = new();
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string GetPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Obdelix",
            "VirtualToken",
            "settings.json");

    public static DesktopModeSettings Load()
    {
        lock (SyncRoot)
        {
            var path = GetPath();
            if (!File.Exists(path))
                return new DesktopModeSettings();

            try
            {
                var json = File.ReadAllText(path);
                // Deserialize returns null when the file holds the JSON literal null, which falls
                // back to defaults just like a parse error does.
                return JsonSerializer.Deserialize<DesktopModeSettings>(json, SerializerOptions) ?? new DesktopModeSettings();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return new DesktopModeSettings();
            }
        }
    }

    public static void Save(DesktopModeSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var path = GetPath();
        // This is resolved outside the lock, so a path with no directory part throws before any
        // file access.
        var directory = Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Unable to determine settings directory.");

        lock (SyncRoot)
        {
            try
            {
                Directory.CreateDirectory(directory);
                var json = JsonSerializer.Serialize(settings, SerializerOptions);
                File.WriteAllText(path, json);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Wrapping gives callers one exception type to catch, and the inner exception
                // keeps the original cause.
                throw new InvalidOperationException($"Unable to save desktop settings: {ex.Message}", ex);
            }
        }
    }

}
