/*
 * Checks that a parsed bundle manifest is internally consistent and within limits. Validate checks
 * the header fields first, then walks the file list once. For each file it checks paths,
 * duplicates, hash, size, running total, content policy and kind. Policy refusals are gathered
 * across all files and thrown together. Plugin files are then cross-checked against the separate
 * plugins list. Any failure surfaces as a BundleException whose code tells the kind of failure,
 * mostly ManifestInvalid, InvalidPath, DuplicateEntry, LimitExceeded, NeverShip or NotAllowed.
 */
using System.Text.RegularExpressions;
using FENSAREN.Bundle.Content;
using FENSAREN.Bundle.Crypto;
using FENSAREN.Bundle.Model;

namespace FENSAREN.Bundle.Verification;

/// <summary>The business rules for a parsed manifest. Signing applies them before it signs anything.</summary>
public static partial class ManifestRules
{
    /// <summary>Throws unless the manifest is internally consistent. Policy and sizes are re-checked here too, which
    /// keeps verification alone able to enforce "never ships" and the limits.</summary>
    public static void Validate(BundleManifest m, ContentPolicy policy, BundleLimits limits)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(limits);

        Require(m.SchemaVersion == 2, "schemaVersion must be 2.");
        Require(m.Format == "fensaren-bundle-manifest", "format must be \"fensaren-bundle-manifest\".");
        Require(m.BundleId != Guid.Empty, "bundleId must not be empty.");
        Require(m.LadderId != Guid.Empty, "ladderId must not be empty.");
        Require(m.Revision >= 1, "revision must be 1 or more.");
        // The offset must be exactly zero, and the year must fall in 2020 through 2200 inclusive.
        Require(m.CreatedAtUtc.Offset == TimeSpan.Zero && m.CreatedAtUtc.Year is >= 2020 and <= 2200, "createdAtUtc must be a UTC time.");
        Require(KeyIds.IsValid(m.SigningKeyId), "signingKeyId is not a valid key id.");
        ValidateModName(m.ModName, BundleErrorCode.ManifestInvalid);
        ValidateCompatibility(m.Compatibility, BundleErrorCode.ManifestInvalid);

        var files = m.Files;
        // An empty file list is rejected before the loop, so a manifest always ships at least one
        // file.
        if (files.Count == 0) throw Invalid("files must list at least one file.");
        if (files.Count > limits.MaxFiles)
            throw new BundleException(BundleErrorCode.LimitExceeded, $"The manifest lists {files.Count} files; the limit is {limits.MaxFiles}.");

        var prefix = m.TargetPrefix;
        // Case-insensitive, so "Data/A.txt" and "data/a.txt" count as the same target.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var policyHits = new List<string>();
        // These gather results across all files, so policy refusals are reported together after
        // the loop rather than one at a time.
        bool neverShip = false;
        long total = 0;

