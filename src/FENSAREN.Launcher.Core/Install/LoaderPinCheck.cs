using System.IO;
using FENSAREN.Api.Contracts;
using FENSAREN.Bundle.Model;
using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.Install;

/// <summary>
/// The verification outcome: the pinned version and the files (size + lower SHA-256) a bundle build
/// launches with. Values only - FENSAREN never loads these.
/// </summary>
/// <param name="Version">The pinned D2RLoader version, e.g. 1.2.3.</param>
/// <param name="Files">The pinned files, exactly D2RLoader.exe and D2RCore.dll.</param>
public sealed record LoaderPinResult(string Version, IReadOnlyList<LadderD2RLoaderFileResponse> Files);

/// <summary>
/// Verifies the installed D2RLoader against the ladder's official pin before any launch.
/// </summary>
/// <remarks>
/// The third-party loader files are pinned as data: official D2RLoader release version, each file's
/// size and lower lowercase SHA-256 (exactly D2RLoader.exe and D2RCore.dll), and the release download
/// URL. A bundle build never runs against an unpinned or replaced loader: a file that differs from the
/// pinned size or SHA-256 refuses with [RefusalCode.LoaderPin], and the launcher offers a verified
/// download from the pinned official release or a user-picked official zip - either way the exact
/// pinned official file is installed (atomically) before the launch proceeds.
///
/// FENSAREN never loads, copies into D2R, or modifies the loader in any way: the check opens files to read
/// (bytes for the SHA-256) and the launch hands the canonical file path to the official loader's
/// supported command-line contract. Reads go through the guarded filesystem (containment, size ceilings,
/// no reparse points).
///
/// The signed release manifest carries a mirror of the pins it was built against
/// (<c>requiredD2RLoaderVersion</c> / <c>requiredD2RLoaderSha256</c> / <c>requiredD2RCoreSha256</c>);
/// <see cref="RequireCompatible"/> enforces that the ladder's pin is the manifest's pin (the "DLL whose
/// SHA-256, size, or version is outside the ladder's signed bundle"). The per-file size/SHA-256 checks
/// against the pin (<see cref="FileProblems"/>) come on top of that.
/// </remarks>
public static class LoaderPinCheck
{
    /// <summary>Requires the ladder's loader pin to be well formed: exactly the two pinned files
    /// (<see cref="LauncherInfo.PinnedLoaderFiles"/>), positive sizes, lower-case-normalized SHA-256s,
    /// and a version - the data the pinned release and signed manifest are checked against.</summary>
    /// <param name="pin">The ladder's pin (<see cref="FENSAREN.Api.Contracts.LadderResponse.RequiredD2RLoader" />).</param>
    /// <returns>The pin, with SHA-256s in lower normalized form.</returns>
    /// <exception cref="LauncherRefusalException">[RefusalCode.LoaderPin] when the pin is missing,
    /// lists the wrong files, or a size/SHA-256/version is malformed.</exception>
    public static LadderD2RLoaderResponse RequireWellFormed(LadderD2RLoaderResponse? pin)
    {
        if (pin is null)
        {
            throw new LauncherRefusalException(
                RefusalCode.LoaderPin,
                "The ladder has no D2RLoader pin, so no D2RLoader build can be trusted.");
        }

        // An equal count plus each pinned name appearing exactly once means the same set of files,
        // ignoring case, with no duplicates and no extras.
        if (pin.Files.Count != LauncherInfo.PinnedLoaderFiles.Count
            || LauncherInfo.PinnedLoaderFiles.Any(n =>
                pin.Files.Count(f => string.Equals(f.Path, n, StringComparison.OrdinalIgnoreCase)) != 1)
            || pin.Files.Any(f => f.SizeBytes <= 0L || !Sha256Hex.IsValid(f.Sha256))
            || !Sha256Hex.IsValid(pin.Sha256)
            || pin.SizeBytes <= 0L)
        {
            throw new LauncherRefusalException(
                RefusalCode.LoaderPin,
                $"The ladder's D2RLoader pin is malformed; it must list exactly " +
                $"{string.Join(", ", LauncherInfo.PinnedLoaderFiles)}.");
        }

        return pin;
    }

    /// <summary>The per-file problems of the installed loader versus the pin (size, SHA-256, link):
    /// one string per pinned file that is missing, has the wrong size or SHA-256, or is not a regular
    /// file (a link). Empty when it differs from the pin only in extras (which are never read) or not at all.</summary>
    /// <param name="fs">The guarded D2R root.</param>
    /// <param name="pin">The ladder's pin (any size/SHA-256/version shapes are valid inputs).</param>
    /// <returns>One string per problem, each naming the file. Never null.</returns>
    /// <exception cref="LauncherRefusalException">The pin is malformed (<see cref="RequireWellFormed"/>).</exception>
    public static IReadOnlyList<string> FileProblems(GuardedFileSystem fs, LadderD2RLoaderResponse? pin)
    {
        ArgumentNullException.ThrowIfNull(fs);
        // The pin is re-validated here so a direct caller cannot pass one that skipped
        // RequireWellFormed.
        pin = RequireWellFormed(pin);

        List<string> problems = [];
        foreach (LadderD2RLoaderFileResponse file in pin.Files)
        {
            string relative = LauncherInfo.PinnedLoaderFiles.Single(
                n => string.Equals(n, file.Path, StringComparison.OrdinalIgnoreCase));
            string final = fs.PathOf(relative);
            FileInfo info = new(final);
            // Each failed check continues, so a file yields at most one problem, and hashing runs
            // only after the cheaper checks pass.
            if (!info.Exists)
            {
                problems.Add($"{relative} is missing");
                continue;
            }

            // The link test comes before size and hash, so a reparse point is reported as a link
            // and its target is never measured or read.
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                problems.Add($"{relative} is a link");
                continue;
            }

            if (info.Length != file.SizeBytes)
            {
                problems.Add($"{relative} has {info.Length} bytes, the pin {file.SizeBytes}");
                continue;
            }

            if (!Sha256Hex.Same(Sha256Hex.OfFile(final), file.Sha256))
            {
                problems.Add($"{relative} differs from the pinned SHA-256");
            }
        }

