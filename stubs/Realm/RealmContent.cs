// Stand-in for the FENSAREN realm server (not the real one): everything it serves, built at start.
// The ladder's bundle is packed and signed from stubs/Realm/mod with FENSAREN.Bundle, the D2RLoader
// release zip is built from blank placeholders and pinned by size and SHA-256, and the launcher update
// channel (release.json + release.sig) is signed when a launcher exe is given.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FENSAREN.Api.Contracts;
using FENSAREN.Api.Data.Entities;
using FENSAREN.Api.Json;
using FENSAREN.Bundle;
using FENSAREN.Bundle.Crypto;
using FENSAREN.Bundle.Json;
using FENSAREN.Bundle.Model;
using FENSAREN.Bundle.Packing;
using FENSAREN.Bundle.Release;
using FENSAREN.Bundle.Signing;

namespace FENSAREN.Stubs.Realm;

/// <summary>The signed bundle, the D2RLoader release and the launcher release the stand-in realm serves.</summary>
internal sealed class RealmContent
{
    /// <summary>The stand-in signing key: keys/&lt;id&gt;.pem (private), release-keys/&lt;id&gt;.pem (public).</summary>
    public const string KeyId = "fensaren-standin-1";

    /// <summary>The D2R build the ladder runs on; stubs/D2R carries file version 3.4.95032.0.</summary>
    public const string BuildGate = "3.4.95032";

    public const string LoaderVersion = "1.0.0";
    public const string ModVersion = "1.0.0";
    public const string MinimumLauncherVersion = "0.1.0";
    public const string LadderName = "FENSAREN Stand-in Ladder";

    /// <summary>The one live ladder.</summary>
    public static readonly Guid LadderId = new("5e1f7a2c-3b4d-4e6f-8a9b-0c1d2e3f4a5b");

    public static readonly IReadOnlyList<LobbyRegionResponse> Regions =
    [
        new("eu-west", "Europe West (stand-in server online)", true),
        new("us-east", "Americas East (no server online)", false),
    ];

    private static readonly JsonSerializerOptions Json = ApiJson.CreateOptions();

    private RealmContent() { }

    public required BundleManifest Manifest { get; init; }
    public required byte[] ManifestBytes { get; init; }
    public required byte[] BundleZip { get; init; }
    public required IReadOnlyDictionary<string, byte[]> GzipObjects { get; init; }
    public required LadderResponse Policy { get; init; }
    public required byte[] PolicyJson { get; init; }
    public required string PolicyVersion { get; init; }
    public required DateTimeOffset LadderStart { get; init; }
    public required DateTimeOffset LadderEnd { get; init; }
    public required string LoaderZipName { get; init; }
    public required byte[] LoaderZip { get; init; }
    public LauncherReleaseChannel? Channel { get; init; }

    /// <summary>Where the bundle's per-file objects, manifest and zip live (relative to the API base).</summary>
    public string BundlePath => $"ladders/{LadderId}/bundles/{Manifest.BundleId}";

    /// <summary>Builds everything from the folder beside Realm.exe (mod/, keys/, release-keys/).</summary>
    public static RealmContent Build(string home, Uri apiBase, string? launcherExe, string? launcherVersion, DateTimeOffset now)
    {
        var key = LoadKey(home);

        // The D2RLoader release: blank placeholders, zipped with a fixed entry time.
        var loaderExe = Placeholder("D2RLoader.exe");
        var loaderCore = Placeholder("D2RCore.dll");
        var loaderZipName = $"D2RLoader-{LoaderVersion}.zip";
        var loaderZip = Zip(("D2RLoader.exe", loaderExe), ("D2RCore.dll", loaderCore));
        var pin = new LadderD2RLoaderResponse(LoaderVersion, loaderZipName, loaderZip.Length, Hex(loaderZip).ToLowerInvariant(),
            new Uri(apiBase, "downloads/d2rloader/" + loaderZipName).AbsoluteUri,
            [
                new LadderD2RLoaderFileResponse("D2RLoader.exe", loaderExe.Length, Hex(loaderExe).ToLowerInvariant()),
                new LadderD2RLoaderFileResponse("D2RCore.dll", loaderCore.Length, Hex(loaderCore).ToLowerInvariant()),
            ]);

        // The bundle: packed and signed in a scratch folder, then held in memory.
        var work = Path.Combine(Path.GetTempPath(), "fensaren-realm-" + Guid.NewGuid().ToString("N"));
        try
        {
            var bundleDir = Path.Combine(work, "bundle");
            var packed = BundlePacker.Pack(new PackRequest
            {
                SourceDirectory = Path.Combine(home, "mod"),
                OutputDirectory = bundleDir,
                ObjectsDirectory = Path.Combine(bundleDir, "objects"),
                LadderId = LadderId,
                Revision = 1,
                CreatedAtUtc = now,
                SigningKeyId = KeyId,
                Compatibility = new BundleCompatibility(MinimumLauncherVersion, LoaderVersion, Hex(loaderExe), Hex(loaderCore), ModVersion, BuildGate),
            });

            // The packer marks every patch required; the realm publishes the widescreen patch as optional,
            // so the launcher's graphics option may switch it off. The edited manifest is what gets signed.
            var optional = packed.Manifest with
            {
                Files = packed.Manifest.Files
                    .Select(f => f.Kind == BundleFileKind.Patch && f.FileName == "fensaren-ultrawide.json" ? f with { IsRequired = false } : f)
                    .ToList(),
            };
            File.WriteAllBytes(packed.ManifestPath, ManifestJson.Write(optional));
            var signed = BundleSigner.Sign(bundleDir, key, packed.ObjectsDirectory);

            var manifestBytes = File.ReadAllBytes(packed.ManifestPath);
            var manifest = ManifestJson.Read(manifestBytes, BundleLimits.Default);
            var store = new ObjectStore(packed.ObjectsDirectory);
            var objects = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var sha in manifest.Files.Select(f => f.Sha256).Distinct(StringComparer.Ordinal))
            {
                using var source = store.OpenRead(sha);
                using var gzipped = new MemoryStream();
                using (var gzip = new GZipStream(gzipped, CompressionLevel.Optimal, leaveOpen: true))
                {
                    source.CopyTo(gzip);
                }
                objects[sha] = gzipped.ToArray();
            }

            var d = signed.Descriptor;
            var c = manifest.Compatibility;
            var bundlePath = $"ladders/{LadderId}/bundles/{d.BundleId}";
            var bundle = new LadderBundleResponse(d.BundleId, d.LadderId, d.Revision, manifest.SchemaVersion, BundleStatus.Published, null,
                d.SigningKeyId, d.ManifestSha256, d.ManifestSignature, bundlePath + "/bundle.zip", bundlePath + "/files",
                d.ArtifactSha256, d.ArtifactSizeBytes,
                new LadderBundleCompatibility(c.MinimumLauncherVersion, c.RequiredD2RLoaderVersion, c.RequiredD2RLoaderSha256,
                    c.RequiredD2RCoreSha256, c.RequiredModVersion, c.SupportedGameVersion),
                manifest.Files.Select(f => new LadderBundleFileResponse(f.TargetPath, f.FileName, f.SizeBytes, f.Sha256, Kind(f.Kind), f.IsRequired)).ToList());

            // Every extension the bundle ships is approved by the ladder, required or optional as the bundle says.
            var approvals = manifest.Files.Where(f => f.Kind is not null)
                .Select(f => new LadderAllowedExtensionResponse(ApprovalId(f.Sha256), f.Name, f.FileName, f.Sha256, Kind(f.Kind)!.Value,
                    f.IsRequired, f.SizeBytes, bundlePath + "/objects/" + f.Sha256))
                .ToList();

            var start = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero).AddDays(-7);
            var end = start.AddDays(90);
            var policy = new LadderResponse(LadderId, LadderName, start, end, approvals, bundle, pin);
            var policyJson = JsonSerializer.SerializeToUtf8Bytes(policy, Json);

