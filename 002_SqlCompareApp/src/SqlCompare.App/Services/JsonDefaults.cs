/*
 * Shared serializer settings give indented camelCase JSON, omit nulls and write enums as names.
 * Properties are populated into existing instances rather than replaced.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SqlCompare.App.Services;

public static class JsonDefaults
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
        Converters = { new JsonStringEnumConverter() },
    };
}
