using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace FENSAREN.Launcher.Safety;

/// <summary>
/// All launcher file I/O below one <see cref="RootedPathGuard"/> root, by root-relative <c>/</c>
/// paths. Every change is journaled (<see cref="Journal"/>, the dry run's proof). Secrets (anything
/// under <c>fensaren-secrets/</c> and token files) get an ACL for the current user only, where the
/// runtime implements file ACLs.
/// </summary>
public sealed class GuardedFileSystem
{
    /// <summary>
    /// The trailing slash makes StartsWith match only paths inside this folder, not a sibling whose
    /// name merely begins the same way.
    /// </summary>
    private const string SecretsFolder = "fensaren-secrets/";
    private const string TokenFileName = "tokens";

    private readonly RootedPathGuard _guard;
    private readonly List<FileWrite> _journal = [];

    public GuardedFileSystem(RootedPathGuard guard)
    {
        ArgumentNullException.ThrowIfNull(guard);
        _guard = guard;
    }

    /// <summary>The guarded folder.</summary>
    public string Root => _guard.Root;

    /// <summary>Every change made so far, in order.</summary>
    public IReadOnlyList<FileWrite> Journal => [.. _journal];

    /// <summary>The absolute path of a root-relative path (checked by the guard).</summary>
    public string PathOf(string relativePath) => _guard.Target(relativePath);

    public bool FileExists(string relativePath) => File.Exists(PathOf(relativePath));

    /// <summary>
    /// Every file below <paramref name="relativeFolder"/>, recursively, as root-relative <c>/</c>
    /// paths in ordinal order; empty when the folder is missing. A link is listed, never followed.
    /// </summary>
    public IReadOnlyList<string> ListFiles(string relativeFolder)
    {
        ArgumentNullException.ThrowIfNull(relativeFolder);
        // Trimming means "" and "/" both list the whole root. The empty prefix skips PathOf and
        // walks Root directly.
        var prefix = relativeFolder.Trim('/');
        var folder = prefix.Length == 0 ? Root : PathOf(prefix);
        var found = new List<string>();
        if (Directory.Exists(folder))
        {
            Walk(folder, prefix, found);
        }

        // Ordinal sorting keeps the order independent of culture and of enumeration order.
        found.Sort(StringComparer.Ordinal);
        return found;
    }

