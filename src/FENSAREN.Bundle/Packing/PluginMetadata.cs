/*
 * Turns a UTF-8 plugins.json into a list of PluginMetadata, reading each entry of the root
 * "plugins" array in order. Any bad entry throws with BundleErrorCode.Usage.
 */
using FENSAREN.Bundle.Json;

namespace FENSAREN.Bundle.Packing;

/// <summary>What the packer needs to know about a plugin to place and stamp it.</summary>
public sealed record PluginMetadata(string FileName, string PluginId, string Name, string Version, Guid PluginReleaseId, bool IsRequired = true)
{
    /// <summary>Reads plugins.json into metadata. Throws on bad input.</summary>
    public static IReadOnlyList<PluginMetadata> ReadFile(ReadOnlyMemory<byte> utf8)
    {
        using var doc = StrictJsonObject.Parse(utf8, "plugins file", BundleErrorCode.Usage);
        var root = new StrictJsonObject(doc.RootElement, "plugins", BundleErrorCode.Usage);
        var result = new List<PluginMetadata>();
        var entries = root.Array("plugins", 1000);
        for (var i = 0; i < entries.Count; i++)
        {
            var o = new StrictJsonObject(entries[i], $"plugins[{i}]", BundleErrorCode.Usage);
            // pluginReleaseId is optional. When it is absent, releaseId stays null and the id
            // becomes Guid.Empty instead of failing.
            var releaseId = entries[i].TryGetProperty("pluginReleaseId", out _) ? o.String("pluginReleaseId") : null;
            // A missing isRequired counts as true, which matches the record's default. When it is
            // present, its boolean value is used.
            var required = !entries[i].TryGetProperty("isRequired", out _) || o.Bool("isRequired");
            // Format "D" accepts only 32 hex digits in hyphenated 8-4-4-4-12 groups, with no
            // braces or parentheses. Any other text throws a Usage error that names the entry's
            // index.
            var id = releaseId is null ? Guid.Empty : Guid.TryParseExact(releaseId, "D", out var parsed)
                ? parsed : throw new BundleException(BundleErrorCode.Usage, $"plugins[{i}].pluginReleaseId is not a GUID.");
            result.Add(new PluginMetadata(o.String("fileName"), o.String("pluginId"), o.String("name"), o.String("version"), id, required));
            // This runs after every field has been read, including the optional ones.
            o.EnsureNoUnknown();
        }
        root.EnsureNoUnknown();
        return result;
    }
}
