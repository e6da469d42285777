using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using FENSAREN.Bundle;
using FENSAREN.Bundle.Crypto;
using FENSAREN.Bundle.Release;
using FENSAREN.Launcher.Install;

namespace FENSAREN.Launcher.Core.Update;

/// <summary>
/// Fetches and applies a launcher update from the public update channel
/// (<see cref="LauncherInfo.LauncherChannelBase"/>): <c>release.json</c> with
/// its detached <c>release.sig</c>, and one renamed executable,
/// <c>FENSAREN-{version}.exe</c>, whose size and SHA-256 the signed manifest pins.
/// </summary>
/// <remarks>
/// <para>
/// Every answer from the server is untrusted input. A manifest is used only
/// after <c>LauncherReleaseVerifier.Verify</c> has verified its signature
/// under the trust store, and a downloaded file only after its size and
/// SHA-256 match the signed values.
/// </para>
/// <para>
/// <see cref="DownloadAsync"/> keeps the verified copy in the given install
/// folder. It does <b>not</b> swap that file in — the caller does.
/// </para>
/// <para>
/// Client discipline: no redirects, no cookies, no proxy for a loopback
/// origin, no credentials, no automatic decompression (byte-exact transfer),
/// a timeout on the header answer and a stall timeout between body chunks.
/// </para>
/// </remarks>
public sealed class LauncherUpdater : IDisposable
{
    /// <summary>The largest <c>release.sig</c> the launcher reads.</summary>
    public const int MaxSignatureBytes = LauncherReleaseFormat.MaxSignatureBytes;

    /// <summary>Copy buffer for the large download (80 KiB).</summary>
    private const int BufferSize = 80 * 1024;

    private readonly HttpClient _http;
    private readonly TrustedKeyStore _trust;
    private readonly Version _current;

