using System.Globalization;
using System.IO.Compression;
using System.Text;
using FENSAREN.Api.Contracts;
using FENSAREN.Api.Data.Entities;
using FENSAREN.Bundle;
using FENSAREN.Bundle.Content;
using FENSAREN.Bundle.Crypto;
using FENSAREN.Bundle.Model;
using FENSAREN.Bundle.Verification;
using FENSAREN.Launcher.Api;
using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.Install;

/// <summary>
/// Installs a signed bundle into the game folder's <c>Mods/&lt;installed name&gt;/</c>
/// folder and checks that folder again before it is handed to D2RLoader.
///
/// <para>Everything here is fail closed. The signed manifest decides the list of files,
/// their sizes and their SHA-256 hashes. A signed extension the ladder's policy does not
/// approve, or a required approval that is not installed, ends the install with
/// <see cref="RefusalCode.Policy"/>; any other file in the mod folder that is not part
/// of the install is parked.</para>
/// </summary>
public sealed partial class BundleInstaller
{
    private const int LinkBatch = 1000;
    /// <summary>
    /// Cap for each rewritten modinfo write: 1048576 = 1024 × 1024 bytes.
    /// </summary>
    private const long MaxManagedBytes = 1048576L;
    public const string StagingFolder = ".fensaren-launcher/staging";

    private readonly LauncherApiClient api;
    private readonly TrustedKeyStore trust;
    private readonly GuardedFileSystem fs;
    private readonly TimeProvider time;

    public BundleInstaller(LauncherApiClient api, TrustedKeyStore trust, GuardedFileSystem fs, TimeProvider time)
    {
        this.api = api;
        this.trust = trust;
        this.fs = fs;
        this.time = time;
    }

