/*
 * Verifies bundle bytes in three forms: a bare manifest plus signature, a zip given as a path or a
 * stream, and an extracted folder. Each form passes through VerifyManifest, which hashes the
 * manifest, compares it with any pinned descriptor values, checks the signature with the key named
 * inside it, then parses and validates it. VerifyArchive hashes the whole zip, and VerifyEntries
 * then reads the manifest and signature from it, rejects stray entries, and hashes each declared
 * file in one pass while keeping its head for NEVER_SHIP inspection. VerifyDirectory checks an
 * object store and defers to bundle.zip when one is present. Hashing supplies the bounded
 * single-pass reads, and HeadCapture keeps the leading bytes during that pass.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Text;
using FENSAREN.Bundle.Content;
using FENSAREN.Bundle.Crypto;
using FENSAREN.Bundle.Json;
using FENSAREN.Bundle.Model;
using FENSAREN.Bundle.Packing;

namespace FENSAREN.Bundle.Verification;

/// <summary>
/// Turns untrusted bundle bytes into a <see cref="VerifiedBundle"/>. The order
/// is deliberate: descriptor hash, signature, schema limits, product rules,
/// content policy, then per-file size/hash/NEVER_SHIP. Nothing is applied here
/// and no download decision is made here; both belong to the callers.
/// </summary>
public sealed class BundleVerifier
{
    private readonly TrustedKeyStore _trust;
    private readonly ContentPolicy _policy;
    private readonly BundleLimits _limits;

    /// <summary>
    /// The trust store is required; a null policy or null limits fall back to ContentPolicy.Default
    /// and BundleLimits.Default.
    /// </summary>
    public BundleVerifier(TrustedKeyStore trust, ContentPolicy? policy = null, BundleLimits? limits = null)
    {
        ArgumentNullException.ThrowIfNull(trust);
        _trust = trust;
        _policy = policy ?? ContentPolicy.Default;
        _limits = limits ?? BundleLimits.Default;
    }

    /// <summary>
    /// Verifies the signed part of a bundle: hash, signature, schema, rules and
    /// policy. This is all the Client needs for release discovery.
    /// </summary>
    /// <param name="manifestBytes">The exact manifest.json bytes.</param>
    /// <param name="signatureText">manifest.sig as text.</param>
    /// <param name="expect">
    /// Descriptor and download-path expectations: the manifest hash and
    /// signature pinned there, ids/revision, and the exact key id. Any one of
    /// them that differs stops the verification.
    /// </param>
    public VerifiedBundle VerifyManifest(byte[] manifestBytes, string signatureText, BundleExpectation? expect = null)
    {
        ArgumentNullException.ThrowIfNull(manifestBytes);
        ArgumentNullException.ThrowIfNull(signatureText);
        // A null expectation becomes an empty one, and each pin below is compared only when its
        // property is non-null.
        expect ??= new BundleExpectation();

        // An empty manifest is rejected before anything is hashed, so the accepted range is 1 to
        // MaxManifestBytes inclusive.
        if (manifestBytes.Length == 0 || manifestBytes.Length > _limits.MaxManifestBytes)
            throw new BundleException(BundleErrorCode.LimitExceeded, $"manifest.json has {manifestBytes.Length} bytes; allowed 1..{_limits.MaxManifestBytes}.");

        // The hash covers the exact bytes, while the signature only loses trailing CR, LF and
        // spaces, so "abc\r\n" becomes "abc"; leading whitespace is kept.
        string manifestHash = BundleSignature.Sha256Hex(manifestBytes);
        string signature = signatureText.TrimEnd('\r', '\n', ' ');

        // Hex is compared case-insensitively, whereas the signature below is compared ordinally
        // after the same trailing trim on both sides.
        if (expect.ManifestSha256 is not null && !string.Equals(manifestHash, expect.ManifestSha256, StringComparison.OrdinalIgnoreCase))
            throw new BundleException(BundleErrorCode.DescriptorMismatch, "The manifest SHA-256 does not match the descriptor.");
        if (expect.ManifestSignature is not null && !string.Equals(signature, expect.ManifestSignature.TrimEnd('\r', '\n', ' '), StringComparison.Ordinal))
            throw new BundleException(BundleErrorCode.DescriptorMismatch, "The manifest signature does not match the descriptor.");

        // The key id is peeked from the raw bytes so the signature can be checked before the full
        // parse; a null id fails a non-null pin here.
        string? declaredKeyId = ManifestJson.PeekSigningKeyId(manifestBytes);
        if (expect.SigningKeyId is not null && !string.Equals(declaredKeyId, expect.SigningKeyId, StringComparison.Ordinal))
            throw new BundleException(BundleErrorCode.KeyIdMismatch, $"The manifest is signed as \"{declaredKeyId}\" but \"{expect.SigningKeyId}\" was expected.");

        // The key is looked up by the id the manifest declares, and the signature is verified over
        // the exact untrimmed manifest bytes before any full parsing.
        System.Security.Cryptography.ECDsa key = _trust.Get(declaredKeyId);
        BundleSignature.Verify(manifestBytes, signature, key, declaredKeyId);

        // Parsing under the limits and the product and policy rules run only on bytes whose
        // signature has already passed.
        BundleManifest manifest = ManifestJson.Read(manifestBytes, _limits);
        ManifestRules.Validate(manifest, _policy, _limits);

        // The peek and the full parse read the same bytes; if they report different ids, the
        // signature was checked with a key other than the one the parsed manifest names.
        if (!string.Equals(manifest.SigningKeyId, declaredKeyId, StringComparison.Ordinal))
            throw new BundleException(BundleErrorCode.KeyIdMismatch, "The manifest key id changed between reads.");
        // && binds tighter than ||, so each of the three pins is compared only when it is set.
        if (expect.BundleId is { } bundleId && bundleId != manifest.BundleId ||
            expect.LadderId is { } ladderId && ladderId != manifest.LadderId ||
            expect.Revision is { } revision && revision != manifest.Revision)
            throw new BundleException(BundleErrorCode.DescriptorMismatch, "The signed manifest's bundle id, ladder id or revision does not match the descriptor.");

        // The artifact digests stay null because no per-file content was checked on this path.
        return new VerifiedBundle(manifest, manifestBytes, manifestHash, signature, ArtifactSha256: null, ArtifactSizeBytes: null);
    }

    /// <summary>
    /// Verifies a bundle zip end to end: its size and SHA-256 against the
    /// expectation, the archive entry rules, the signed manifest, and every
    /// declared file's size, SHA-256 and NEVER_SHIP inspection.
    /// </summary>
    public VerifiedBundle VerifyArchive(string zipPath, BundleExpectation? expect = null)
    {
        ArgumentNullException.ThrowIfNull(zipPath);
        FileStream stream;
        try
        {
            // RandomAccess suits ZipArchive, which seeks to the central directory and then to each
            // entry.
            stream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.RandomAccess);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // Only a missing file or folder becomes MissingEntry; other open failures propagate
            // unchanged.
            throw new BundleException(BundleErrorCode.MissingEntry, "No bundle zip at " + zipPath + ".", exception);
        }
        // This overload opened the stream, so it disposes it once verification ends or throws.
        using (stream)
            return VerifyArchive(stream, expect);
    }

    /// <inheritdoc cref="VerifyArchive(string,BundleExpectation?)"/>
    public VerifiedBundle VerifyArchive(Stream zip, BundleExpectation? expect = null)
    {
        ArgumentNullException.ThrowIfNull(zip);
        expect ??= new BundleExpectation();

        if (!zip.CanSeek)
        {
            // Bounded spool so the final seek works.
            var buffered = new MemoryStream(Hashing.ReadLimited(zip, _limits.MaxArchiveBytes, "The bundle zip"), writable: false);
            return VerifyArchive(buffered, expect);
        }
        // A seekable stream is size-checked before any byte is read.
        if (zip.Length > _limits.MaxArchiveBytes)
            throw new BundleException(BundleErrorCode.LimitExceeded, $"The bundle zip has {zip.Length} bytes; the limit is {_limits.MaxArchiveBytes}.");

        // Hashing starts at position 0 whatever the caller left; HashLimited still enforces the
        // limit in case the stream grows while it is read.
        zip.Position = 0;
        (string zipHash, long zipSize) = Hashing.HashLimited(zip, _limits.MaxArchiveBytes, "The bundle zip");
        if (expect.ArtifactSha256 is not null && !string.Equals(zipHash, expect.ArtifactSha256, StringComparison.OrdinalIgnoreCase))
            throw new BundleException(BundleErrorCode.DescriptorMismatch, "The bundle zip SHA-256 does not match the descriptor.");
        if (expect.ArtifactSizeBytes is { } expectedSize && expectedSize != zipSize)
            throw new BundleException(BundleErrorCode.DescriptorMismatch, "The bundle zip size does not match the descriptor.");

        // Hashing read to the end, so the stream is rewound before the zip reader uses it.
        zip.Position = 0;
        try
        {
            // leaveOpen: the stream belongs to the caller.
            using var archive = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true, Encoding.UTF8);
            // VerifyEntries returns a manifest-level result, and the with expression attaches the
            // digest and size of the zip that was hashed above.
            return VerifyEntries(archive, expect) with { ArtifactSha256 = zipHash, ArtifactSizeBytes = zipSize };
        }
        catch (InvalidDataException exception)
        {
            throw new BundleException(BundleErrorCode.ArchiveInvalid, "The bundle zip is corrupt: " + exception.Message, exception);
        }
        catch (Exception exception) when (exception is not BundleException and not OutOfMemoryException)
        {
            throw new BundleException(BundleErrorCode.ArchiveInvalid, "The bundle zip is damaged: " + exception.Message, exception);
        }
    }

    private VerifiedBundle VerifyEntries(ZipArchive archive, BundleExpectation expect)
    {
        ReadOnlyCollection<ZipArchiveEntry> entries = archive.Entries;
        // Two extra entries are allowed for manifest.json and manifest.sig, so MaxFiles of 100
        // permits 102 entries.
        if (entries.Count > _limits.MaxFiles + 2)
            throw new BundleException(BundleErrorCode.LimitExceeded, $"The bundle zip has {entries.Count} entries; the limit is {_limits.MaxFiles + 2}.");

        // byName gives exact lookups, and folded rejects names that differ only by case: "A.txt"
        // after "a.txt" fails the second set even though the dictionary accepts it.
        var byName = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        var folded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ZipArchiveEntry entry in entries)
        {
            string name = entry.FullName;
            // A trailing slash marks a directory entry in zip naming, and none is allowed.
            if (name.EndsWith('/'))
                throw new BundleException(BundleErrorCode.UndeclaredEntry, "The bundle zip holds a folder entry \"" + BundlePath.Printable(name) + "\"; the format has none.");
            // The path limit is widened by the 8 characters of "payload/".
            BundlePath.Validate(name, "zip entry", _limits.MaxPathLength + "payload/".Length);
            if (!byName.TryAdd(name, entry) || !folded.Add(name))
                throw new BundleException(BundleErrorCode.DuplicateEntry, "The bundle zip holds \"" + name + "\" more than once (case-insensitive).");
        }

        if (!byName.TryGetValue("manifest.json", out ZipArchiveEntry? manifestEntry))
            throw new BundleException(BundleErrorCode.MissingEntry, "The bundle zip has no manifest.json.");
        if (!byName.TryGetValue("manifest.sig", out ZipArchiveEntry? signatureEntry))
            throw new BundleException(BundleErrorCode.MissingEntry, "The bundle zip has no manifest.sig.");

        byte[] manifestBytes;
        byte[] signatureBytes;
        using (Stream stream = manifestEntry.Open())
            manifestBytes = Hashing.ReadLimited(stream, _limits.MaxManifestBytes, "manifest.json");
        using (Stream stream = signatureEntry.Open())
            signatureBytes = Hashing.ReadLimited(stream, _limits.MaxSignatureBytes, "manifest.sig");
        // Bytes of 0x80 and above are rejected first because Encoding.ASCII would turn them into
        // '?' rather than fail.
        if (signatureBytes.Any(static b => b >= 0x80))
            throw new BundleException(BundleErrorCode.SignatureInvalid, "manifest.sig is not ASCII.");

        // The zip's manifest goes through the same VerifyManifest checks, with the same descriptor
        // pins.
        VerifiedBundle verified = VerifyManifest(manifestBytes, Encoding.ASCII.GetString(signatureBytes), expect);

        // The allowed names are the declared archive paths plus the two fixed files; the leftovers
        // are sorted ordinally so the first one named in the message is stable, and the full list
        // goes to the exception.
        var declared = new HashSet<string>(verified.Manifest.Files.Select(static f => f.ArchivePath), StringComparer.Ordinal);
        declared.Add("manifest.json");
        declared.Add("manifest.sig");
        List<string> undeclared = byName.Keys.Where(n => !declared.Contains(n)).Order(StringComparer.Ordinal).ToList();
        if (undeclared.Count > 0)
            throw new BundleException(BundleErrorCode.UndeclaredEntry, $"The bundle zip holds {undeclared.Count} entr{(undeclared.Count == 1 ? "y" : "ies")} the signed manifest does not declare: {undeclared[0]}", undeclared);

        foreach (BundleManifestFile file in verified.Manifest.Files)
        {
            // A declared file that is absent from the zip fails here, after the undeclared check
            // has already passed.
            if (!byName.TryGetValue(file.ArchivePath, out ZipArchiveEntry? entry))
                throw new BundleException(BundleErrorCode.MissingEntry, "The bundle zip lacks " + file.ArchivePath + ".");
            // entry.Length is the size the zip header claims; it is checked before decompressing,
            // and the real count is checked again after the read.
            if (entry.Length != file.SizeBytes)
                throw new BundleException(BundleErrorCode.SizeMismatch, $"{file.TargetPath} has {entry.Length} bytes in the zip; the manifest says {file.SizeBytes}.");
            // The target prefix is cut by length, so a prefix "mods/x/" (7 chars) turns
            // "mods/x/a.txt" into "a.txt".
            string modRelative = file.TargetPath[verified.Manifest.TargetPrefix.Length..];
            // Whole-file types get one byte more than WholeFileBytes, so a capture of that full
            // length shows the file ran past the whole-file size; other types get HeadBytes.
            var head = new HeadCapture(ContentInspector.NeedsWholeFile(modRelative) ? ContentInspector.WholeFileBytes + 1 : ContentInspector.HeadBytes);
            using Stream content = entry.Open();
            (string hash, long size) = Hashing.HashLimited(content, file.SizeBytes, file.TargetPath, head);
            // This catches content shorter than the header claimed, which the loop limit cannot
            // catch.
            if (size != file.SizeBytes)
                throw new BundleException(BundleErrorCode.SizeMismatch, $"{file.TargetPath} has {size} bytes; the manifest says {file.SizeBytes}.");
            // The comparison is ordinal, so the manifest's hex must match Convert.ToHexString's
            // uppercase output exactly.
            if (!string.Equals(hash, file.Sha256, StringComparison.Ordinal))
                throw new BundleException(BundleErrorCode.HashMismatch, file.TargetPath + " failed its signed SHA-256 check.");
            // Content inspection runs only after the hash matches, using the captured head and the
            // declared size.
            ThrowIfContentNeverShips(file.TargetPath, modRelative, head.Bytes, file.SizeBytes);
        }
        return verified;
    }

    /// <summary>Verifies an extracted bundle folder, preferring the zip if it is present.</summary>
    /// <param name="bundleDirectory">The folder holding <c>manifest.json</c>, <c>manifest.sig</c> and optionally <c>bundle.zip</c>.</param>
    /// <param name="objectsDirectory">The deduplicated object store; defaults to <c>&lt;bundleDirectory&gt;/objects</c>.</param>
    /// <param name="expect">Release/command expectations, merged with the folder's <c>bundle.json</c> when it has one.</param>
    public VerifiedBundle VerifyDirectory(string bundleDirectory, string? objectsDirectory = null, BundleExpectation? expect = null)
    {
        ArgumentNullException.ThrowIfNull(bundleDirectory);
        string full = Path.GetFullPath(bundleDirectory);
        // A missing manifest.json or manifest.sig in the folder becomes MissingEntry; an oversized
        // one throws LimitExceeded from ReadLimited.
        byte[] manifestBytes = ReadFile(Path.Combine(full, "manifest.json"), _limits.MaxManifestBytes, BundleErrorCode.MissingEntry);
        byte[] signatureBytes = ReadFile(Path.Combine(full, "manifest.sig"), _limits.MaxSignatureBytes, BundleErrorCode.MissingEntry);
        if (signatureBytes.Any(static b => b >= 0x80))
            throw new BundleException(BundleErrorCode.SignatureInvalid, "manifest.sig is not ASCII.");

        BundleExpectation effective = expect ?? new BundleExpectation();
        string descriptorPath = Path.Combine(full, "bundle.json");
        // bundle.json is optional and capped at 64 KiB, and its fields are merged into the
        // caller's expectation.
        if (File.Exists(descriptorPath))
        {
            BundleDescriptor descriptor = ManifestJson.ReadDescriptor(ReadFile(descriptorPath, 64 * 1024, BundleErrorCode.DescriptorMismatch));
            effective = effective.Merge(BundleExpectation.FromDescriptor(descriptor));
        }
        VerifiedBundle verified = VerifyManifest(manifestBytes, Encoding.ASCII.GetString(signatureBytes), effective);

        string objects = objectsDirectory ?? Path.Combine(full, "objects");
        bool filesChecked = false;
        // An explicit objects directory forces this check even if the folder does not exist; the
        // default location is checked only when it exists.
        if (objectsDirectory is not null || Directory.Exists(objects))
        {
            var store = new ObjectStore(objects);
            foreach (BundleManifestFile file in verified.Manifest.Files)
            {
                // Each object is checked by its manifest hash and size, then streamed through the
                // same NEVER_SHIP inspection that zip entries get.
                store.Verify(file.Sha256, file.SizeBytes);
                using Stream stream = store.OpenRead(file.Sha256);
                NeverShipHit? hit = ContentInspector.Inspect(file.TargetPath[verified.Manifest.TargetPrefix.Length..], stream, file.SizeBytes);
                if (hit is not null)
                    throw NeverShips(file.TargetPath, hit);
            }
            filesChecked = true;
        }

        string archive = Path.Combine(full, "bundle.zip");
        if (File.Exists(archive))
        {
            // The zip is verified end to end with the merged expectation and must carry a manifest
            // byte-identical to the folder's and the same trimmed signature; the zip result is
            // returned because it carries the artifact digests.
            VerifiedBundle inside = VerifyArchive(archive, effective);
            if (!inside.ManifestBytes.AsSpan().SequenceEqual(manifestBytes) || inside.Signature != verified.Signature)
                throw new BundleException(BundleErrorCode.DescriptorMismatch, "bundle.zip holds a different manifest or signature than the folder.");
            return inside;
        }
        // With neither an object store nor a zip, only the manifest was authenticated, and that is
        // rejected here.
        if (!filesChecked)
            throw new BundleException(BundleErrorCode.MissingEntry, full + " has neither bundle.zip nor an object store, so the files cannot be checked.");
        return verified;
    }

    private static void ThrowIfContentNeverShips(string targetPath, string modRelative, ReadOnlySpan<byte> content, long size)
    {
        NeverShipHit? hit = ContentInspector.Inspect(modRelative, content, size);
        if (hit is not null) throw NeverShips(targetPath, hit);
    }

    /// <summary>
    /// This builds the exception rather than throwing it, so callers write throw and control flow
    /// stays visible.
    /// </summary>
    private static BundleException NeverShips(string targetPath, NeverShipHit hit) =>
        new(BundleErrorCode.NeverShip, $"{targetPath} never ships ({hit.Category}): {hit.Reason}.");

    /// <summary>
    /// Only not-found errors are remapped, to the caller's code; exceeding the limit surfaces as
    /// LimitExceeded.
    /// </summary>
    private static byte[] ReadFile(string path, long limit, BundleErrorCode missingCode)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Hashing.ReadLimited(stream, limit, Path.GetFileName(path));
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new BundleException(missingCode, path + " is missing.", exception);
        }
    }
}

/// <summary>Bounded, read-once digesting shared by every path below.</summary>
internal static class Hashing
{
    private const int BufferSize = 81920;

    /// <param name="copyTo">Receives the exact bytes that were hashed, so callers can spool or capture without reading twice.</param>
    public static (string Hash, long Size) HashLimited(Stream input, long limit, string what, Stream? copyTo = null)
    {
        // The running count is checked before the chunk is hashed or copied, so with a limit of
        // 100 and chunks of 80 and 30, the second chunk throws at 110. The overflow code here is
        // SizeMismatch, unlike ReadLimited's LimitExceeded.
        using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        long read = 0;
        int count;
        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            read += count;
            if (read > limit) throw new BundleException(BundleErrorCode.SizeMismatch, $"{what} is larger than {limit} bytes.");
            hasher.AppendData(buffer, 0, count);
            copyTo?.Write(buffer, 0, count);
        }
        // Convert.ToHexString returns uppercase hex, and the returned size is the count of bytes
        // actually read.
        return (Convert.ToHexString(hasher.GetHashAndReset()), read);
    }

    public static byte[] ReadLimited(Stream input, long limit, string what)
    {
        using var memory = new MemoryStream();
        var buffer = new byte[BufferSize];
        long read = 0;
        int count;
        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            read += count;
            // This uses the same count-before-keep rule as HashLimited, so no more than the limit
            // is ever buffered.
            if (read > limit) throw new BundleException(BundleErrorCode.LimitExceeded, $"{what} is larger than {limit} bytes.");
            memory.Write(buffer, 0, count);
        }
        return memory.ToArray();
    }

    public static string HashFile(string path)
    {
        // This hash is unbounded and reads the whole file in one call.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
}

/// <summary>
/// A Stream that keeps only the first bytes it is given, so the whole file is
/// hashed in one read while the head survives. Used for small text files where
/// the token scan needs the whole content.
/// </summary>
internal sealed class HeadCapture : Stream
{
    private readonly byte[] _buffer;
    private int _count;

    /// <summary>
    /// The capacity is fixed at construction and caps how much of the file is kept.
    /// </summary>
    public HeadCapture(int capacity) => _buffer = new byte[capacity];

    public ReadOnlySpan<byte> Bytes => _buffer.AsSpan(0, _count);

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    /// <summary>
    /// Length and Position report the captured count, not the total number of bytes written.
    /// </summary>
    public override long Length => _count;
    public override long Position { get => _count; set => throw new NotSupportedException(); }

    public override void Write(byte[] buffer, int offset, int count)
    {
        // Bytes beyond capacity are dropped without error so the hashing loop can keep writing;
        // with capacity 10, writes of 8 and 8 keep 8 and then 2.
        int take = Math.Min(count, _buffer.Length - _count);
        if (take > 0)
        {
            Buffer.BlockCopy(buffer, offset, _buffer, _count, take);
            _count += take;
        }
    }

    public override void Flush() { }
    /// <summary>
    /// The capture is write-only; reading and seeking are unsupported.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
