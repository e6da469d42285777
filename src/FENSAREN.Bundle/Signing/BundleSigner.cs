/*
 * Signs a packed bundle folder and publishes three files next to its manifest: a zip, a detached
 * signature and a descriptor. Sign reads manifest.json once, checks its size, rules and key id,
 * and inspects every stored object's content. It then signs those exact bytes and writes them, the
 * signature and each object into a temporary zip. The zip is verified with the signer's own public
 * key before anything is published. The zip is moved into place first, then the signature and then
 * the descriptor; a failure before the move leaves no temporary zip behind.
 */
using System.IO.Compression;
using System.Text;
using FENSAREN.Bundle.Content;
using FENSAREN.Bundle.Crypto;
using FENSAREN.Bundle.Json;
using FENSAREN.Bundle.Model;
using FENSAREN.Bundle.Packing;
using FENSAREN.Bundle.Verification;

namespace FENSAREN.Bundle.Signing;

/// <summary>The artifacts one <c>sign</c> produced.</summary>
public sealed record SignResult(string BundleDirectory, string SignaturePath, string ArchivePath, string DescriptorPath, BundleDescriptor Descriptor);

/// <summary>Signs a packed bundle directory (<see cref="BundlePacker"/> output) and builds the bundle.zip.</summary>
public static class BundleSigner
{
    /// <summary>
    /// Signs <paramref name="bundleDirectory"/> with <paramref name="key"/>. The directory must hold a
    /// <c>manifest.json</c> from <see cref="BundlePacker"/> and must not hold <c>manifest.sig</c> or
    /// <c>bundle.zip</c>: a signed build is never re-signed or overwritten. The store (default
    /// <paramref name="bundleDirectory"/>/objects) is the one the pack step wrote.
    /// </summary>
    public static SignResult Sign(string bundleDirectory, BundleSigningKey key, string? objectsDirectory = null,
        ContentPolicy? policy = null, BundleLimits? limits = null)
    {
        ArgumentNullException.ThrowIfNull(bundleDirectory);
        ArgumentNullException.ThrowIfNull(key);
        policy ??= ContentPolicy.Default;
        limits ??= BundleLimits.Default;

        // Resolving to a full path first means the guard and every output path below work on the
        // same absolute folder.
        var dir = Path.GetFullPath(bundleDirectory);
        PathGuards.EnsureNotProgramFiles(dir);
        var manifestPath = Path.Combine(dir, "manifest.json");
        var signaturePath = Path.Combine(dir, "manifest.sig");
        var archivePath = Path.Combine(dir, "bundle.zip");
        var descriptorPath = Path.Combine(dir, "bundle.json");

        if (!File.Exists(manifestPath)) throw new BundleException(BundleErrorCode.MissingEntry, $"{manifestPath} is missing; run pack first.");
        // All three outputs are checked before any work starts, so a refusal happens before
        // signing or writing anything.
        foreach (var existing in new[] { signaturePath, archivePath, descriptorPath })
            if (File.Exists(existing)) throw new BundleException(BundleErrorCode.OutputExists, $"{existing} already exists. A signed build is never re-signed or overwritten.");

        // The manifest is read into memory once. These same bytes are signed and written into the
        // zip, so the signature always covers exactly the manifest that ships.
        var manifestBytes = File.ReadAllBytes(manifestPath);
        // The size check runs before parsing, so an empty or oversized file is rejected without
        // being parsed.
        if (manifestBytes.Length == 0 || manifestBytes.Length > limits.MaxManifestBytes)
            throw new BundleException(BundleErrorCode.LimitExceeded, "manifest.json is empty or too large.");
        var manifest = ManifestJson.Read(manifestBytes, limits);
        ManifestRules.Validate(manifest, policy, limits);
        // The comparison is ordinal, so key ids that differ only in case do not match.
        if (!string.Equals(manifest.SigningKeyId, key.KeyId, StringComparison.Ordinal))
            throw new BundleException(BundleErrorCode.KeyIdMismatch, $"The manifest names signing key \"{manifest.SigningKeyId}\" but the key is \"{key.KeyId}\".");

        var store = new ObjectStore(objectsDirectory ?? Path.Combine(dir, "objects"));
        // Runs after Validate, which has already proved that every targetPath starts with
        // TargetPrefix and is longer than it. The prefix slice in InspectObjects relies on that
        // check.
        InspectObjects(manifest, store);

        var signature = BundleSignature.Sign(manifestBytes, key.Key);
        // The random name sits in the output folder itself, so the later File.Move is a rename
        // within one folder and cannot collide with a concurrent sign.
        var tempArchive = Path.Combine(dir, ".bundle.zip." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            WriteArchive(tempArchive, manifestBytes, signature, manifest, store, limits);

            // Assemble and self-verify against our own exported public key before publishing either artifact, so an
            // unverifiable bundle.zip is never left in the folder.
            using var keyStore = new TrustedKeyStore();
            keyStore.Add(key.KeyId, key.ExportPublicPem());
            var verifier = new BundleVerifier(keyStore, policy, limits);
            // The expectation pins both the key id and the signature just made, so the check fails
            // if the zip carries any other signature.
            var verified = verifier.VerifyArchive(tempArchive, new BundleExpectation { SigningKeyId = key.KeyId, ManifestSignature = signature });
            var descriptor = new BundleDescriptor(
                "fensaren-bundle-descriptor", 2,
                manifest.BundleId, manifest.LadderId, manifest.Revision, manifest.SigningKeyId,
                verified.ManifestSha256, signature, "bundle.zip",
                verified.ArtifactSha256!, verified.ArtifactSizeBytes!.Value,
                manifest.CreatedAtUtc, manifest.Files.Count, manifest.TotalSizeBytes);

            File.Move(tempArchive, archivePath);          // never overwrites an existing file
            // The signature is written only after the zip is in place. A crash between these steps
            // leaves a zip without a .sig or descriptor, not the other way round.
            WriteNew(signaturePath, Encoding.ASCII.GetBytes(signature));
            WriteNew(descriptorPath, ManifestJson.WriteDescriptor(descriptor));
            return new SignResult(dir, signaturePath, archivePath, descriptorPath, descriptor);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this only removes a
            // zip left by a failure, including a failed limit check or self-verification.
            if (File.Exists(tempArchive)) File.Delete(tempArchive);
        }
    }
    internal static void WriteArchive(string path, byte[] manifestBytes, string signature,
        BundleManifest manifest, ObjectStore store, BundleLimits limits)
    {
        // CreateNew throws if the path exists. leaveOpen lets the stream outlive the ZipArchive,
        // whose disposal writes the central directory, so stream.Length below measures the
        // finished zip.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true, Encoding.UTF8))
        {
            // manifest.json and manifest.sig are the first two entries, ahead of every payload
            // file.
            AddBytes(zip, "manifest.json", manifestBytes);
            AddBytes(zip, "manifest.sig", Encoding.ASCII.GetBytes(signature));

            // Entries follow the manifest's file order.
            foreach (var f in manifest.Files)
            {
                var entry = zip.CreateEntry(f.ArchivePath, CompressionLevel.Optimal);
                // A fixed timestamp keeps the signing time out of every entry.
                entry.LastWriteTime = BundleFormat.ZipEntryTime;
                // Stream the object in; the length cap stops a store entry swapped for a huge one mid-read from growing
                // the zip without bound, and the hash recheck catches one that merely differs.
                using var source = store.OpenRead(f.Sha256);
                using var target = entry.Open();
                (string hash, long copied) actual;
                try
                {
                    actual = Hashing.HashLimited(source, f.SizeBytes, f.TargetPath, target);
                }
                catch (BundleException x) when (x.Code == BundleErrorCode.SizeMismatch)
                {
                    // An object longer than its signed size is reported as a corrupt object rather
                    // than as a size mismatch.
                    throw new BundleException(BundleErrorCode.ObjectCorrupt, $"The object for {f.TargetPath} is larger than its signed size.", x);
                }
                // copied also catches an object shorter than its signed size, which the length cap
                // alone would not.
                if (actual.copied != f.SizeBytes || !string.Equals(actual.hash, f.Sha256, StringComparison.Ordinal))
                    throw new BundleException(BundleErrorCode.ObjectCorrupt, $"The object for {f.TargetPath} no longer matches the manifest.");
            }
        }
        stream.Flush(flushToDisk: true);
        // The archive limit is checked only once the zip is complete; the throw leaves the
        // temporary file for Sign to delete.
        if (stream.Length > limits.MaxArchiveBytes)
            throw new BundleException(BundleErrorCode.LimitExceeded, $"The bundle zip would be {stream.Length} bytes; the limit is {limits.MaxArchiveBytes}.");
    }