        foreach (var f in files)
        {
            BundlePath.Validate(f.TargetPath, "targetPath", limits.MaxPathLength);
            // archivePath gets eight extra characters because it must be "payload/" plus
            // targetPath.
            BundlePath.Validate(f.ArchivePath, "archivePath", limits.MaxPathLength + "payload/".Length);

            // The length test rejects a targetPath equal to the prefix, so the mod-relative path
            // sliced below is never empty.
            if (!f.TargetPath.StartsWith(prefix, StringComparison.Ordinal) || f.TargetPath.Length == prefix.Length)
                throw new BundleException(BundleErrorCode.InvalidPath, $"targetPath \"{f.TargetPath}\" is not inside {prefix}.");
            if (!string.Equals(f.ArchivePath, "payload/" + f.TargetPath, StringComparison.Ordinal))
                throw new BundleException(BundleErrorCode.InvalidPath, $"archivePath \"{f.ArchivePath}\" must be payload/ + its targetPath.");
            if (!string.Equals(f.FileName, BundlePath.FileName(f.TargetPath), StringComparison.Ordinal))
                throw Invalid($"fileName \"{f.FileName}\" is not the last part of \"{f.TargetPath}\".");
            // Add returns false on a repeat, which catches duplicates in one pass.
            if (!seen.Add(f.TargetPath))
                throw new BundleException(BundleErrorCode.DuplicateEntry, $"The manifest lists \"{f.TargetPath}\" more than once (case-insensitive).");

            if (!IsUpperSha256(f.Sha256)) throw Invalid($"sha256 of \"{f.TargetPath}\" must be 64 upper-case hex digits.");
            // Zero-byte files are allowed; only negative or oversized sizes fail.
            if (f.SizeBytes < 0 || f.SizeBytes > limits.MaxFileBytes)
                throw new BundleException(BundleErrorCode.LimitExceeded, $"\"{f.TargetPath}\" has size {f.SizeBytes}; allowed 0..{limits.MaxFileBytes}.");
            // The running total fails as soon as it crosses the limit. For example, with a limit
            // of 100 and sizes 60 and 50, the second file throws.
            total += f.SizeBytes;
            if (total > limits.MaxTotalBytes)
                throw new BundleException(BundleErrorCode.LimitExceeded, $"The files add up to more than {limits.MaxTotalBytes} bytes.");

            var modRelative = f.TargetPath[prefix.Length..];
            // Policy is judged on the path inside the mod, not the full target path.
            var decision = policy.Evaluate(m.ModName, modRelative);
            if (!decision.Allowed)
            {
                // A single never-ship refusal makes the whole error NeverShip; otherwise refusals
                // are reported as NotAllowed.
                neverShip |= decision.Code == BundleErrorCode.NeverShip;
                policyHits.Add($"{f.TargetPath}: {decision.Reason}");
            }
            ValidateKind(f, modRelative);
        }

        // Kind and field checks still run for every file before this point, so a kind error can be
        // thrown ahead of policy refusals.
        if (policyHits.Count > 0)
        {
            throw new BundleException(neverShip ? BundleErrorCode.NeverShip : BundleErrorCode.NotAllowed,
                $"The manifest lists {policyHits.Count} file(s) that may not ship: {policyHits[0]}", policyHits);
        }

