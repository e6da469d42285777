namespace FENSAREN.Bundle.Model;

/// <summary>One <c>manifest.plugins</c> entry: equal to the projection of its plugin file entry.</summary>
public sealed record BundlePlugin(string PluginId, string Name, string FileName, string TargetPath, long SizeBytes, string Sha256);