    private static void InspectObjects(BundleManifest manifest, ObjectStore store)
    {
        var hits = new List<string>();
        foreach (var f in manifest.Files)
        {
            using var stream = store.OpenRead(f.Sha256);
            // Content is judged by its actual bytes and its path inside the mod, e.g.
            // "Mods/X/data/a.txt" with prefix "Mods/X/" is inspected as "data/a.txt".
            var hit = ContentInspector.Inspect(f.TargetPath[manifest.TargetPrefix.Length..], stream, f.SizeBytes);
            // Every offending file is collected instead of stopping at the first, and the
            // exception carries the full list while its message shows the first.
            if (hit is not null) hits.Add($"{f.TargetPath}: never ships ({hit.Category}): {hit.Reason}");
        }
        if (hits.Count > 0)
            throw new BundleException(BundleErrorCode.NeverShip, $"{hits.Count} file(s) may not ship: {hits[0]}", hits);
    }

    private static void AddBytes(ZipArchive zip, string name, byte[] bytes)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        entry.LastWriteTime = BundleFormat.ZipEntryTime;
        using var stream = entry.Open();
        stream.Write(bytes);
    }

    private static void WriteNew(string path, byte[] bytes)
    {
        // CreateNew makes an existing signature or descriptor an error instead of overwriting it.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.Flush(flushToDisk: true);
    }
}
