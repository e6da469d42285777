namespace FENSAREN.Bundle;

/// <summary>Fixed values of the bundle file format.</summary>
public static class BundleFormat
{
    /// <summary>
    /// The time stamped on every bundle.zip entry, so the same build gives the same archive bytes.
    /// </summary>
    public static DateTimeOffset ZipEntryTime { get; } = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
}