        // Only pinned names are inspected; other files in the folder never cause a problem.
        return problems;
    }

    /// <summary>
    /// Verifies the ladder's pin against the installed D2RLoader and returns the verified pin
    /// - the gate before every launch.
    /// </summary>
    /// <param name="fs">The guarded D2R root.</param>
    /// <param name="pin">The ladder's pin (<see cref="FENSAREN.Api.Contracts.LadderResponse.RequiredD2RLoader" />).</param>
    /// <param name="signed">The current signed manifest's <c>compatibility</c> mirror.</param>
    /// <returns>The verified pin.</returns>
    /// <exception cref="LauncherRefusalException">[RefusalCode.LoaderPin] when the pin is missing or
    /// malformed, the installed D2RLoader differs from the pin in any way (per-file size/SHA-256 via
    /// <see cref="FileProblems"/>, missing, or replaced), or it is incompatible
    /// with the signed bundle (<see cref="RequireCompatible"/>).</exception>
    public static LoaderPinResult Verify(GuardedFileSystem fs, LadderD2RLoaderResponse? pin, BundleCompatibility signed)
    {
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentNullException.ThrowIfNull(signed);
        pin = RequireWellFormed(pin);
        IReadOnlyList<string> problems = FileProblems(fs, pin);

        // Installed-file mismatches are refused before the signed-manifest check, so the player
        // sees the repairable problem first.
        if (problems.Count > 0)
        {
            throw new LauncherRefusalException(
                RefusalCode.LoaderPin,
                $"D2RLoader in {fs.Root} is not the official D2RLoader {pin.Version} the realm pins " +
                $"({pin.FileName}, SHA-256 {pin.Sha256}): {string.Join("; ", problems)}. Press Play or " +
                "\"Re-download files\" and the launcher installs it from https://d2rloader.net, or use " +
                "\"Pick D2RLoader zip...\".");
        }

        RequireCompatible(pin, signed);
        return new LoaderPinResult(pin.Version, pin.Files);
    }

    /// <summary>
    /// Requires the pin to satisfy the current signed manifest's <c>compatibility</c> (the compatibility
    /// matrix: the ladder's pin matches the manifest's pin - same
    /// loader version and SHA-256s, and the pinned version at least the minimum): the pinned version
    /// parses and is at least the required one, and the pinned D2RLoader.exe and D2RCore.dll SHA-256s are
    /// exactly the manifest's.
    /// </summary>
    /// <param name="pin">The verified ladder pin.</param>
    /// <param name="signed">The current manifest's <c>compatibility</c>.</param>
    /// <returns>The pin, unchanged.</returns>
    /// <exception cref="LauncherRefusalException">[RefusalCode.LoaderPin] listing every disagreement.</exception>
    public static LadderD2RLoaderResponse RequireCompatible(LadderD2RLoaderResponse? pin, BundleCompatibility signed)
    {
        ArgumentNullException.ThrowIfNull(signed);
        pin = RequireWellFormed(pin);
        // Every disagreement is collected before throwing, so one refusal lists all of them.
        List<string> why = [];
        // Single throws unless the pin lists this name exactly once.
        LadderD2RLoaderFileResponse exe = pin.Files.Single(
            f => string.Equals(f.Path, "D2RLoader.exe", StringComparison.OrdinalIgnoreCase));
        LadderD2RLoaderFileResponse core = pin.Files.Single(
            f => string.Equals(f.Path, "D2RCore.dll", StringComparison.OrdinalIgnoreCase));
        if (!Sha256Hex.Same(exe.Sha256, signed.RequiredD2RLoaderSha256))
        {
            why.Add("the signed requiredD2RLoaderSha256 is not the pinned D2RLoader.exe");
        }

        if (!Sha256Hex.Same(core.Sha256, signed.RequiredD2RCoreSha256))
        {
            why.Add("the signed requiredD2RCoreSha256 is not the pinned D2RCore.dll");
        }

        // The versions are compared as parsed numbers, not as text, so 1.10.0 is not older than
        // 1.9.0. If the required version fails to parse, the pinned one is not parsed at all.
        if (!VersionText.TryParseCore(signed.RequiredD2RLoaderVersion, out Version required)
            || !VersionText.TryParseCore(pin.Version, out Version pinned))
        {
            why.Add("the required or pinned D2RLoader version is not a version number");
        }
        else if (pinned < required)
        {
            why.Add($"the pinned D2RLoader {pin.Version} is older than the required {signed.RequiredD2RLoaderVersion}");
        }

        if (why.Count > 0)
        {
            throw new LauncherRefusalException(
                RefusalCode.LoaderPin,
                $"The D2RLoader pin does not satisfy the signed bundle: {string.Join("; ", why)}.");
        }

        return pin;
    }
}