    /// <summary>The file's bytes, or null when it does not exist; refuses a file larger than
    /// <paramref name="maxBytes"/>.</summary>
    public byte[]? ReadFile(string relativePath, long maxBytes)
    {
        var full = PathOf(relativePath);
        if (!File.Exists(full))
        {
            return null;
        }

        using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is checked before the buffer is allocated. An oversized file is refused, not
        // truncated.
        if (stream.Length > maxBytes)
        {
            throw new LauncherRefusalException(RefusalCode.Install,
                $"{relativePath} has {stream.Length} bytes; at most {maxBytes} are read.");
        }

        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>Writes the file, creating its folders.</summary>
    public void WriteFile(string relativePath, byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var full = PathOf(relativePath);
        CreateParents(relativePath);
        using (var stream = Create(relativePath, full))
        {
            stream.Write(content, 0, content.Length);
        }

        Record(FileWriteKind.File, relativePath, full, null);
    }

    /// <summary>
    /// Writes the file from <paramref name="content"/>, reading at most one byte more than
    /// <paramref name="expectedSize"/>, and returns the SHA-256 of what was written.
    /// </summary>
    public string WriteFile(string relativePath, Stream content, long expectedSize)
    {
        ArgumentNullException.ThrowIfNull(content);
        var full = PathOf(relativePath);
        CreateParents(relativePath);
        using var sha = SHA256.Create();
        using (var stream = Create(relativePath, full))
        {
            var buffer = new byte[80 * 1024];
            long total = 0;
            int read;
            // Reads at most expectedSize + 1 bytes, for example 101 for an expected 100. The extra
            // byte makes an overlong stream give a hash that cannot match. A shorter stream just
            // stops early, with no error here. The int cast is bounded by the 80 KiB buffer.
            while (total <= expectedSize
                   && (read = content.Read(buffer, 0, (int)Math.Min(buffer.Length, expectedSize + 1 - total))) > 0)
            {
                sha.TransformBlock(buffer, 0, read, null, 0);
                stream.Write(buffer, 0, read);
                total += read;
            }
        }

        // Finalised after the file is closed, so the hash covers exactly the bytes written.
        sha.TransformFinalBlock([], 0, 0);
        Record(FileWriteKind.File, relativePath, full, null);
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    /// <summary>Writes the file unless it already holds exactly <paramref name="content"/> (read up
    /// to <paramref name="maxBytes"/>); returns whether it was written.</summary>
    public bool WriteFileIfChanged(string relativePath, byte[] content, long maxBytes)
    {
        ArgumentNullException.ThrowIfNull(content);
        var full = PathOf(relativePath);
        // The length is checked first so that an oversized existing file is simply rewritten
        // instead of making ReadFile throw a refusal.
        if (File.Exists(full) && new FileInfo(full).Length <= maxBytes
            && ReadFile(relativePath, maxBytes) is { } current && current.AsSpan().SequenceEqual(content))
        {
            // An unchanged file gets no write and no journal entry.
            return false;
        }

        WriteFile(relativePath, content);
        return true;
    }

    /// <summary>Deletes the file; nothing happens when it does not exist.</summary>
    public void DeleteFile(string relativePath)
    {
        var full = PathOf(relativePath);
        if (!File.Exists(full))
        {
            return;
        }

        // Only a file that existed is journaled.
        File.Delete(full);
        Record(FileWriteKind.Deleted, relativePath, full, null);
    }

    /// <summary>Moves a file, creating the target's folders; an existing target is not overwritten.</summary>
    public void MoveFile(string fromRelative, string toRelative)
    {
        var source = PathOf(fromRelative);
        var target = PathOf(toRelative);
        CreateParents(toRelative);
        // The target's folders are already created and journaled when this throws because the
        // target exists.
        File.Move(source, target);
        Record(FileWriteKind.Moved, fromRelative, source, toRelative);
    }

    /// <summary>Puts a staged file in place of the target in one step (replacing it when it exists).</summary>
    public void ReplaceFile(string stagedRelative, string targetRelative)
    {
        var source = PathOf(stagedRelative);
        var target = PathOf(targetRelative);
        CreateParents(targetRelative);
        Swap(source, target);
        Record(FileWriteKind.Moved, stagedRelative, source, targetRelative);
    }

    /// <summary>A staged write: the content goes to a temporary file beside the target and takes its
    /// place on <see cref="PendingFile.Commit"/>; disposed without a commit, nothing is left.</summary>
    public PendingFile BeginWrite(string relativePath)
    {
        var full = PathOf(relativePath);
        // The temp file sits beside the target, so the swap stays in one folder. The GUID keeps
        // concurrent staged writes apart.
        var temp = PathOf(relativePath + ".pending-" + Guid.NewGuid().ToString("N") + ".tmp");
        CreateParents(relativePath);
        return new PendingFile(this, relativePath, full, temp);
    }

    /// <summary>An open staged write (<see cref="BeginWrite"/>).</summary>
    public sealed class PendingFile : IDisposable
    {
        private readonly GuardedFileSystem _owner;
        private readonly string _relative;
        private readonly string _full;
        private readonly string _temp;
        private bool _committed;

        internal PendingFile(GuardedFileSystem owner, string relative, string full, string temp)
        {
            _owner = owner;
            _relative = relative;
            _full = full;
            _temp = temp;
            // Passing the target's relative path lets the ACL decision follow the target's name; a
            // temp name never ends in "tokens". CreateNew fails rather than reuse an existing
            // file.
            Stream = owner.Create(relative, temp, FileMode.CreateNew);
        }

        /// <summary>Where the content is written.</summary>
        public Stream Stream { get; }

        /// <summary>Puts the written content in place of the target.</summary>
        public void Commit()
        {
            // The stream holds the file with FileShare.None, so it must be closed before the swap.
            Stream.Dispose();
            Swap(_temp, _full);
            _committed = true;
            _owner.Record(FileWriteKind.File, _relative, _full, null);
        }

        public void Dispose()
        {
            Stream.Dispose();
            // If Commit threw before setting _committed, the leftover temp file is removed here.
            if (!_committed && File.Exists(_temp))
            {
                File.Delete(_temp);
            }
        }
    }

    private static void Walk(string folder, string relative, List<string> found)
    {
        foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
        {
            var path = relative.Length == 0 ? entry.Name : relative + "/" + entry.Name;
            // Linked folders are listed as entries and never entered, so the walk cannot leave the
            // root or loop.
            if (entry is DirectoryInfo && (entry.Attributes & FileAttributes.ReparsePoint) == 0)
            {
                Walk(entry.FullName, path, found);
            }
            else
            {
                found.Add(path);
            }
        }
    }

    private static void Swap(string source, string target)
    {
        if (File.Exists(target))
        {
            // No backup is kept; the old target is gone once this succeeds.
            File.Replace(source, target, null);
        }
        else
        {
            File.Move(source, target);
        }
    }

    /// <summary>Creates the missing folders above the file, journaling each one.</summary>
    private void CreateParents(string relativePath)
    {
        var segments = relativePath.Split('/');
        // Starting at 1 and stopping before the last segment creates only folders. For "a/b/c.txt"
        // that is "a", then "a/b".
        for (var i = 1; i < segments.Length; i++)
        {
            var folder = string.Join("/", segments.Take(i));
            var full = PathOf(folder);
            if (!Directory.Exists(full))
            {
                Directory.CreateDirectory(full);
                Record(FileWriteKind.Directory, folder, full, null);
            }
        }
    }

    /// <summary>Opens a file for writing; a secret gets its current-user ACL before any byte is written.</summary>
    private FileStream Create(string relativePath, string full, FileMode mode = FileMode.Create)
    {
        // FileShare.None keeps other openers out while the content and ACL are set.
        var stream = new FileStream(full, mode, FileAccess.Write, FileShare.None);
        if (IsSecret(relativePath))
        {
            try
            {
                var security = new FileSecurity();
                // Dropping inherited rules leaves the current user's rule as the only one.
                security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                using var user = WindowsIdentity.GetCurrent();
                security.AddAccessRule(new FileSystemAccessRule(user.User!, FileSystemRights.FullControl, AccessControlType.Allow));
                stream.SetAccessControl(security);
                Record(FileWriteKind.Acl, relativePath, full, null);
            }
            catch (NotImplementedException)
            {
                // Mono implements no file ACLs: the file is written without one, and no Acl entry is journaled.
            }
            catch
            {
                // Closes the handle so a failed ACL does not leave the file open, then rethrows.
                stream.Dispose();
                throw;
            }
        }

        return stream;
    }

    private static bool IsSecret(string relativePath) =>
        relativePath.StartsWith(SecretsFolder, StringComparison.OrdinalIgnoreCase)
        || string.Equals(relativePath.Split('/')[^1], TokenFileName, StringComparison.OrdinalIgnoreCase);

    private void Record(FileWriteKind kind, string relativePath, string full, string? target) =>
        _journal.Add(new FileWrite(kind, relativePath, full, target));
}