    /// <summary>
    /// Verifies and installs <paramref name="policy"/>'s active bundle.
    ///
    /// <para>The bundle comes either as per-file objects (when the descriptor names a
    /// files path and <see cref="InstallOptions.PreferArchive"/> is not set) or as the
    /// whole zip archive; either way the signature is checked before anything is
    /// installed. Optional files the player switched off are parked, the ladder's
    /// extension policy is applied, and everything else in the mod folder that is not
    /// part of the install is parked.</para>
    /// </summary>
    public async Task<InstallResult> InstallAsync(
        LadderResponse policy,
        string? accessToken,
        InstallOptions options,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(options);

        LadderBundleResponse descriptor = PublishedDescriptor(policy);
        var verifier = new BundleVerifier(trust);
        BundleExpectation expect = Expectation(descriptor);

        // Leftovers of an interrupted install are removed from the staging folder first.
        ClearStaging();

        // The bytes of the launcher-managed files, by target path.
        var managedSources = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        // The per-file route needs both a files path and no archive preference. Otherwise the
        // whole zip is used.
        bool perFile = descriptor.FilesPath is not null && !options.PreferArchive;
        string? archive = null;
        FileStream? archiveStream = null;
        ZipArchive? zip = null;
        // Set only after every step succeeds. Until then, the finally block deletes the downloaded
        // archive.
        var ok = false;

        try
        {
            VerifiedBundle verified;
            try
            {
                if (perFile)
                {
                    byte[] manifestBytes = await api.ManifestBytesAsync(
                        descriptor.FilesPath!, accessToken, BundleLimits.Default.MaxManifestBytes, ct);
                    verified = verifier.VerifyManifest(manifestBytes, descriptor.ManifestSignature, expect);
                }
                else
                {
                    // The whole archive is downloaded and verified before a single byte
                    // is installed.
                    archive = $".fensaren-launcher/cache/bundle-{descriptor.Id:N}-r{descriptor.Revision.ToString(CultureInfo.InvariantCulture)}.zip";
                    // Commit is reached only when the download returns normally. A failed or
                    // cancelled download throws before it.
                    using (GuardedFileSystem.PendingFile pending = fs.BeginWrite(archive))
                    {
                        await api.DownloadArchiveAsync(
                            descriptor.DownloadPath, accessToken, pending.Stream,
                            BundleLimits.Default.MaxArchiveBytes, ct);
                        pending.Commit();
                    }

                    // Only the archive route has an artifact, so only here are its SHA-256 and
                    // size added to the expectation.
                    verified = verifier.VerifyArchive(fs.PathOf(archive), Expectation(descriptor) with
                    {
                        ArtifactSha256 = descriptor.ArtifactSha256,
                        ArtifactSizeBytes = descriptor.ArtifactSizeBytes
                    });
                    // The archive is opened for reading only after it verified. The zip owns this
                    // stream (leaveOpen: false), so disposing the zip closes it.
                    archiveStream = new FileStream(fs.PathOf(archive), FileMode.Open, FileAccess.Read, FileShare.Read);
                    zip = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: false, Encoding.UTF8);
                }
            }
            catch (BundleException ex)
            {
                // Only BundleException becomes a Bundle refusal; other exceptions pass through
                // unchanged.
                throw new LauncherRefusalException(RefusalCode.Bundle,
                    $"The bundle failed verification ({ex.Code}): {ex.Message}", ex);
            }

            // A valid signature is not enough: the signed manifest must also agree with the API's
            // descriptor.
            CrossCheck(descriptor, verified.Manifest);

            var layout = new ModLayout(verified.Manifest.ModName, options.ModName);
            var needed = verified.Manifest.Files.Select(f => (File: f, TargetPath: layout.InstallPath(f))).ToList();
            // Target paths are grouped ignoring case, matching the case-insensitive comparers used
            // for paths throughout the install.
            List<string> duplicates = needed.GroupBy(p => p.TargetPath, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (duplicates.Count > 0)
            {
                throw new LauncherRefusalException(RefusalCode.Bundle,
                    $"Two signed files would install to the same place: {duplicates[0]}",
                    null);
            }

            // Switched-off optional files are not installed.
            ISet<string> switchedOff =
                SwitchedOffPaths(verified.Manifest, layout, options.SwitchedOffOptionalFiles, policy.AllowedExtensions);
            List<(BundleManifestFile File, string TargetPath)> installed =
                needed.Where(p => !switchedOff.Contains(p.TargetPath)).ToList();

            // An optional file that is missing or changed is put back from its newest
            // matching parked copy before anything is downloaded for it.
            var restored = new List<string>();
            foreach ((BundleManifestFile file, string path) in installed)
            {
                // Required files and managed files never come from a parked copy. A restore is
                // tried only when the disk copy does not already match.
                if (!file.IsRequired && !layout.IsManaged(path) && !OnDiskMatches(path, file)
                    && TryRestoreParked(layout, file, path))
                {
                    restored.Add(path);
                }
            }

            // Managed files are always written; other files only where the disk copy
            // does not already match, unless everything is forced.
            List<(BundleManifestFile File, string TargetPath)> toWrite = options.ForceAll
                ? installed
                : installed.Where(p => layout.IsManaged(p.TargetPath) || !OnDiskMatches(p.TargetPath, p.File)).ToList();

            // On the archive route zip was opened above, so the null-forgiving operator holds.
            int objectsWritten = perFile
                ? await FetchObjectsAsync(descriptor, accessToken, layout, toWrite, managedSources, ct)
                : FromArchive(zip!, toWrite, layout, managedSources);

            // Every modinfo file, and always the mod's own, is rewritten with the
            // launcher's identity.
            var rewritten = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            List<string> modInfoPaths = needed.Where(p => layout.IsModInfo(p.TargetPath))
                                              .Select(p => p.TargetPath).ToList();
            // The mod's own modinfo is written even when the manifest does not list it.
            // RewriteModInfo then receives null, because no source bytes were collected for it.
            if (!modInfoPaths.Contains(layout.ModInfoPath, StringComparer.OrdinalIgnoreCase))
            {
                modInfoPaths.Add(layout.ModInfoPath);
            }
            foreach (string modInfoPath in modInfoPaths)
            {
                // Written only if changed, and capped at MaxManagedBytes.
                byte[] rewrittenBytes = layout.RewriteModInfo(managedSources.GetValueOrDefault(modInfoPath));
                fs.WriteFileIfChanged(modInfoPath, rewrittenBytes, MaxManagedBytes);
                rewritten[modInfoPath] = rewrittenBytes;
            }

            // The zip is closed before parking and before the archive is deleted below, so no open
            // handle remains on the archive. archiveStream is cleared because the zip already
            // closed it.
            zip?.Dispose();
            zip = null;
            archiveStream = null;

            // Fixed-width and zero-padded, so ordinal order of stamps is time order.
            // TryRestoreParked depends on this to pick the newest copy.
            var stamp = time.GetUtcNow().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            var parked = new List<ParkedFile>();

            // Only switched-off files that exist on disk are parked.
            foreach (string switchedOffPath in switchedOff.Where(fs.FileExists))
            {
                Park(layout, switchedOffPath, stamp, "optional file switched off in the launcher's settings", parked);
            }

            // Built from installed, so switched-off paths are not kept; they were just parked.
            var signedPaths = installed.Select(p => p.TargetPath).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // An optional extension the bundle itself ships under an approval counts as
            // selected.
            var selectedOptional = new HashSet<Guid>(options.SelectedOptionalExtensions);
            foreach ((BundleManifestFile file, _) in installed.Where(p => p.File.Kind.HasValue && !p.File.IsRequired))
            {
                selectedOptional.UnionWith(policy.AllowedExtensions
                    .Where(a => !a.IsRequired
                        && string.Equals(a.FileName, file.FileName, StringComparison.OrdinalIgnoreCase)
                        && Sha256Hex.Same(a.Sha256, file.Sha256))
                    .Select(a => a.Id));
            }

            (ExtensionOutcome extensions, List<string> activeExtensions) =
                ApplyExtensionPolicy(layout, policy.AllowedExtensions, selectedOptional, signedPaths, stamp, parked);

            // Everything in the mod folder that is not part of this install is parked.
            var keep = new HashSet<string>(signedPaths, StringComparer.OrdinalIgnoreCase);
            // Managed config files, the rewritten modinfo files and the active extensions survive
            // the sweep below along with the signed files.
            keep.UnionWith(layout.ManagedConfigPaths);
            keep.UnionWith(rewritten.Keys);
            keep.UnionWith(activeExtensions);
            foreach (string unmanaged in fs.ListFiles(layout.ModFolder).Where(p => !keep.Contains(p)))
            {
                Park(layout, unmanaged, stamp, "not part of the signed bundle", parked);
            }

            // On success the archive is deleted here. On failure the finally block deletes it.
            if (archive is not null)
            {
                fs.DeleteFile(archive);
            }
            ok = true;

            return new InstallResult(
                verified, descriptor, layout,
                perFile ? "per-file objects ({filesPath})" : "whole zip ({downloadPath})",
                objectsWritten, installed.Count - toWrite.Count,
                managedSources, rewritten, activeExtensions, extensions, parked)
            {
                SwitchedOff = [.. switchedOff.Order(StringComparer.OrdinalIgnoreCase)],
                Restored = restored
            };
        }
        finally
        {
            zip?.Dispose();
            archiveStream?.Dispose();
            // A failed or cancelled install leaves no cached archive behind.
            if (!ok && archive is not null)
            {
                fs.DeleteFile(archive);
            }
        }
    }

