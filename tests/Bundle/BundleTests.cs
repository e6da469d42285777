using System.IO.Compression;
using System.Text;
using FENSAREN.Bundle;
using FENSAREN.Bundle.Crypto;
using FENSAREN.Bundle.Model;
using FENSAREN.Bundle.Packing;
using FENSAREN.Bundle.Release;
using FENSAREN.Bundle.Signing;
using FENSAREN.Bundle.Verification;
using Xunit;

namespace FENSAREN.Tests.Bundle;

/// <summary>
/// Each test packs into its own temp folder, which Dispose removes, and signs with a key made fresh
/// for the test.
/// </summary>
public sealed class BundleTests : IDisposable
{
    private const string ModInfo = "FENSAREN.mpq/modinfo.json";
    private readonly string _work = Path.Combine(Path.GetTempPath(), "fensaren-bundle-tests-" + Guid.NewGuid().ToString("N"));
    private readonly BundleSigningKey _key = BundleSigningKey.Generate("test-key");

    public void Dispose()
    {
        if (Directory.Exists(_work)) Directory.Delete(_work, recursive: true);
    }

    [Fact]
    public void PackSignVerify_RoundTrip()
    {
        var signed = PackAndSign(("d2rloader/patches/stash.json", "{}"));

        using var trust = TrustedKeyStore.Single(_key.KeyId, _key.ExportPublicPem());
        var verified = new BundleVerifier(trust).VerifyArchive(signed.ArchivePath, BundleExpectation.FromDescriptor(signed.Descriptor));

        Assert.Equal(signed.Descriptor.BundleId, verified.Manifest.BundleId);
        // Target paths gain the "mods/FENSAREN/" prefix and come back in this order, modinfo
        // first; the file under d2rloader/patches is classed as a patch.
        Assert.Equal(["mods/FENSAREN/FENSAREN.mpq/modinfo.json", "mods/FENSAREN/d2rloader/patches/stash.json"], verified.Manifest.Files.Select(f => f.TargetPath));
        Assert.Equal(BundleFileKind.Patch, verified.Manifest.Files[1].Kind);
    }

    [Fact]
    public void ChangedFile_IsRefused()
    {
        var signed = PackAndSign();
        using (var zip = ZipFile.Open(signed.ArchivePath, ZipArchiveMode.Update))
        {
            // The entry is deleted and created again to replace its bytes. The new text is the
            // same 19 bytes long as the old, so only the hash check can catch it.
            var entry = zip.GetEntry("payload/mods/FENSAREN/" + ModInfo)!;
            entry.Delete();
            using var stream = zip.CreateEntry(entry.FullName).Open();
            stream.Write(Encoding.UTF8.GetBytes("{\"name\":\"XXXXXXXX\"}"), 0, 19); // same length, other bytes
        }

        using var trust = TrustedKeyStore.Single(_key.KeyId, _key.ExportPublicPem());
        // No expectation is passed here, so the refusal comes from the manifest's own hashes.
        Assert.Equal(BundleErrorCode.HashMismatch, Refused(() => new BundleVerifier(trust).VerifyArchive(signed.ArchivePath)));
    }

    [Fact]
    public void WrongKey_IsRefused()
    {
        var signed = PackAndSign();
        // Same key id, different key pair: the trust store finds the id, so the signature check
        // itself has to fail.
        var other = BundleSigningKey.Generate(_key.KeyId);

        using var trust = TrustedKeyStore.Single(other.KeyId, other.ExportPublicPem());
        Assert.Equal(BundleErrorCode.SignatureInvalid, Refused(() => new BundleVerifier(trust).VerifyArchive(signed.ArchivePath)));
    }

    [Theory]
    [InlineData("FENSAREN.mpq/hero.d2s", "save")]                   // refused by name
    [InlineData("FENSAREN.mpq/data/readme.txt", "MZ renamed program")] // refused by content
    public void NeverShipFile_IsRefused(string path, string content)
    {
        // Packing refuses these before anything is signed.
        Assert.Equal(BundleErrorCode.NeverShip, Refused(() => PackAndSign((path, content))));
    }

    [Fact]
    public void Release_SignVerify_AndChangedReleaseRefused()
    {
        var json = LauncherReleaseFormat.Write(new LauncherRelease(_key.KeyId, "stable", "1.2.3", DateTimeOffset.UtcNow,
            [new LauncherReleaseFile("FENSAREN.exe", "FENSAREN-1.2.3.exe", 10, new string('A', 64))]));
        var signature = LauncherReleaseSigner.Sign(json, _key);
        using var trust = TrustedKeyStore.Single(_key.KeyId, _key.ExportPublicPem());

        Assert.Equal("1.2.3", LauncherReleaseVerifier.Verify(json, signature, trust).Version);

        // Changing only the version text in the signed JSON must break the signature.
        var changed = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(json).Replace("1.2.3", "9.9.9"));
        Assert.Equal(BundleErrorCode.SignatureInvalid, Refused(() => LauncherReleaseVerifier.Verify(changed, signature, trust)));
    }

    private SignResult PackAndSign(params (string Path, string Content)[] extra)
    {
        var source = Path.Combine(_work, "mod");
        // modinfo.json is always written first and the extra files after it.
        foreach (var (path, content) in extra.Prepend((ModInfo, "{\"name\":\"FENSAREN\"}")))
        {
            var full = Path.Combine(source, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, content);
        }
        var hash = new string('0', 64);
        var packed = BundlePacker.Pack(new PackRequest
        {
            SourceDirectory = source,
            OutputDirectory = Path.Combine(_work, "bundle"),
            LadderId = Guid.NewGuid(),
            Revision = 1,
            SigningKeyId = _key.KeyId,
            Compatibility = new BundleCompatibility("1.0.0", "1.2.0", hash, hash, "1.0.0", "1.6.84219"),
        });
        return BundleSigner.Sign(packed.OutputDirectory, _key);
    }

    private static BundleErrorCode Refused(Action action) => Assert.Throws<BundleException>(action).Code;
}
