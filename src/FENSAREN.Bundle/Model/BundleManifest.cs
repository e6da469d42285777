namespace FENSAREN.Bundle.Model;

/// <summary>
/// One bundle build: the complete set of files one revision of one mod ships. The manifest on
/// disk is exactly the bytes that were signed. TargetPrefix is always "mods/" + ModName + "/".
/// </summary>
/// <param name="SchemaVersion">Document layout version.</param>
/// <param name="Format">Document type, so a loader can reject the wrong file.</param>
/// <param name="BundleId">New id for every build.</param>
/// <param name="LadderId">Stable for one mod.</param>
/// <param name="Revision">From 1 and rising.</param>
/// <param name="CreatedAtUtc">UTC; truncated to whole seconds by the packer.</param>
/// <param name="SigningKeyId">Id of the key that signs this build.</param>
/// <param name="ModName">Folder under mods/.</param>
/// <param name="Compatibility">The game and mod versions this build matches.</param>
/// <param name="Files">Every bundle member, sorted by ordinal TargetPath.</param>
/// <param name="Plugins">The plugin members.</param>
public sealed record BundleManifest(int SchemaVersion, string Format, Guid BundleId, Guid LadderId, int Revision, DateTimeOffset CreatedAtUtc, string SigningKeyId, string ModName, BundleCompatibility Compatibility, IReadOnlyList<BundleManifestFile> Files, IReadOnlyList<BundlePlugin> Plugins)
{
    /// <summary>Folder prefix every target path starts with.</summary>
    public string TargetPrefix => "mods/" + ModName + "/";

    /// <summary>Total bytes across all files.</summary>
    public long TotalSizeBytes => Files.Sum(f => f.SizeBytes);
}