    /// <summary>Gives the server this long to send status and headers for a request (default 60 s).</summary>
    public TimeSpan HeaderTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Silence allowed between two chunks of a response body before it is abandoned (default 60 s).</summary>
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Builds a client for the channel <paramref name="channelBase"/>. Both the
    /// manifest fetch and the binary download hang off it, so they necessarily
    /// share one origin and one set of transport rules.
    /// </summary>
    /// <param name="channelBase">
    /// Directory URI ending in <c>/</c> whose <c>release.json</c>,
    /// <c>release.sig</c>, and <c>FENSAREN-{version}.exe</c> are answered from one
    /// origin (the fixed channel, or a loopback test server).
    /// </param>
    /// <param name="trust">Trusted launcher keys used to verify the release.</param>
    /// <param name="currentVersion">The running version (<see cref="LauncherInfo.Version"/>); update candidates must sort above it.</param>
    /// <param name="handler">Transport, tests only; production uses the hardened one built here (no proxy for a loopback origin).</param>
    /// <exception cref="LauncherRefusalException"><paramref name="channelBase"/> is not the fixed update channel nor a loopback http(s) folder.</exception>
    /// <exception cref="ArgumentException"><paramref name="currentVersion"/> is not a comparable version.</exception>
    public LauncherUpdater(Uri channelBase, TrustedKeyStore trust, string currentVersion, HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(channelBase);
        ArgumentNullException.ThrowIfNull(trust);
        if (!IsAllowedChannelBase(channelBase))
            throw new LauncherRefusalException(RefusalCode.Update,
                $"{channelBase} is not the FENSAREN update channel ({LauncherInfo.LauncherChannelBase} only; a loopback http(s) folder for tests).");
        if (!VersionText.TryParseCore(currentVersion, out Version? current))
            throw new ArgumentException($"\"{currentVersion}\" is not a version.", nameof(currentVersion));

        ChannelBase = channelBase;
        _trust = trust;
        _current = Normalize(current);
        CurrentVersion = currentVersion;
        // Only a handler built here is disposed with the client. A handler passed in stays owned
        // by its caller.
        bool ownsHandler = handler is null;
        // Redirects are not followed here; SendAsync refuses them. Decompression is off, so the
        // bytes counted against Content-Length and hashed are exactly the bytes sent. A loopback
        // origin is reached without the system proxy.
        handler ??= new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = !channelBase.IsLoopback,
            PreAuthenticate = false,
            Credentials = null,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(30),
        };
        _http = new HttpClient(handler, disposeHandler: ownsHandler);
        // The client timeout is switched off because the header timeout, the per-chunk stall
        // timeout and the download deadline bound every request instead. A fixed client timeout
        // would cut off a large download that is slow but still making progress.
        _http.Timeout = Timeout.InfiniteTimeSpan;
    }

    /// <summary>The update channel this client follows: the directory that <c>release.json</c>, <c>release.sig</c>, and the renamed executables sit in.</summary>
    public Uri ChannelBase { get; }

    /// <summary>The running version this client compares candidates against.</summary>
    public string CurrentVersion { get; }

    /// <summary>
    /// Total time allowed for the whole download; when null,
    /// <see cref="DefaultDownloadDeadline"/> of the file size applies.
    /// </summary>
    public TimeSpan? DownloadDeadline { get; init; }

    /// <summary>
    /// The default download deadline for a <paramref name="sizeBytes"/> update:
    /// five minutes flat plus one second per 32 KiB.
    /// </summary>
    public static TimeSpan DefaultDownloadDeadline(long sizeBytes)
        => TimeSpan.FromMinutes(5) + TimeSpan.FromSeconds(Math.Max(0L, sizeBytes) / (32L * 1024));

    /// <inheritdoc />
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// True when <paramref name="channelBase"/> is the fixed update channel
    /// (exact absolute URI, https, default port, no user info/query/fragment)
    /// or a loopback http(s) folder (the test server; a folder ends in
    /// <c>/</c>). Everything else is refused up front.
    /// </summary>
    public static bool IsAllowedChannelBase(Uri channelBase)
    {
        // IsAbsoluteUri is tested first because UserInfo, Query and Fragment throw on a relative
        // URI. The || short-circuits before they are read.
        if (channelBase is null || !channelBase.IsAbsoluteUri ||
            channelBase.UserInfo != "" || channelBase.Query != "" || channelBase.Fragment != "")
            return false;
        // An ordinal match of the whole AbsoluteUri, so any other host, port or path is not the
        // fixed channel.
        if (channelBase.Scheme == Uri.UriSchemeHttps
            && channelBase.IsDefaultPort
            && string.Equals(channelBase.AbsoluteUri, LauncherInfo.LauncherChannelBase.AbsoluteUri, StringComparison.Ordinal))
            return true;
        if (channelBase.IsLoopback
            && (channelBase.Scheme == Uri.UriSchemeHttp || channelBase.Scheme == Uri.UriSchemeHttps))
            return channelBase.AbsolutePath.EndsWith('/');
        return false;
    }

    /// <summary>
    /// Why an update must be skipped on this machine, or null when updating is
    /// allowed. Pure: the caller supplies the probes.
    /// </summary>
    /// <param name="processPath">The running executable; an executable that is not the installed copy is never updated.</param>
    /// <param name="installFolder">
    /// The folder the installed copy lives in; passed through to
    /// <see cref="FENSAREN.Launcher.Install.SelfInstaller.IsInstalled(string?, string?)"/>.
    /// </param>
    /// <param name="isElevated">True when the launcher runs as administrator.</param>
    /// <param name="gameRunning">True while a game still runs.</param>
    public static string? SkipReason(string? processPath, bool isElevated, bool gameRunning, string? installFolder = null)
    {
        // Checked in this order, so when several conditions hold, the not-installed reason is the
        // one reported.
        if (!SelfInstaller.IsInstalled(processPath, installFolder))
            return "this FENSAREN.exe is not the installed copy";
        if (isElevated)
            return "the launcher runs as administrator";
        if (gameRunning)
            return "a game is running";
        return null;
    }

    /// <summary>True when both texts are comparable versions and <paramref name="candidate"/> sorts above <paramref name="current"/>; only major.minor.patch count.</summary>
    public static bool IsNewer(string candidate, string current)
        => VersionText.TryParseCore(candidate, out Version? v)
           && VersionText.TryParseCore(current, out Version? c)
           && Normalize(v) > Normalize(c);

    /// <summary>
    /// Fetches <c>release.json</c> and <c>release.sig</c> from the channel,
    /// verifies them (<see cref="LauncherReleaseVerifier.Verify"/> under the
    /// trust store), and returns an <see cref="UpdateOffer"/> when the channel
    /// serves a <c>stable</c> release newer than
    /// <see cref="CurrentVersion"/> — or null when it serves the running
    /// version or an older one.
    /// </summary>
    /// <exception cref="LauncherRefusalException">The fetch failed (HTTP status, stall, truncated body, oversized answer, redirect), the release did not verify, the release is for another channel, or the manifest does not list exactly one file <c>FENSAREN.exe</c> whose download link is <c>FENSAREN-{version}.exe</c>.</exception>
    public async Task<UpdateOffer?> CheckAsync(CancellationToken ct)
    {
        var manifestUri = new Uri(ChannelBase, LauncherReleaseFormat.ManifestFileName);
        var signatureUri = new Uri(ChannelBase, LauncherReleaseFormat.SignatureFileName);
        byte[] manifest = await FetchSmallAsync(manifestUri, LauncherReleaseFormat.MaxManifestBytes, "application/json", ct).ConfigureAwait(false);
        byte[] signatureBytes = await FetchSmallAsync(signatureUri, MaxSignatureBytes, "text/plain", ct).ConfigureAwait(false);
        // Non-ASCII and NUL bytes are refused before decoding. Encoding.ASCII turns bytes of 0x80
        // and above into '?', so the verifier would otherwise see text the server never sent.
        if (signatureBytes.Any(b => b >= 0x80 || b == 0))
            throw new LauncherRefusalException(RefusalCode.Update, $"{signatureUri} is not ASCII text; the update was refused.");

        LauncherRelease release;
        try
        {
            // Nothing in the manifest is read before this call returns. A BundleException from the
            // verifier becomes an update refusal.
            release = LauncherReleaseVerifier.Verify(manifest, Encoding.ASCII.GetString(signatureBytes), _trust);
        }
        catch (BundleException e)
        {
            throw new LauncherRefusalException(RefusalCode.Update, $"The update channel's release did not verify ({e.Code}: {e.Message}); nothing was downloaded.", e);
        }
        if (!string.Equals(release.Channel, LauncherReleaseFormat.StableChannel, StringComparison.Ordinal))
            throw new LauncherRefusalException(RefusalCode.Update,
                $"The signed release is for the \"{release.Channel}\" channel; this launcher follows \"stable\" only.");
        if (release.Files.Count != 1 ||
            !string.Equals(release.Files[0].Name, LauncherReleaseFormat.ExeName, StringComparison.Ordinal))
            throw new LauncherRefusalException(RefusalCode.Update,
                "The signed release must list exactly one file, FENSAREN.exe.");
        LauncherReleaseFile file = release.Files[0];
        string wantedName = ExpectedFileName(release.Version);
        // The link must be the name derived from the signed version. That way a release signed for
        // one version cannot point at another version's executable.
        if (!string.Equals(file.Url, wantedName, StringComparison.Ordinal))
            throw new LauncherRefusalException(RefusalCode.Update,
                $"The signed release {release.Version} points at \"{file.Url}\", not \"{wantedName}\"; the update was refused.");
        // An unparsable, equal or older version gives no offer rather than a refusal. The checks
        // above still refuse a malformed release even when it is not newer.
        if (!VersionText.TryParseCore(release.Version, out Version? remote) || Normalize(remote) <= _current)
            return null;
        return new UpdateOffer(CurrentVersion, release.Version, file, ResolveDownloadUri(file.Url));
    }

    /// <summary>
    /// Relative URI of the channel's renamed executable for <paramref name="version"/>
    /// (<c>FENSAREN-{version}.exe</c>).
    /// </summary>
    public static string ExpectedFileName(string version) => "FENSAREN-" + version + ".exe";

    /// <summary>
    /// Absolute URI for a release file on the channel. The name must be a plain
    /// <c>.exe</c> file name, so an entry in a release cannot send the
    /// downloader somewhere else.
    /// </summary>
    /// <exception cref="LauncherRefusalException">The name is not a plain file name.</exception>
    public Uri ResolveDownloadUri(string url)
    {
        if (!LauncherReleaseFormat.IsPlainExeFileName(url))
            throw new LauncherRefusalException(RefusalCode.Update, $"\"{url}\" is not a plain .exe file name on the update channel.");
        return new Uri(ChannelBase, url);
    }

    /// <summary>
    /// Re-checks the offer's file against the release rules and this client's
    /// channel; a mismatch is refused rather than trusted.
    /// </summary>
    /// <exception cref="LauncherRefusalException">The offer's file or download URI is not what the manifest verification produced for this channel.</exception>
    private void RequireWellFormed(UpdateOffer offer, LauncherReleaseFile file)
    {
        // The offer comes back from the caller, so its fields are checked again here. The size
        // bound also bounds the download deadline and the bytes written.
        bool nameOk = file.Name == LauncherReleaseFormat.ExeName
            && file.SizeBytes is > 0 and <= LauncherReleaseFormat.MaxFileBytes;
        bool wellFormed = nameOk
            && Sha256Hex.IsValid(file.Sha256)
            && LauncherReleaseFormat.IsVersionCore(offer.NewVersion)
            && offer.DownloadUri is not null
            && string.Equals(offer.DownloadUri.AbsoluteUri, ResolveDownloadUri(file.Url).AbsoluteUri, StringComparison.Ordinal);
        if (!wellFormed)
            throw new LauncherRefusalException(RefusalCode.Update, "The update offer does not belong to this update channel; nothing was downloaded.");
    }

    /// <summary>
    /// GETs a small resource from the channel with the hardened discipline,
    /// bounded to <paramref name="maxBytes"/>; every failure is a
    /// <see cref="LauncherRefusalException"/>.
    /// </summary>
    private async Task<byte[]> FetchSmallAsync(Uri uri, int maxBytes, string accept, CancellationToken ct)
    {
        using HttpRequestMessage request = NewRequest(uri, accept);
        using HttpResponseMessage response = await SendAsync(request, ct).ConfigureAwait(false);
        long? announced = response.Content.Headers.ContentLength;
        // A missing Content-Length makes this comparison false. The body is then bounded only by
        // the counted read below.
        if (announced > maxBytes)
            throw new LauncherRefusalException(RefusalCode.Update, $"{uri} announces {announced} bytes; the limit is {maxBytes}.");

        Stream body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using (body.ConfigureAwait(false))
        {
            using MemoryStream buffer = new();
            byte[] chunk = new byte[8 * 1024];
            while (true)
            {
                int got = await ReadChunkAsync(body, chunk, uri, buffer.Length, ct).ConfigureAwait(false);
                if (got == 0) break;
                // Checked before writing, so the buffer never grows past maxBytes.
                if (buffer.Length + got > maxBytes)
                    throw new LauncherRefusalException(RefusalCode.Update, $"{uri} is larger than {maxBytes} bytes; it was not read.");
                buffer.Write(chunk, 0, got);
            }
            // When a length was announced, a body that ends early is refused rather than used as
            // truncated text.
            if (announced is { } expected && expected != buffer.Length)
                throw new LauncherRefusalException(RefusalCode.Update, $"{uri} ended after {buffer.Length} of {expected} bytes.");
            return buffer.ToArray();
        }
    }

    /// <summary>A GET for the update channel: fixed user agent, explicit accept type, caches bypassed.</summary>
    private static HttpRequestMessage NewRequest(Uri uri, string accept)
        => new(HttpMethod.Get, uri)
        {
            Headers =
            {
                UserAgent = { new ProductInfoHeaderValue("FENSAREN-Launcher", LauncherInfo.Version) },
                Accept = { new MediaTypeWithQualityHeaderValue(accept) },
                CacheControl = new CacheControlHeaderValue { NoCache = true },
            },
        };

    /// <summary>
    /// Sends a request under the header timeout (combined with the caller's
    /// token so cancellation still works) and refuses a non-2xx answer, a
    /// redirect, or an answer whose final URI isn't the requested one.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Uri uri = request.RequestUri!;
        HttpResponseMessage response;
        using (CancellationTokenSource headers = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The header timeout covers only status and headers (ResponseHeadersRead). Body reads
            // get their own stall timeout in ReadChunkAsync.
            headers.CancelAfter(HeaderTimeout);
            try
            {
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headers.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
            {
                // Only the timer's cancel becomes a refusal. A cancel of ct leaves the filter
                // false and propagates as OperationCanceledException.
                throw new LauncherRefusalException(RefusalCode.Network, $"{uri} did not answer within {HeaderTimeout.TotalSeconds:0} s.", e);
            }
            catch (HttpRequestException e)
            {
                throw new LauncherRefusalException(RefusalCode.Update, $"{uri} could not be reached: {e.Message}", e);
            }
        }

        try
        {
            int status = (int)response.StatusCode;
            // Checked before IsSuccessStatusCode, so the message names the redirect and its
            // Location.
            if (status is >= 300 and < 400)
            {
                string? location = response.Headers.Location?.ToString();
                throw new LauncherRefusalException(RefusalCode.Update, $"{uri} answered {status} (a redirect to {location ?? "(no Location)"}); the updater does not follow redirects.");
            }
            if (!response.IsSuccessStatusCode)
                throw new LauncherRefusalException(RefusalCode.Update, $"{uri} answered {status} {response.ReasonPhrase}.");
            // A handler that follows redirects itself rewrites RequestMessage.RequestUri.
            // Comparing it with the requested URI catches an answer from elsewhere.
            Uri? final = response.RequestMessage?.RequestUri;
            if (final is not null && !string.Equals(final.AbsoluteUri, uri.AbsoluteUri, StringComparison.Ordinal))
                throw new LauncherRefusalException(RefusalCode.Update, $"The answer for {uri} came from {final}; it was not used.");
            return response;
        }
        catch
        {
            // On a refusal the caller never receives the response, so it is disposed here.
            response.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads one chunk of a response body under the stall timeout and maps an
    /// abandoned or dropped connection to a refusal; 0 is end of body.
    /// </summary>
    private async Task<int> ReadChunkAsync(Stream body, byte[] buffer, Uri uri, long soFar, CancellationToken ct)
    {
        using CancellationTokenSource stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A fresh timer per chunk: a body that is slow but steady never trips it. Total time is
        // bounded by the download deadline instead.
        stall.CancelAfter(StallTimeout);
        try
        {
            return await body.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new LauncherRefusalException(RefusalCode.Network, $"{uri} stalled for {StallTimeout.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)} s after {soFar} bytes.", e);
        }
        catch (Exception e) when (e is IOException or HttpRequestException)
        {
            throw new LauncherRefusalException(RefusalCode.Update, $"{uri} broke off after {soFar} bytes ({e.Message}).", e);
        }
    }

    /// <summary>
    /// Downloads the offer's file into a new temp file inside
    /// <paramref name="installDir"/> (which must exist and must not be a link),
    /// checks its size and SHA-256 against the signed release while streaming,
    /// then re-checks the closed file on disk. Returns the temp file's path.
    /// Any failure deletes the temp file and is refused; torn bytes are never
    /// kept. Nothing is swapped in place: the caller does that.
    /// </summary>
    /// <exception cref="LauncherRefusalException">The offer is malformed, the stream stalled, the deadline passed, the transfer was truncated or overlong, the file did not match its signed size or SHA-256, the file changed on disk afterwards, or the temp file could not be written in the given folder.</exception>
    public async Task<string> DownloadAsync(
        UpdateOffer offer,
        string installDir,
        IProgress<DownloadProgress>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(offer);
        ArgumentException.ThrowIfNullOrEmpty(installDir);
        // A null File is refused before RequireWellFormed reads its fields.
        LauncherReleaseFile file = offer.File ?? throw new LauncherRefusalException(RefusalCode.Update, "The update offer names no file.");
        RequireWellFormed(offer, file);

        string dir = Path.GetFullPath(installDir);
        var directoryInfo = new DirectoryInfo(dir);
        if (!directoryInfo.Exists)
            throw new LauncherRefusalException(RefusalCode.Update, $"The install folder {dir} does not exist; nothing was downloaded.");
        // The folder must exist and must not be a junction or symlink. The temp file is created in
        // it, and the swap renames within this same folder.
        if ((directoryInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new LauncherRefusalException(RefusalCode.Update, $"The install folder {dir} is a link (junction or symlink); nothing was downloaded.");

        string tempPath = SelfUpdateSwap.NewTempPath(dir);

        string label = $"FENSAREN {offer.NewVersion}";
        // With the default, 64 MiB gives 5 min + 67,108,864 / 32,768 s = 5 min + 2,048 s, about 39
        // min. The division truncates, so 40,000 bytes adds 1 s.
        TimeSpan deadline = DownloadDeadline ?? DefaultDownloadDeadline(file.SizeBytes);
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(deadline);
        // The deadline token replaces ct from here on. A deadline that fires during SendAsync
        // therefore passes SendAsync's filter and reaches the deadline catch below.
        CancellationToken requestCt = ct; // the deadline below must not read itself as a user cancel
        ct = cts.Token;
        try
        {
            using HttpRequestMessage request = NewRequest(offer.DownloadUri!, "application/octet-stream");
            using HttpResponseMessage response = await SendAsync(request, ct).ConfigureAwait(false);
            // A length is required and must equal the signed size before any byte is written. A
            // body without Content-Length is refused.
            long size = response.Content.Headers.ContentLength
                ?? throw new LauncherRefusalException(RefusalCode.Update, $"{offer.DownloadUri} sent no Content-Length; nothing was kept.");
            if (size != file.SizeBytes)
                throw new LauncherRefusalException(RefusalCode.Update,
                    $"{offer.DownloadUri} announces {size} bytes; the signed release says {file.SizeBytes}. Nothing was kept.");

            Stream body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using (body.ConfigureAwait(false))
            {
                // CreateNew fails if the path already exists rather than overwriting it.
                // FileShare.None keeps other openers out while the file is written.
                var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, BufferSize);
                await using (output.ConfigureAwait(false))
                {
                    using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[BufferSize];
                    long received = 0, lastReported = -1;
                    progress?.Report(new DownloadProgress(label, 0, file.SizeBytes));
                    while (true)
                    {
                        int got = await ReadChunkAsync(body, buffer, offer.DownloadUri!, received, ct).ConfigureAwait(false);
                        if (got == 0) break;
                        received += got;
                        // Checked before hashing and writing, so no byte past the signed size
                        // reaches the disk.
                        if (received > file.SizeBytes)
                            throw new LauncherRefusalException(RefusalCode.Update, $"{offer.DownloadUri} sent more than the signed {file.SizeBytes} bytes; nothing was kept.");
                        hash.AppendData(buffer, 0, got);
                        await output.WriteAsync(buffer.AsMemory(0, got), ct).ConfigureAwait(false);
                        // Progress is reported at least 256 KiB apart, plus once at the final
                        // byte. The explicit report above covers 0.
                        if (progress is not null && (received - lastReported >= 256 * 1024 || received == file.SizeBytes))
                        {
                            lastReported = received;
                            progress.Report(new DownloadProgress(label, received, file.SizeBytes));
                        }
                    }
                    // The stream ended before the signed size.
                    if (received != file.SizeBytes)
                        throw new LauncherRefusalException(RefusalCode.Update, $"{offer.DownloadUri} ended after {received} of {file.SizeBytes} bytes; nothing was kept.");
                    string digest = Convert.ToHexString(hash.GetHashAndReset());
                    if (!Sha256Hex.Same(digest, file.Sha256))
                        throw new LauncherRefusalException(RefusalCode.Update, $"The downloaded FENSAREN {offer.NewVersion} has SHA-256 {digest}, not the signed {file.Sha256}; nothing was kept.");
                    // Make sure all written bytes are on disk before the file is re-read.
                    output.Flush(true);
                }
            }

            // After the stream is closed the file is no longer held exclusively. Re-reading it
            // checks the bytes that actually sit on disk.
            var written = new FileInfo(tempPath);
            if (written.Length != file.SizeBytes || !Sha256Hex.Same(Sha256Hex.OfFile(tempPath), file.Sha256))
                throw new LauncherRefusalException(RefusalCode.Update, $"The update file {tempPath} changed on disk after the download; it was deleted.");
            return tempPath;
        }
        catch (OperationCanceledException e) when (cts.IsCancellationRequested && !requestCt.IsCancellationRequested)
        {
            // Every failure path deletes the temp file. TryDelete returns quietly when the file
            // was never created.
            SelfUpdateSwap.TryDelete(tempPath);
            throw new LauncherRefusalException(RefusalCode.Network, string.Create(CultureInfo.InvariantCulture, $"The download of {label} took too long (more than {deadline.TotalMinutes:0.#} min); nothing was kept."), e);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            SelfUpdateSwap.TryDelete(tempPath);
            throw new LauncherRefusalException(RefusalCode.Update, $"The update could not be written into {dir}: {e.Message}", e);
        }
        catch
        {
            SelfUpdateSwap.TryDelete(tempPath);
            throw;
        }
    }

    /// <summary>Reduces a version to major.minor.patch (a missing patch counts as 0).</summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
