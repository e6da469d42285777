using FENSAREN.Bundle.Model;
using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.Install;

/// <summary>
/// The install's verification helpers: the installed-tree check and the disk check.
/// </summary>
public sealed partial class BundleInstaller
{
    /// <summary>
    /// One installed tree read back and checked: every signed bundle file against its
    /// size and SHA-256, every managed file against the expected bytes, and every other
    /// file in the mod folder against the allowed set.
    /// </summary>
    private static (int Hashed, List<string> Problems) CheckTree(
        GuardedFileSystem fs,
        ModLayout layout,
        BundleManifest manifest,
        IReadOnlyDictionary<string, byte[]> expectedManaged,
        IReadOnlyCollection<string> keptExtensions,
        IReadOnlyCollection<string> switchedOff,
        IReadOnlyCollection<string> alsoAllowed)
    {
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(keptExtensions);
        ArgumentNullException.ThrowIfNull(switchedOff);

        // Path sets compare case-insensitively.
        var off = new HashSet<string>(switchedOff, StringComparer.OrdinalIgnoreCase);
        var problems = new List<string>();
        var allowed = new HashSet<string>(alsoAllowed, StringComparer.OrdinalIgnoreCase);
        var hashed = 0;

        foreach (BundleManifestFile file in manifest.Files)
        {
            string path = layout.InstallPath(file);
            // Only optional entries honour the switch. A switched-off path must be absent, and it
            // is reported here, so the final scan skips it.
            if (!file.IsRequired && off.Contains(path))
            {
                if (fs.FileExists(path))
                {
                    problems.Add(path + " is switched off in the settings but still installed");
                }
                continue;
            }

            allowed.Add(path);
            // Managed paths are not hashed against the manifest. Their bytes are compared in full
            // against expectedManaged below.
            if (!layout.IsManaged(path))
            {
                // Counts files examined, including ones found missing or different.
                hashed++;
                if (!new DiskCheck(fs).Matches(path, file.SizeBytes, file.Sha256))
                {
                    problems.Add(path + (fs.FileExists(path) ? " differs from its signed SHA-256" : " is missing"));
                }
            }
        }

        foreach (KeyValuePair<string, byte[]> item in expectedManaged)
        {
            string path = item.Key;
            byte[] expected = item.Value;
            allowed.Add(path);
            hashed++;
            // The read is capped at MaxManagedBytes. A null result counts as a problem.
            byte[]? actual = fs.ReadFile(path, MaxManagedBytes);
            if (actual is null || !actual.AsSpan().SequenceEqual(expected))
            {
                problems.Add(path + " is not the launcher's managed content");
            }
        }

        // Kept extension files are allowed whatever they are.
        allowed.UnionWith(keptExtensions);

        // Anything else in the mod folder, except a switched-off path, is a problem.
        foreach (string extra in fs.ListFiles(layout.ModFolder).Where(p => !allowed.Contains(p) && !off.Contains(p)))
        {
            problems.Add(extra + " is not part of the bundle");
        }

        return (hashed, problems);
    }

    /// <summary>
    /// Whether a file on disk is a regular file (not a reparse point) with the given
    /// size and SHA-256.
    /// </summary>
    internal sealed class DiskCheck
    {
        private readonly GuardedFileSystem fs;

        public DiskCheck(GuardedFileSystem fs)
        {
            this.fs = fs;
        }

        public bool Matches(string path, long size, string sha256)
        {
            string fullPath = fs.PathOf(path);
            var info = new FileInfo(fullPath);
            // A reparse point is refused before hashing so no link target is read. Hashing comes
            // last as the costliest test.
            return info.Exists
                && (info.Attributes & FileAttributes.ReparsePoint) == 0
                && info.Length == size
                && Sha256Hex.Same(Sha256Hex.OfFile(fullPath), sha256);
        }
    }
}
