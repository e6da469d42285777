using System.Globalization;
using System.IO.Compression;
using FENSAREN.Api.Contracts;
using FENSAREN.Bundle.Content;
using FENSAREN.Bundle.Model;
using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.Install;

/// <summary>
/// The install's fetch, check, stage and replace pipeline: per-file objects through the
/// API's links, or entries of the verified archive.
/// </summary>
public sealed partial class BundleInstaller
{
    /// <summary>
    /// Downloads each distinct object once, checks it against every signed entry that
    /// uses it, stages the non-managed files under the staging folder and then replaces
    /// their targets. Managed files are only collected in <paramref name="managedSources"/>.
    /// Staged copies are always removed. Returns the number of files replaced.
    /// </summary>
    private async Task<int> FetchObjectsAsync(
        LadderBundleResponse descriptor,
        string? accessToken,
        ModLayout layout,
        List<(BundleManifestFile File, string TargetPath)> needed,
        Dictionary<string, byte[]> managedSources,
        CancellationToken ct)
    {
        // Entries are grouped by upper-cased SHA-256 so an object shared by several targets is
        // downloaded once. Each entry in the group is still checked on its own further down.
        List<IGrouping<string, (BundleManifestFile File, string TargetPath)>> groups = needed
            .GroupBy(n => n.File.Sha256.ToUpperInvariant(), StringComparer.Ordinal)
            .ToList();

        var links = new Dictionary<string, string>(StringComparer.Ordinal);
        // Links are requested LinkBatch hashes at a time. Keys are upper-cased to match the group
        // keys, whatever case the API returns.
        foreach (string[] batch in groups.Select(g => g.Key).Chunk(LinkBatch))
        {
            foreach (LadderBundleFileLink link in (await api.FileLinksAsync(descriptor.FilesPath!, batch, accessToken, ct)).Files)
            {
                links[link.Sha256.ToUpperInvariant()] = link.Url;
            }
        }

        // One staging subfolder per bundle id and revision. The "N" format gives 32 hex digits
        // with no hyphens, and the invariant culture keeps the revision digits locale-free. For
        // example, revision 7 gives "bundle-<32 hex>-r7".
        string staging = $"{StagingFolder}/bundle-{descriptor.Id:N}-r{descriptor.Revision.ToString(CultureInfo.InvariantCulture)}";
        var staged = new List<(string StagedPath, string TargetPath)>();
        try
        {
            foreach (IGrouping<string, (BundleManifestFile File, string TargetPath)> group in groups)
            {
                string url = links.GetValueOrDefault(group.Key)
                    ?? throw new LauncherRefusalException(RefusalCode.Bundle,
                        "The API gave no link for a signed file (" + group.First().File.TargetPath + ").", null);
                BundleManifestFile first = group.First().File;
                // The size limit comes from the first entry only, since every entry in the group
                // shares its hash.
                byte[] bytes = await api.FileObjectAsync(url, accessToken, first.SizeBytes, ct);

                foreach ((BundleManifestFile file, string path) in group)
                {
                    // The check runs per entry, not per object, because the signed size and the
                    // target path used by the content rules belong to the entry.
                    CheckContent(layout, file, bytes);
                    if (layout.IsManaged(path))
                    {
                        managedSources[path] = bytes;
                    }
                    else
                    {
                        // Staged names are running indexes, so two targets fed by the same object
                        // get separate staged copies.
                        string stagedPath = staging + "/" + staged.Count.ToString(CultureInfo.InvariantCulture);
                        fs.WriteFile(stagedPath, bytes);
                        staged.Add((stagedPath, path));
                    }
                }
            }

            // Replacing starts only after every object has been fetched, checked and staged. A
            // failed check or a missing link leaves every target untouched.
            foreach ((string stagedPath, string path) in staged)
            {
                fs.ReplaceFile(stagedPath, path);
            }
            return staged.Count;
        }
        finally
        {
            // This runs on success, on a refusal and on cancellation alike.
            foreach ((string stagedPath, _) in staged)
            {
                fs.DeleteFile(stagedPath);
            }
        }
    }

    /// <summary>Removes every file left in the staging folder.</summary>
    private void ClearStaging()
    {
        foreach (string path in fs.ListFiles(StagingFolder))
        {
            fs.DeleteFile(path);
        }
    }

    /// <summary>
    /// Writes the needed files from the verified archive. Managed files are read into
    /// <paramref name="managedSources"/>; every other file is written and its SHA-256 and
    /// size are checked again. Returns the number of files written.
    /// </summary>
    private int FromArchive(
        ZipArchive zip,
        List<(BundleManifestFile File, string TargetPath)> needed,
        ModLayout layout,
        Dictionary<string, byte[]> managedSources)
    {
        int written = 0;
        foreach ((BundleManifestFile file, string path) in needed)
        {
            ZipArchiveEntry entry = zip.GetEntry(file.ArchivePath)
                ?? throw new LauncherRefusalException(RefusalCode.Bundle,
                    "The verified zip lacks " + file.ArchivePath + ".", null);
            using (Stream stream = entry.Open())
            {
                if (layout.IsManaged(path))
                {
                    // The signed size is bounded before the buffer of that size is allocated.
                    if (file.SizeBytes > MaxManagedBytes)
                    {
                        throw new LauncherRefusalException(RefusalCode.Bundle,
                            file.TargetPath + " is larger than a managed file may be.", null);
                    }
                    var bytes = new byte[file.SizeBytes];
                    // A shorter entry throws here instead of leaving zeros at the end of the
                    // buffer.
                    stream.ReadExactly(bytes);
                    CheckContent(layout, file, bytes);
                    managedSources[path] = bytes;
                    continue;
                }

                // Non-managed files go straight to their target. Both the hash of what was written
                // and the length on disk are checked, and on a mismatch the target is deleted so
                // no unchecked file stays installed.
                if (!Sha256Hex.Same(fs.WriteFile(path, stream, file.SizeBytes), file.Sha256)
                    || new FileInfo(fs.PathOf(path)).Length != file.SizeBytes)
                {
                    fs.DeleteFile(path);
                    throw new LauncherRefusalException(RefusalCode.Bundle,
                        file.TargetPath + " changed after verification.", null);
                }
                written++;
            }
        }
        return written;
    }

    /// <summary>
    /// Checks downloaded bytes against the signed size and SHA-256 and against the
    /// never-ship content rules.
    /// </summary>
    private static void CheckContent(ModLayout layout, BundleManifestFile file, byte[] bytes)
    {
        // The length is compared first so a wrong-sized object is refused without hashing.
        if (bytes.Length != file.SizeBytes || !Sha256Hex.Same(Sha256Hex.Of(bytes), file.Sha256))
        {
            throw new LauncherRefusalException(RefusalCode.Bundle,
                file.TargetPath + " failed its signed size or SHA-256 check.", null);
        }

        NeverShipHit? hit = ContentInspector.Inspect(layout.SourceRelative(file.TargetPath), bytes, bytes.Length);
        if (hit is not null)
        {
            throw new LauncherRefusalException(RefusalCode.Bundle,
                $"{file.TargetPath} never ships ({hit.Category}): {hit.Reason}.", null);
        }
    }
}
