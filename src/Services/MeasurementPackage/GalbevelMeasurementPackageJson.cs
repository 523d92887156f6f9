/*
 * Holds the shared System.Text.Json settings for package JSON. Writing uses camelCase names and
 * indented output, and leaves out null properties. Reading ignores name case, skips comments and
 * accepts trailing commas. Enums use camelCase strings, and integer values are also accepted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MineLix.Services.MeasurementPackage;

public static class GalbevelMeasurementPackageJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        MaxDepth = 64,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };
}
