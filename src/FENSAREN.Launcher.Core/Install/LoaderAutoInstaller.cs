using FENSAREN.Api.Contracts;
using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.Install;

/// <summary>The files the automatic D2RLoader install wrote, relative to the game folder (empty when
/// the installed D2RLoader already matched the pin).</summary>
public sealed record LoaderInstallResult(IReadOnlyList<string> FilesWritten);

/// <summary>
/// Installs the realm's pinned D2RLoader when the game folder's copy is missing or differs from the
/// pin: the pinned release zip comes from the launcher's cache in its state folder or is downloaded
/// from the pin's address, is checked against the pinned size and SHA-256, and its two files are
/// installed by <see cref="LoaderInstaller.FromZip"/>.
/// </summary>
public sealed class LoaderAutoInstaller
{
    private const string CacheFolder = "cache/d2rloader";

    private readonly LoaderDownloader downloader;
    private readonly GuardedFileSystem stateFs;

    public LoaderAutoInstaller(LoaderDownloader downloader, GuardedFileSystem stateFs)
    {
        ArgumentNullException.ThrowIfNull(downloader);
        ArgumentNullException.ThrowIfNull(stateFs);
        this.downloader = downloader;
        this.stateFs = stateFs;
    }

    public async Task<LoaderInstallResult> EnsureAsync(
        GuardedFileSystem fs, LadderD2RLoaderResponse? pin, Action<string> log,
        IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentNullException.ThrowIfNull(log);
        // RequireWellFormed refuses a null pin, so pin is non-null from here on.
        pin = LoaderPinCheck.RequireWellFormed(pin);
        var problems = LoaderPinCheck.FileProblems(fs, pin);
        // A loader that already matches the pin needs neither the cache nor the network, and the
        // empty list tells the caller nothing was written.
        if (problems.Count == 0)
        {
            return new LoaderInstallResult([]);
        }

        log($"[loader] D2RLoader {pin.Version} is needed: {string.Join("; ", problems)}");
        // The cache file is keyed by the pinned zip SHA-256, lower-cased so case differences in
        // the pin map to the same file. A changed pin gets a new file and never reuses an old one.
        var cache = CacheFolder + "/" + pin.Sha256.ToLowerInvariant() + ".zip";
        if (CachedMatches(cache, pin))
        {
            log($"[loader] using the cached {pin.FileName} (D2RLoader {pin.Version})");
        }
        else
        {
            log($"[loader] downloading {pin.FileName} (D2RLoader {pin.Version}, {pin.SizeBytes} bytes) from {pin.DownloadUrl}");
            // Commit is reached only if DownloadAsync returns; a throw or cancellation leaves it
            // uncommitted.
            using (var pending = stateFs.BeginWrite(cache))
            {
                await downloader.DownloadAsync(pin.DownloadUrl, pending.Stream, pin.SizeBytes, progress, ct);
                pending.Commit();
            }

            // DownloadAsync caps only the size from above, so the exact size and SHA-256 are
            // re-checked from disk. A bad file is deleted so a later run does not treat it as
            // cached.
            if (!CachedMatches(cache, pin))
            {
                stateFs.DeleteFile(cache);
                throw new LauncherRefusalException(RefusalCode.LoaderPin,
                    $"The downloaded {pin.FileName} is not the D2RLoader {pin.Version} release the realm pins (size or SHA-256 {pin.Sha256}).");
            }
        }

        // Even a zip that matches the pin has each inner file checked again against the pin by
        // FromZip.
        var written = LoaderInstaller.FromZip(stateFs.PathOf(cache), fs, pin);
        log($"[loader] D2RLoader {pin.Version} installed: {string.Join(", ", written)} (each matches the realm's pin)");
        return new LoaderInstallResult(written);
    }

    private bool CachedMatches(string cache, LadderD2RLoaderResponse pin)
    {
        var path = stateFs.PathOf(cache);
        var info = new FileInfo(path);
        return info.Exists && info.Length == pin.SizeBytes && Sha256Hex.Same(Sha256Hex.OfFile(path), pin.Sha256);
    }
}
