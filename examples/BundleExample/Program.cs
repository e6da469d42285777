// FENSAREN.Bundle example: pack a small mod folder, sign it with a new key, verify the bundle.zip,
// then sign and verify a launcher release.json. Everything is written under a new temp folder.
using System.Text;
using FENSAREN.Bundle;
using FENSAREN.Bundle.Crypto;
using FENSAREN.Bundle.Model;
using FENSAREN.Bundle.Packing;
using FENSAREN.Bundle.Release;
using FENSAREN.Bundle.Signing;
using FENSAREN.Bundle.Verification;

// Builds a throwaway mod folder under the temp path, packs it into a bundle directory and signs
// that into an archive with a freshly generated key. It then verifies the archive against a trust
// store that holds only that key's public half. The same key signs a launcher release manifest,
// which is written to disk, read back and verified. A BundleException becomes a refusal message
// with exit code 1. The finally block deletes the work folder whether the steps succeed or throw.
var work = Path.Combine(Path.GetTempPath(), "fensaren-bundle-example-" + Guid.NewGuid().ToString("N"));
var source = Path.Combine(work, "mod");
Write(source, "FENSAREN.mpq/modinfo.json", "{\"name\":\"FENSAREN\",\"savepath\":\"FENSAREN/\"}");
Write(source, "FENSAREN.mpq/data/local/lng/strings/item-names.json", "[{\"id\":1,\"Key\":\"hp1\",\"enUS\":\"Minor Healing Potion\"}]");
Write(source, "d2rloader/patches/bigger-stash.json", "{\"stash\":{\"pages\":8}}");

try
{
    var key = BundleSigningKey.Generate("example-key");
    var packed = BundlePacker.Pack(new PackRequest
    {
        SourceDirectory = source,
        OutputDirectory = Path.Combine(work, "bundle"),
        LadderId = Guid.NewGuid(),
        Revision = 1,
        SigningKeyId = key.KeyId,
        Compatibility = new BundleCompatibility("1.0.0", "1.2.0",
            BundleSignature.Sha256Hex(Encoding.UTF8.GetBytes("D2RLoader.exe")), BundleSignature.Sha256Hex(Encoding.UTF8.GetBytes("D2RCore.dll")),
            "1.0.0", "1.6.84219"),
    });
    Console.WriteLine($"packed   {packed.ManifestPath} ({packed.Manifest.Files.Count} files, {packed.NewObjects} new objects)");

    // Signing works on the packer's output directory, so it has to come after Pack.
    var signed = BundleSigner.Sign(packed.OutputDirectory, key);
    Console.WriteLine($"signed   {signed.ArchivePath} ({signed.Descriptor.ArtifactSizeBytes} bytes)");

    // One trust store serves both the bundle check and the release check, so the same key id has
    // to validate both.
    using var trust = TrustedKeyStore.Single(key.KeyId, key.ExportPublicPem());
    // The expectation comes from the descriptor the signer just returned, so the archive is
    // checked against what this run produced.
    var bundle = new BundleVerifier(trust).VerifyArchive(signed.ArchivePath, BundleExpectation.FromDescriptor(signed.Descriptor));
    var m = bundle.Manifest;
    Console.WriteLine($"verified bundle {m.BundleId} mod {m.ModName} revision {m.Revision}, key {m.SigningKeyId}, manifest SHA-256 {bundle.ManifestSha256}");
    foreach (var file in m.Files)
        Console.WriteLine($"  {file.TargetPath} {file.SizeBytes} bytes {file.Sha256[..16]}... {(file.Kind?.ToString() ?? "-")}");

    var exe = Encoding.UTF8.GetBytes("stand-in for FENSAREN.exe");
    // The single release entry takes its size and SHA-256 from the same bytes, so they agree.
    var releaseJson = LauncherReleaseFormat.Write(new LauncherRelease(key.KeyId, LauncherReleaseFormat.StableChannel, "1.0.0", DateTimeOffset.UtcNow,
        [new LauncherReleaseFile(LauncherReleaseFormat.ExeName, "FENSAREN-1.0.0.exe", exe.Length, BundleSignature.Sha256Hex(exe))]));
    var releaseFolder = Directory.CreateDirectory(Path.Combine(work, "release")).FullName;
    File.WriteAllBytes(Path.Combine(releaseFolder, LauncherReleaseFormat.ManifestFileName), releaseJson);
    // The signature covers the exact manifest bytes, and the verifier reads those bytes back from
    // disk rather than re-serialising the record.
    File.WriteAllText(Path.Combine(releaseFolder, LauncherReleaseFormat.SignatureFileName), LauncherReleaseSigner.Sign(releaseJson, key));

    var release = LauncherReleaseVerifier.Verify(
        File.ReadAllBytes(Path.Combine(releaseFolder, LauncherReleaseFormat.ManifestFileName)),
        File.ReadAllText(Path.Combine(releaseFolder, LauncherReleaseFormat.SignatureFileName)), trust);
    // Files[0] is safe only because the release above lists exactly one file.
    Console.WriteLine($"verified release {release.Version} ({release.Channel}), key {release.SigningKeyId}: {release.Files[0].Name} <- {release.Files[0].Url}, {release.Files[0].SizeBytes} bytes");
    return 0;
}
catch (BundleException ex)
{
    Console.Error.WriteLine($"REFUSED ({ex.Code}): {ex.Message}");
    return 1;
}
finally
{
    Directory.Delete(work, recursive: true);
}

// Converts '/' to the platform separator and creates the parent folders first, so nested paths
// such as FENSAREN.mpq/data/local/lng/strings can be written.
static void Write(string root, string relative, string text)
{
    var path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllText(path, text);
}