    /// <summary>
    /// Checks the installed <c>Mods/&lt;installed name&gt;/</c> folder against what the
    /// install put there and returns the number of files it hashed. Files listed in
    /// <paramref name="keptExtensions"/> are left alone.
    /// </summary>
    public static int VerifyInstalledTree(
        GuardedFileSystem fs,
        ModLayout layout,
        BundleManifest manifest,
        IReadOnlyDictionary<string, byte[]> expectedManaged,
        IReadOnlyCollection<string> keptExtensions)
    {
        // An empty switched-off list means no path is required to be absent.
        return VerifyInstalledTree(
            fs, layout, manifest, expectedManaged, keptExtensions,
            Array.Empty<string>());
    }

    /// <summary>
    /// As <see cref="VerifyInstalledTree(GuardedFileSystem, ModLayout, BundleManifest, IReadOnlyDictionary{string, byte[]}, IReadOnlyCollection{string})"/>,
    /// with the installed paths of the optional files the player switched off: such a file
    /// must be absent rather than present.
    /// </summary>
    public static int VerifyInstalledTree(
        GuardedFileSystem fs,
        ModLayout layout,
        BundleManifest manifest,
        IReadOnlyDictionary<string, byte[]> expectedManaged,
        IReadOnlyCollection<string> keptExtensions,
        IReadOnlyCollection<string> switchedOff)
    {
        ArgumentNullException.ThrowIfNull(expectedManaged);
        (int hashed, List<string> problems) = CheckTree(
            fs, layout, manifest, expectedManaged, keptExtensions, switchedOff, Array.Empty<string>());
        // The message lists at most 10 problems, but the count includes all of them.
        if (problems.Count > 0)
        {
            throw new LauncherRefusalException(RefusalCode.Install,
                $"The installed mod failed its check before Play ({problems.Count} problem(s)): " +
                string.Join("; ", problems.Take(10)),
                null);
        }

        return hashed;
    }

