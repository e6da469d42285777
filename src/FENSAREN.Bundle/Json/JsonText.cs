using System.Globalization;
using System.Text.Json;

namespace FENSAREN.Bundle.Json;

/// <summary>Canonical JSON output, so the bytes that are signed are the same on every machine.</summary>
internal static class JsonText
{
    /// <summary>Two-space indentation, <c>\n</c> line ends, the default (escaping) encoder.</summary>
    public static JsonWriterOptions WriterOptions { get; } = new() { Indented = true, NewLine = "\n" };

    /// <summary>Whole-second UTC text: 2024-01-31T12:00:00Z.</summary>
    public static string FormatUtc(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>The same instant in UTC without its fraction of a second.</summary>
    public static DateTimeOffset TruncateToSeconds(DateTimeOffset value) =>
        new(value.UtcTicks - value.UtcTicks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
}
