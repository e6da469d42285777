using System.Globalization;
using FENSAREN.Api.Contracts;
using FENSAREN.Api.Data.Entities;
using FENSAREN.Bundle;
using FENSAREN.Bundle.Model;
using FENSAREN.Bundle.Verification;
using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.Install;

/// <summary>
/// The install's cross-checks: the published descriptor, the expected identity, the
/// signed-manifest versus API agreement, and the restore of parked optional files.
/// </summary>
public sealed partial class BundleInstaller
{
    /// <summary>
    /// The policy's active bundle, which must be published, not revoked, and belong to
    /// the policy's ladder.
    /// </summary>
    private static LadderBundleResponse PublishedDescriptor(LadderResponse policy)
    {
        // A ladder whose policy names no active bundle is refused here, before anything is
        // downloaded.
        LadderBundleResponse bundle = policy.ActiveBundle
            ?? throw new LauncherRefusalException(RefusalCode.Bundle,
                "Ladder " + policy.Name + " has no active bundle.", null);
        // Status and revocation are checked separately, so a bundle with a revocation time is
        // refused even while its status still reads Published. The ladder id check refuses another
        // ladder's bundle.
        if (bundle.Status != BundleStatus.Published || bundle.RevokedAtUtc.HasValue || bundle.LadderId != policy.Id)
        {
            throw new LauncherRefusalException(RefusalCode.Bundle,
                "The ladder's active bundle is not a published bundle of this ladder.", null);
        }
        return bundle;
    }

    /// <summary>The expected identity fields for the verification.</summary>
    private static BundleExpectation Expectation(LadderBundleResponse descriptor) =>
        new()
        {
            SigningKeyId = descriptor.SigningKeyId,
            BundleId = descriptor.Id,
            LadderId = descriptor.LadderId,
            Revision = descriptor.Revision,
            ManifestSha256 = descriptor.ManifestSha256,
            ManifestSignature = descriptor.ManifestSignature
        };

    /// <summary>
    /// Moves the newest parked copy of a missing file back into place when its size and
    /// SHA-256 are the signed entry's. Nothing is overwritten: an existing file is left
    /// alone.
    /// </summary>
    private bool TryRestoreParked(ModLayout layout, BundleManifestFile file, string path)
    {
        if (fs.FileExists(path))
        {
            return false;
        }

        // The path must start with the mod folder and one separator. For example, with ModFolder
        // "Mods/x" (6 characters), "Mods/x/data/a.txt" gives "data/a.txt".
        string inMod = path[(layout.ModFolder.Length + 1)..];
        string parkedRoot = "fensaren-parked/" + layout.InstallModName + "/";
        // Parked copies sit at "fensaren-parked/<installed name>/<stamp>/<path in mod>".
        List<string> copies = fs.ListFiles("fensaren-parked/" + layout.InstallModName)
            .Where(p => p.StartsWith(parkedRoot, StringComparison.OrdinalIgnoreCase) && p.Length > parkedRoot.Length)
            .Select(p => (ParkedPath: p, Subject: p[parkedRoot.Length..]))
            .Where(c =>
            {
                // A slash at index 0 would mean an empty stamp segment, so slash > 0 keeps only
                // paths with a stamp folder. The remainder must then be exactly this file's path
                // in the mod.
                int slash = c.Subject.IndexOf('/', StringComparison.Ordinal);
                return slash > 0 && string.Equals(c.Subject[(slash + 1)..], inMod, StringComparison.OrdinalIgnoreCase);
            })
            .OrderByDescending(c => c.Subject, StringComparer.Ordinal) // UTC-stamped: newest first
            .Select(c => c.ParkedPath)
            .ToList();
        foreach (string parked in copies)
        {
            // The first copy that matches wins. Copies whose size or hash differ are skipped and
            // stay parked.
            if (new DiskCheck(fs).Matches(parked, file.SizeBytes, file.Sha256))
            {
                // The target was checked absent on entry, so this move never replaces a file.
                fs.MoveFile(parked, path);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Rejects a signed manifest that differs from the API's own bundle descriptor in
    /// schema version, signing key, compatibility or files.
    /// </summary>
    private static void CrossCheck(LadderBundleResponse d, BundleManifest m)
    {
        BundleCompatibility c = m.Compatibility;
        LadderBundleCompatibility a = d.Compatibility;
        var diverged = new List<string>();
        if (d.SchemaVersion != m.SchemaVersion)
        {
            diverged.Add("schemaVersion");
        }
        if (!string.Equals(d.SigningKeyId, m.SigningKeyId, StringComparison.Ordinal))
        {
            diverged.Add("signingKeyId");
        }

        if (a.MinimumLauncherVersion != c.MinimumLauncherVersion
            || a.RequiredD2RLoaderVersion != c.RequiredD2RLoaderVersion
            || !Sha256Hex.Same(a.RequiredD2RLoaderSha256, c.RequiredD2RLoaderSha256)
            || !Sha256Hex.Same(a.RequiredD2RCoreSha256, c.RequiredD2RCoreSha256)
            || a.RequiredModVersion != c.RequiredModVersion
            || a.SupportedGameVersion != c.SupportedGameVersion)
        {
            diverged.Add("compatibility");
        }

        // Each key joins the path, the upper-cased hash and the invariant-culture size. Hash
        // letter case does not matter, but the path is compared ordinally, so a difference in path
        // case counts as divergence.
        HashSet<string> signedFiles = m.Files
            .Select(f => f.TargetPath + "|" + f.Sha256.ToUpperInvariant() + "|" + f.SizeBytes.ToString(CultureInfo.InvariantCulture))
            .ToHashSet(StringComparer.Ordinal);
        HashSet<string> apiFiles = d.Files
            .Select(f => f.TargetPath + "|" + f.Sha256.ToUpperInvariant() + "|" + f.SizeBytes.ToString(CultureInfo.InvariantCulture))
            .ToHashSet(StringComparer.Ordinal);
        // Sets drop duplicate entries, so the counts are compared too. Signed [A, A, B] and API
        // [A, B] give the same set but counts of 3 and 2.
        if (d.Files.Count != m.Files.Count || !signedFiles.SetEquals(apiFiles))
        {
            diverged.Add("files");
        }

        // Every divergent field is collected first, so one refusal names them all.
        if (diverged.Count > 0)
        {
            throw new LauncherRefusalException(RefusalCode.Bundle,
                "The signed manifest does not match the API's bundle descriptor: " +
                string.Join(", ", diverged) + ".", null);
        }
    }

    /// <summary>Whether the file at <paramref name="path"/> matches the signed entry.</summary>
    private bool OnDiskMatches(string path, BundleManifestFile file)
    {
        return new DiskCheck(fs).Matches(path, file.SizeBytes, file.Sha256);
    }
}
