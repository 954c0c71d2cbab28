/*
 * Shared serializer options that match property names case-insensitively and read and write enums
 * by their string names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalbeTra.LabelEngine.App.Licensing;

internal static class LicenseJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
