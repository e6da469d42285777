namespace FENSAREN.Bundle.Model;

/// <summary>The format limits every pack, sign and verify enforces.</summary>
public sealed record BundleLimits
{
    /// <summary>
    /// Shared instance used whenever a caller passes no limits. Every property is init-only, so it
    /// cannot change after construction.
    /// </summary>
    public static BundleLimits Default { get; } = new();

    /// <summary>Files in one bundle.</summary>
    public int MaxFiles { get; init; } = 20_000;

    /// <summary>Characters in one target path.</summary>
    public int MaxPathLength { get; init; } = 240;

    /// <summary>
    /// 16 MiB, that is 16,777,216 bytes, for manifest.json read from a folder or from the zip.
    /// </summary>
    public int MaxManifestBytes { get; init; } = 16 * 1024 * 1024;

    /// <summary>
    /// Upper bound on the manifest.sig text in bytes, checked before the ASCII check.
    /// </summary>
    public int MaxSignatureBytes { get; init; } = 4096;

    /// <summary>Bytes in one file.</summary>
    public long MaxFileBytes { get; init; } = 1024L * 1024 * 1024;

    /// <summary>Bytes across all files.</summary>
    public long MaxTotalBytes { get; init; } = 2L * 1024 * 1024 * 1024;

    /// <summary>Bytes in bundle.zip.</summary>
    public long MaxArchiveBytes { get; init; } = 2L * 1024 * 1024 * 1024;
}
