/*
 * Immutable set of inputs for one pack run: source, output and optional objects directories,
 * bundle identity and revision, signing key id, compatibility, plugins, and content policy and
 * limits, most of them required at construction.
 */
using FENSAREN.Bundle.Content;
using FENSAREN.Bundle.Model;

namespace FENSAREN.Bundle.Packing;

public sealed record PackRequest
{
    public required string SourceDirectory { get; init; }
    public required string OutputDirectory { get; init; }
    public string? ObjectsDirectory { get; init; }
    public string ModName { get; init; } = "FENSAREN";
    public required Guid LadderId { get; init; }
    /// <summary>
    /// Each new request that does not set this gets its own freshly generated Guid, so two
    /// otherwise identical requests carry different bundle ids.
    /// </summary>
    public Guid BundleId { get; init; } = Guid.NewGuid();
    public required int Revision { get; init; }
    public DateTimeOffset? CreatedAtUtc { get; init; }
    public required string SigningKeyId { get; init; }
    public required BundleCompatibility Compatibility { get; init; }
    public IReadOnlyList<PluginMetadata> Plugins { get; init; } = Array.Empty<PluginMetadata>();
    public ContentPolicy Policy { get; init; } = ContentPolicy.Default;
    public BundleLimits Limits { get; init; } = BundleLimits.Default;
}
