namespace FENSAREN.Launcher.Install;

/// <summary>
/// Downloads the official D2RLoader release zip from the address in the realm's pin. No token is
/// sent: the release is public. The download is capped at the pinned size and reports its progress.
/// </summary>
public sealed class LoaderDownloader : IDisposable
{
    private readonly HttpClient http;

    /// <param name="handler">The HTTP handler (tests); null = the network. An injected handler is not
    /// disposed with the downloader.</param>
    public LoaderDownloader(HttpMessageHandler? handler = null)
    {
        // With disposeHandler false, an injected handler outlives this downloader and stays owned
        // by the caller.
        http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // The timeout covers the whole request, body included, and is separate from ct.
        http.Timeout = TimeSpan.FromMinutes(10);
    }

    /// <summary>Streams <paramref name="url"/> into <paramref name="destination"/>; refuses more than
    /// <paramref name="maxBytes"/> bytes.
    /// Returns the number of bytes written.</summary>
    public async Task<long> DownloadAsync(
        string url, Stream destination, long maxBytes, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (!Uri.TryCreate(url, UriKind.Absolute, out var address))
        {
            throw new LauncherRefusalException(RefusalCode.LoaderPin,
                $"The D2RLoader pin's download address \"{url}\" is not an absolute address.");
        }

        // ResponseHeadersRead streams the body instead of buffering it, which lets the cap below
        // stop an oversized body early.
        using var response = await http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new LauncherRefusalException(RefusalCode.LoaderPin,
                $"The D2RLoader download from {address} failed: {(int)response.StatusCode} {response.StatusCode}.");
        }

        // Without a Content-Length, the pinned size stands in: the header check passes, the
        // running count enforces the cap, and progress reports against the pin.
        var total = response.Content.Headers.ContentLength ?? maxBytes;
        if (total > maxBytes)
        {
            throw new LauncherRefusalException(RefusalCode.LoaderPin,
                $"The D2RLoader download from {address} has {total} bytes; the pin says {maxBytes}.");
        }

        using var body = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[80 * 1024];
        long received = 0;
        int read;
        while ((read = await body.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
        {
            // The count is checked before writing, so the chunk that crosses the cap is never
            // written, although earlier chunks already were. A body shorter than maxBytes is not
            // refused here.
            received += read;
            if (received > maxBytes)
            {
                throw new LauncherRefusalException(RefusalCode.LoaderPin,
                    $"The D2RLoader download from {address} is larger than the pinned {maxBytes} bytes.");
            }

            await destination.WriteAsync(buffer, 0, read, ct);
            progress?.Report(new DownloadProgress(address.AbsoluteUri, received, total));
        }

        return received;
    }

    public void Dispose() => http.Dispose();
}
