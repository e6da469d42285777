using FENSAREN.Bundle.Verification;

namespace FENSAREN.Bundle.Packing;

/// <summary>
/// Storage addressed by SHA-256: the bytes of an object live at ab/abcd...cd under the root,
/// named by the two leading hex characters. Identical files are stored once. Objects are
/// write-once: an existing file is trusted only after its content hashes to its name.
/// </summary>
public sealed class ObjectStore
{
    const string IncomingFolder = ".incoming";

    public ObjectStore(string root)
    {
        ArgumentException.ThrowIfNullOrEmpty(root);
        // Made absolute once, so later changes to the current directory do not move the store.
        Root = Path.GetFullPath(root);
    }

    /// <summary>Root folder of the store, absolute.</summary>
    public string Root { get; }

    /// <summary>Store-relative path of an object, forward slashes, for diagnostics: ab/abcd...cd.</summary>
    public static string RelativePath(string sha256)
    {
        // Either case is accepted. Paths always use lowercase, so "AB12..." maps to "ab/ab12...".
        if (!ManifestRules.IsUpperSha256(sha256.ToUpperInvariant()))
        {
            throw new ArgumentException("Not a SHA-256 hex string.", nameof(sha256));
        }
        var lower = sha256.ToLowerInvariant();
        return lower[..2] + "/" + lower;
    }

    /// <summary>Absolute path of an object, whether or not it exists yet.</summary>
    public string PathOf(string sha256) => Path.Combine(Root, RelativePath(sha256).Replace('/', Path.DirectorySeparatorChar));

    /// <summary>Whether the store already holds an object.</summary>
    public bool Contains(string sha256) => File.Exists(PathOf(sha256));

    /// <summary>
    /// Store the stream's bytes under their SHA-256 and return what was hashed and whether the
    /// bytes were written now or were already present. The stream is read with
    /// <paramref name="maxBytes"/> as its limit.
    /// </summary>
    public (string Sha256, long Size, bool WroteNew) Add(Stream source, long maxBytes, string what)
    {
        ArgumentNullException.ThrowIfNull(source);
        var inbox = Path.Combine(Root, IncomingFolder);
        Directory.CreateDirectory(inbox);
        // A fresh name per call with CreateNew means two concurrent adds never write the same temp
        // file. The bytes only appear under an object name after they are fully written and
        // hashed.
        var temp = Path.Combine(inbox, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            string sha;
            long size;
            using (var copy = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                (sha, size) = Hashing.HashLimited(source, maxBytes, what, copy);
                // Flushes to disk before the file is moved under its final name.
                copy.Flush(true);
            }

            var path = PathOf(sha);
            if (File.Exists(path))
            {
                // An object already stored under this name is checked before it is trusted.
                Verify(sha, size);
                return (sha, size, false);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // If another writer moves the same object in between the existence check and this
            // move, the move fails. The file that won is then verified and reported as not new.
            try
            {
                // Objects are write-once, so an existing file is never replaced.
                File.Move(temp, path, overwrite: false);
            }
            catch (IOException) when (File.Exists(path))
            {
                Verify(sha, size);
                return (sha, size, false);
            }
            return (sha, size, true);
        }
        finally
        {
            // Runs on every path. After a successful move the temp file is gone; after a duplicate
            // or a failure it is removed here.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Check that the object exists and holds exactly <paramref name="size"/> bytes hashing to
    /// its name.
    /// </summary>
    public void Verify(string sha256, long size)
    {
        if (!File.Exists(PathOf(sha256)))
        {
            throw new BundleException(BundleErrorCode.ObjectMissing, $"Object {RelativePath(sha256)} is missing from {Root}.");
        }
        // The stored file is read with the same size limit, so a larger object is refused.
        using var stream = OpenRead(sha256);
        string hash;
        long got;
        try
        {
            (hash, got) = Hashing.HashLimited(stream, size, "object " + RelativePath(sha256), null);
        }
        catch (BundleException ex) when (ex.Code == BundleErrorCode.SizeMismatch)
        {
            throw new BundleException(BundleErrorCode.ObjectCorrupt, "Object " + RelativePath(sha256) + " is larger than its signed size.", ex);
        }
        // The size check catches a file shorter than its signed size. The hash is compared
        // ignoring case because callers may pass either case.
        if (got != size || !string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new BundleException(BundleErrorCode.ObjectCorrupt, "Object " + RelativePath(sha256) + " does not hold the bytes its name promises.");
        }
    }

    /// <summary>Open an object for reading.</summary>
    public Stream OpenRead(string sha256)
    {
        try
        {
            return new FileStream(PathOf(sha256), FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
        }
        catch (DirectoryNotFoundException ex)
        {
            throw new BundleException(BundleErrorCode.ObjectMissing, $"Object {RelativePath(sha256)} is missing from {Root}.", ex);
        }
        catch (FileNotFoundException ex)
        {
            throw new BundleException(BundleErrorCode.ObjectMissing, $"Object {RelativePath(sha256)} is missing from {Root}.", ex);
        }
    }
}