    /// <summary>
    /// Checks the installed mod folder without throwing and returns the number of hashed
    /// files and the problems found. Extensions whose bytes match a ladder approval of the
    /// same name, the managed config files and both modinfo files count as expected; a
    /// missing modinfo file is reported.
    /// </summary>
    public static (int Hashed, IReadOnlyList<string> Problems) InspectInstalledTree(
        GuardedFileSystem fs,
        ModLayout layout,
        BundleManifest manifest,
        IReadOnlyList<LadderAllowedExtensionResponse> approvals,
        IReadOnlyCollection<string> switchedOff)
    {
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(approvals);

        var kept = new List<string>();
        (string Folder, string Extension)[] extensionFolders = [("plugins", ".dll"), ("patches", ".json")];
        foreach ((string folder, string extension) in extensionFolders)
        {
            string root = layout.ModFolder + "/d2rloader/" + folder;
            // With root "Mods/x/d2rloader/plugins", root + "/a.dll" is taken, but root +
            // "/sub/a.dll" is skipped because a slash remains after the root.
            foreach (string path in fs.ListFiles(root).Where(p =>
                p.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                && p.Length > root.Length + 1
                && !p[(root.Length + 1)..].Contains('/', StringComparison.Ordinal)))
            {
                string name = path[(root.Length + 1)..];
                List<LadderAllowedExtensionResponse> byName = approvals
                    .Where(a => string.Equals(a.FileName, name, StringComparison.OrdinalIgnoreCase)).ToList();

                // A file is hashed only when an approval carries its name. It is kept only if one
                // of those approvals also has its hash.
                if (byName.Count > 0)
                {
                    string sha = Sha256Hex.OfFile(fs.PathOf(path));
                    if (byName.Any(a => Sha256Hex.Same(a.Sha256, sha)))
                    {
                        kept.Add(path);
                    }
                }
            }
        }

        // Managed bytes are not compared here; the managed config and modinfo paths are passed as
        // allowed instead.
        var alsoAllowed = new List<string>(layout.ManagedConfigPaths) { layout.ModInfoPath, layout.OuterModInfoPath };
        (int hashed, List<string> problems) = CheckTree(
            fs, layout, manifest, new Dictionary<string, byte[]>(), kept, switchedOff, alsoAllowed);
        // Reported here as well as by CheckTree, with the action that writes the file.
        if (!fs.FileExists(layout.ModInfoPath))
        {
            problems.Add(layout.ModInfoPath + " is missing (Play or Re-download files writes it)");
        }

        return (hashed, problems);
    }

    /// <summary>
    /// Fetches and verifies the signed manifest of <paramref name="policy"/>'s active
    /// bundle without installing anything. The archive route downloads into
    /// <paramref name="scratch"/> and always removes the download again.
    /// </summary>
    public async Task<VerifiedBundle> FetchVerifiedManifestAsync(
        LadderResponse policy,
        string? accessToken,
        bool preferArchive,
        GuardedFileSystem scratch,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(scratch);

        LadderBundleResponse descriptor = PublishedDescriptor(policy);
        var verifier = new BundleVerifier(trust);
        BundleExpectation expect = Expectation(descriptor);

        VerifiedBundle verified;
        try
        {
            // Same route choice as InstallAsync.
            if (descriptor.FilesPath is not null && !preferArchive)
            {
                byte[] manifestBytes = await api.ManifestBytesAsync(
                    descriptor.FilesPath, accessToken, BundleLimits.Default.MaxManifestBytes, ct);
                verified = verifier.VerifyManifest(manifestBytes, descriptor.ManifestSignature, expect);
            }
            else
            {
                // This file lives in the scratch file system, not the game folder's cache.
                string cache = "cache/verify-" + descriptor.Id.ToString("N") + "-r" +
                    descriptor.Revision.ToString(CultureInfo.InvariantCulture) + ".zip";
                // The download is removed whether verification succeeds, fails or is cancelled.
                try
                {
                    using (GuardedFileSystem.PendingFile pending = scratch.BeginWrite(cache))
                    {
                        await api.DownloadArchiveAsync(
                            descriptor.DownloadPath, accessToken, pending.Stream,
                            BundleLimits.Default.MaxArchiveBytes, ct);
                        pending.Commit();
                    }

                    verified = verifier.VerifyArchive(scratch.PathOf(cache), expect with
                    {
                        ArtifactSha256 = descriptor.ArtifactSha256,
                        ArtifactSizeBytes = descriptor.ArtifactSizeBytes
                    });
                }
                finally
                {
                    scratch.DeleteFile(cache);
                }
            }
        }
        catch (BundleException ex)
        {
            throw new LauncherRefusalException(RefusalCode.Bundle,
                $"The bundle failed verification ({ex.Code}): {ex.Message}", ex);
        }

        // As in InstallAsync, a verified manifest that disagrees with the descriptor is refused.
        CrossCheck(descriptor, verified.Manifest);
        return verified;
    }
}
