namespace FENSAREN.Bundle.Model;

/// <summary>One <c>manifest.files</c> entry.</summary>
/// <param name="ArchivePath"><c>payload/</c> + <paramref name="TargetPath"/>: where the bytes sit in bundle.zip.</param>
/// <param name="TargetPath">Where the file is installed, under <c>mods/{ModName}/</c>.</param>
/// <param name="FileName">Last segment of the target path.</param>
/// <param name="SizeBytes">Exact length.</param>
/// <param name="Sha256">SHA-256, upper-case hex.</param>
/// <param name="PluginReleaseId">Plugin release id; empty for every non-plugin file.</param>
/// <param name="PluginId">Plugin id; empty for every non-plugin file.</param>
/// <param name="Name">Display name of a plugin or patch.</param>
/// <param name="Version">Version of a plugin or patch.</param>
/// <param name="Kind">Plugin (d2rloader/plugins/*.dll), Patch (d2rloader/patches/*.json) or null.</param>
/// <param name="IsRequired">False for an optional file the player may switch off.</param>
public sealed record BundleManifestFile(string ArchivePath, string TargetPath, string FileName, long SizeBytes, string Sha256, Guid PluginReleaseId, string PluginId, string Name, string Version, BundleFileKind? Kind, bool IsRequired);
