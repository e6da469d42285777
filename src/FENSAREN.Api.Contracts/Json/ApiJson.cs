using System.Text.Json;
using System.Text.Json.Serialization;

namespace FENSAREN.Api.Json;

/// <summary>The JSON settings the API and its clients share: web defaults (camelCase names) and enums as names.</summary>
public static class ApiJson
{
    public static JsonSerializerOptions CreateOptions() => new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };
}
