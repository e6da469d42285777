namespace FENSAREN.Launcher.Install;

/// <summary>
/// A progress report from the downloader or the artifact store: bytes received or written so far and,
/// when known, the total.
/// </summary>
/// <param name="What">The URL or file currently being fetched or written.</param>
/// <param name="BytesReceived">Bytes received/written so far.</param>
/// <param name="TotalBytes">The total size, when known (otherwise 0).</param>
public readonly record struct DownloadProgress(string What, long BytesReceived, long TotalBytes)
{
    /// <summary>The fraction completed, clamped to [0,1] (0 when the total is unknown).</summary>
    public double Fraction => TotalBytes > 0L ? Math.Min(1d, (double)BytesReceived / TotalBytes) : 0d;
}
