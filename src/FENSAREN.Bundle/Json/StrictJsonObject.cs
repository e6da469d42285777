using System.Globalization;
using System.Text.Json;

namespace FENSAREN.Bundle.Json;

/// <summary>
/// Strict reader over one JSON object, shared by every on-disk format: each typed getter records
/// the property it read and refuses a missing, wrong-typed or null value; <see cref="EnsureNoUnknown"/>
/// then refuses every property nobody read. Failures are <see cref="BundleException"/>s with the
/// code the owner chose.
/// </summary>
internal sealed class StrictJsonObject
{
    /// <summary>
    /// The first form is what JsonText.FormatUtc writes. The second also accepts a fraction of a
    /// second.
    /// </summary>
    private static readonly string[] UtcFormats = ["yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"];

    private readonly JsonElement _element;
    private readonly string _path;
    private readonly BundleErrorCode _code;
    private readonly HashSet<string> _read = new(StringComparer.Ordinal);

    public StrictJsonObject(JsonElement element, string path, BundleErrorCode code)
    {
        _path = path;
        _code = code;
        // _path and _code are set first because Fail needs them here.
        if (element.ValueKind != JsonValueKind.Object)
            throw Fail($"{path} must be a JSON object.");
        _element = element;
    }

    /// <summary>Parses <paramref name="utf8"/>, refusing malformed JSON, comments, trailing commas and repeated properties.</summary>
    public static JsonDocument Parse(ReadOnlyMemory<byte> utf8, string what, BundleErrorCode code)
    {
        try
        {
            // The default options already refuse comments and trailing commas. A repeated property
            // fails here, and so does nesting deeper than 64.
            return JsonDocument.Parse(utf8, new JsonDocumentOptions { AllowDuplicateProperties = false, MaxDepth = 64 });
        }
        catch (JsonException ex)
        {
            throw new BundleException(code, $"{what} is not valid JSON: {ex.Message}", ex);
        }
    }

    /// <summary>The string value, or <c>null</c> when the element is not a string of well-formed text.</summary>
    public static string? TryGetText(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.String) return null;
        try
        {
            return element.GetString();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    public string String(string name) =>
        TryGetText(Get(name, JsonValueKind.String, "a string")) ?? throw Fail($"{_path}.{name} is not well-formed text.");

    public string? NullableString(string name)
    {
        // Only an explicit null is taken as null. A missing property falls through to String,
        // which refuses it.
        if (_element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Null)
        {
            _read.Add(name);
            return null;
        }
        return String(name);
    }

    public int Int32(string name) =>
        Get(name, JsonValueKind.Number, "a number").TryGetInt32(out var value) ? value : throw Fail($"{_path}.{name} is not a 32-bit integer.");

    public long Int64(string name) =>
        Get(name, JsonValueKind.Number, "a number").TryGetInt64(out var value) ? value : throw Fail($"{_path}.{name} is not a 64-bit integer.");

    public bool Bool(string name)
    {
        // No kind is passed because true and false are two kinds. The switch below checks them.
        var value = Get(name, null, "true or false");
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw Fail($"{_path}.{name} must be true or false."),
        };
    }

    /// <summary>A GUID in its 'D' form (xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx).</summary>
    public Guid Guid(string name) =>
        System.Guid.TryParseExact(String(name), "D", out var value) ? value : throw Fail($"{_path}.{name} is not a GUID in the form xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.");

    /// <summary>An ISO-8601 UTC time ending in Z.</summary>
    public DateTimeOffset Utc(string name) =>
        DateTimeOffset.TryParseExact(String(name), UtcFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
            ? value
            : throw Fail($"{_path}.{name} is not a UTC time like 2024-01-31T12:00:00Z.");

    public StrictJsonObject Object(string name) => new(Get(name, JsonValueKind.Object, "an object"), $"{_path}.{name}", _code);

    public IReadOnlyList<JsonElement> Array(string name, int maxCount)
    {
        var value = Get(name, JsonValueKind.Array, "an array");
        var count = value.GetArrayLength();
        // The count is checked before the elements are copied. Exceeding it is LimitExceeded
        // whatever the owner's code.
        if (count > maxCount)
            throw new BundleException(BundleErrorCode.LimitExceeded, $"{_path}.{name} has {count} entries; the limit is {maxCount}.");
        return value.EnumerateArray().ToList();
    }

    /// <summary>Refuses every property no getter has read.</summary>
    public void EnsureNoUnknown()
    {
        foreach (var property in _element.EnumerateObject())
        {
            // Only the first unknown property is reported.
            if (!_read.Contains(property.Name))
                throw Fail($"{_path}.{property.Name} is not a known property.");
        }
    }

    public BundleException Fail(string message) => new(_code, message);

    private JsonElement Get(string name, JsonValueKind? kind, string expected)
    {
        if (!_element.TryGetProperty(name, out var value))
            throw Fail($"{_path}.{name} is missing.");
        if (kind is { } wanted && value.ValueKind != wanted)
            throw Fail($"{_path}.{name} must be {expected}.");
        // EnsureNoUnknown relies on this record. A property read without Get must be added by
        // hand, as NullableString does.
        _read.Add(name);
        return value;
    }
}
