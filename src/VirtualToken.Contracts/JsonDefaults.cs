/*
 * Shared serializer options that match property names case-insensitively and read and write enums
 * by name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VirtualToken.Contracts;

public static class JsonDefaults
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new JsonStringEnumConverter()
        }
    };
}