        // Runs last, after every file has passed ValidateKind, so each plugin file already has a
        // well-formed pluginId.
        ValidatePlugins(m);
    }

    public static void ValidateModName(string? modName, BundleErrorCode code)
    {
        if (modName is null || !ModNamePattern().IsMatch(modName))
            throw new BundleException(code, $"The mod name \"{modName}\" must be 1-64 of A-Z a-z 0-9 - _, starting with a letter or digit.");
    }

    public static void ValidateCompatibility(BundleCompatibility? c, BundleErrorCode code)
    {
        if (c is null) throw new BundleException(code, "compatibility is missing.");
        var bad = new List<string>();
        // A null field is tested as "", which no pattern accepts, so missing values are reported
        // along with malformed ones. All problems are collected and listed in one message.
        if (!LauncherVersionPattern().IsMatch(c.MinimumLauncherVersion ?? "")) bad.Add("minimumLauncherVersion must look like 1.2.3");
        if (!VersionTextPattern().IsMatch(c.RequiredD2RLoaderVersion ?? "")) bad.Add("requiredD2RLoaderVersion must be 1-64 of A-Z a-z 0-9 . + -");
        if (!IsUpperSha256(c.RequiredD2RLoaderSha256)) bad.Add("requiredD2RLoaderSha256 must be 64 upper-case hex digits");
        if (!IsUpperSha256(c.RequiredD2RCoreSha256)) bad.Add("requiredD2RCoreSha256 must be 64 upper-case hex digits");
        if (!VersionTextPattern().IsMatch(c.RequiredModVersion ?? "")) bad.Add("requiredModVersion must be 1-64 of A-Z a-z 0-9 . + -");
        // Accepts one to four dot-separated groups of one to six digits, e.g. "3.4.95032" or just
        // "3".
        if (!GameVersionPattern().IsMatch(c.SupportedGameVersion ?? "")) bad.Add("supportedGameVersion must be a D2R.exe file-version prefix like 3.4.95032");
        if (bad.Count > 0) throw new BundleException(code, "compatibility is invalid: " + string.Join("; ", bad) + ".", bad);
    }

    /// <summary>True for exactly 64 upper-case hex digits.</summary>
    public static bool IsUpperSha256(string? value) => value is not null && value.Length == 64 && UpperHex().IsMatch(value);

    private static void ValidateKind(BundleManifestFile f, string modRelative)
    {
        // The path alone decides the kind. A plugin path wins over a patch path, and any other
        // file must have a null kind.
        BundleFileKind? expected = NeverShipList.IsPluginPath(modRelative) ? BundleFileKind.Plugin
            : NeverShipList.IsPatchPath(modRelative) ? BundleFileKind.Patch : null;
        if (f.Kind != expected)
            throw Invalid($"\"{f.TargetPath}\" must have kind {expected?.ToString() ?? "null"}.");

        if (expected == BundleFileKind.Plugin)
        {
            if (!PluginIdPattern().IsMatch(f.PluginId))
                throw Invalid($"\"{f.TargetPath}\" is a plugin and needs a pluginId (1-64 of a-z 0-9 . - _).");
        }
        else if (f.PluginId.Length != 0 || f.PluginReleaseId != Guid.Empty)
        {
            throw Invalid($"\"{f.TargetPath}\" is not a plugin and must have an empty pluginId and pluginReleaseId.");
        }

        if (f.Name.Length > 128 || f.Version.Length > 64
            || f.Name.Any(char.IsControl) || f.Version.Any(char.IsControl))
        {
            throw Invalid($"\"{f.TargetPath}\" has a name or version that is too long or holds control characters.");
        }
    }

    private static void ValidatePlugins(BundleManifest m)
    {
        var fromFiles = m.Files.Where(f => f.Kind == BundleFileKind.Plugin)
            .Select(f => new BundlePlugin(f.PluginId, f.Name, f.FileName, f.TargetPath, f.SizeBytes, f.Sha256)).ToList();
        // Plugin ids are unique ignoring case. PluginIdPattern already restricts them to lower
        // case, so the ordinal lookup below still finds each one.
        if (fromFiles.Select(p => p.PluginId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != fromFiles.Count)
            throw Invalid("Two plugin files share one pluginId.");
        // Together with the one-match check per file, equal counts mean plugins is exactly the set
        // built from the files, with no extras.
        if (m.Plugins.Count != fromFiles.Count)
            throw Invalid($"plugins lists {m.Plugins.Count} plugin(s) but the files hold {fromFiles.Count}.");
        foreach (var want in fromFiles)
        {
            var got = m.Plugins.Where(p => p.PluginId == want.PluginId).ToList();
            // The listed entry must equal one rebuilt from its file, so name, file name, path,
            // size and hash must all agree.
            if (got.Count != 1 || got[0] != want)
                throw Invalid($"plugins entry \"{want.PluginId}\" does not match its file entry.");
        }
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw Invalid(message);
    }

    private static BundleException Invalid(string message) => new(BundleErrorCode.ManifestInvalid, "manifest: " + message);

    /// <summary>
    /// \z anchors at the true end of the string, unlike $, so a trailing newline does not match.
    /// </summary>
    [GeneratedRegex("^[0-9A-F]{64}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex UpperHex();
    /// <summary>
    /// One leading letter or digit plus up to 63 more characters gives names of 1 to 64 characters.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9_-]{0,63}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex ModNamePattern();
    [GeneratedRegex("^[0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex LauncherVersionPattern();
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9.+-]{0,63}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex VersionTextPattern();
    [GeneratedRegex("^[0-9]{1,6}(\\.[0-9]{1,6}){0,3}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex GameVersionPattern();
    /// <summary>
    /// Lower case only, so a plugin id cannot differ from another by case alone.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9._-]{0,63}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex PluginIdPattern();
}