            return new RealmContent
            {
                Manifest = manifest,
                ManifestBytes = manifestBytes,
                BundleZip = File.ReadAllBytes(signed.ArchivePath),
                GzipObjects = objects,
                Policy = policy,
                PolicyJson = policyJson,
                PolicyVersion = Hex(policyJson)[..16].ToLowerInvariant(),
                LadderStart = start,
                LadderEnd = end,
                LoaderZipName = loaderZipName,
                LoaderZip = loaderZip,
                Channel = launcherExe is null ? null : LauncherReleaseChannel.Build(key, launcherExe, launcherVersion!, now),
            };
        }
        finally
        {
            if (Directory.Exists(work))
            {
                Directory.Delete(work, recursive: true);
            }
        }
    }

    /// <summary>The private stand-in key, checked against the public key the launcher is built with.</summary>
    private static BundleSigningKey LoadKey(string home)
    {
        var key = BundleSigningKey.FromPemFile(KeyId, Path.Combine(home, "keys", KeyId + ".pem"));
        var trusted = Path.Combine(home, "release-keys", KeyId + ".pem");
        if (Squash(File.ReadAllText(trusted)) != Squash(key.ExportPublicPem()))
        {
            throw new BundleException(BundleErrorCode.KeyInvalid, $"{trusted} is not the public half of keys/{KeyId}.pem.");
        }
        return key;

        static string Squash(string pem) => new(pem.Where(c => !char.IsWhiteSpace(c)).ToArray());
    }

    /// <summary>The blank placeholder bytes of a D2RLoader file: text, never a program.</summary>
    private static byte[] Placeholder(string name) =>
        Encoding.ASCII.GetBytes($"{name} placeholder of D2RLoader {LoaderVersion}, built by the FENSAREN stand-in realm; not a program.\n");

    private static byte[] Zip(params (string Name, byte[] Bytes)[] entries)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, bytes) in entries)
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var stream = entry.Open();
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        return buffer.ToArray();
    }

    private static ExtensionKind? Kind(BundleFileKind? kind) => kind switch
    {
        BundleFileKind.Plugin => ExtensionKind.Plugin,
        BundleFileKind.Patch => ExtensionKind.Patch,
        _ => null,
    };

    /// <summary>A stable approval id per approved file (the first 16 bytes of its SHA-256).</summary>
    private static Guid ApprovalId(string sha256) =>
        new(Enumerable.Range(0, 16).Select(i => Convert.ToByte(sha256.Substring(i * 2, 2), 16)).ToArray());

    /// <summary>Upper-case hex SHA-256.</summary>
    public static string Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }
}

/// <summary>The launcher update channel: release.json, its release.sig and FENSAREN-&lt;version&gt;.exe.</summary>
internal sealed record LauncherReleaseChannel(string Version, byte[] ReleaseJson, string ReleaseSig, string ExeName, byte[] Exe)
{
    public static LauncherReleaseChannel Build(BundleSigningKey key, string launcherExe, string version, DateTimeOffset now)
    {
        var exe = File.ReadAllBytes(launcherExe);
        var name = "FENSAREN-" + version + ".exe";
        var release = new LauncherRelease(key.KeyId, LauncherReleaseFormat.StableChannel, version, now,
            [new LauncherReleaseFile(LauncherReleaseFormat.ExeName, name, exe.Length, RealmContent.Hex(exe))]);
        var json = LauncherReleaseFormat.Write(release);
        return new LauncherReleaseChannel(version, json, LauncherReleaseSigner.Sign(json, key), name, exe);
    }
}
