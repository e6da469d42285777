using System.IO.Compression;
using FENSAREN.Api.Contracts;
using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.Install;

/// <summary>
/// Installs D2RLoader from an official release zip: the two pinned files are taken from the zip,
/// each checked against the realm's pin (size and SHA-256) in the staging folder, and only when both
/// match are they moved into the game folder. Anything that differs from the pin is refused.
/// </summary>
public static class LoaderInstaller
{
    /// <summary>
    /// Staged copies sit under the bundle installer's staging folder inside the same guarded root
    /// as the game folder.
    /// </summary>
    private const string Staging = BundleInstaller.StagingFolder + "/d2rloader";

    /// <summary>Installs the pinned files from <paramref name="zipPath"/> (a zip the player picked, or
    /// the verified download) and returns the files written, relative to the game folder.</summary>
    public static IReadOnlyList<string> FromZip(string zipPath, GuardedFileSystem fs, LadderD2RLoaderResponse? pin)
    {
        ArgumentException.ThrowIfNullOrEmpty(zipPath);
        ArgumentNullException.ThrowIfNull(fs);
        pin = LoaderPinCheck.RequireWellFormed(pin);
        var zipName = Path.GetFileName(zipPath);
        var staged = new List<(string Staged, string Target)>();
        try
        {
            using (var zip = new ZipArchive(File.OpenRead(zipPath), ZipArchiveMode.Read))
            {
                foreach (var file in pin.Files)
                {
                    // RequireWellFormed guarantees every pinned name appears exactly once, so
                    // Single maps the pin's path to its canonical spelling.
                    var target = LauncherInfo.PinnedLoaderFiles.Single(
                        n => string.Equals(n, file.Path, StringComparison.OrdinalIgnoreCase));
                    // Entries match by file name only, in any folder and ignoring case, so two
                    // same-named copies in different folders are refused as ambiguous.
                    var entries = zip.Entries.Where(e => string.Equals(e.Name, target, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (entries.Count != 1)
                    {
                        throw Refuse(pin, $"{zipName} holds {entries.Count} copies of {target}, not one");
                    }

                    // The declared length is checked before extracting, so a file that cannot
                    // match is never written.
                    if (entries[0].Length != file.SizeBytes)
                    {
                        throw Refuse(pin, $"{target} in {zipName} has {entries[0].Length} bytes, the pin {file.SizeBytes}");
                    }

                    var stagedPath = Staging + "/" + target;
                    // The path is recorded before the write, so the finally block also removes a
                    // partial staged file.
                    staged.Add((stagedPath, target));
                    using var content = entries[0].Open();
                    // The SHA-256 returned by the staged write is compared, so the game folder
                    // never sees unchecked bytes.
                    if (!Sha256Hex.Same(fs.WriteFile(stagedPath, content, file.SizeBytes), file.Sha256))
                    {
                        throw Refuse(pin, $"{target} in {zipName} differs from the pinned SHA-256");
                    }
                }
            }

            // Nothing moves into the game folder until every pinned file has passed; a refusal
            // mid-loop leaves the game folder as it was.
            foreach (var (stagedPath, target) in staged)
            {
                fs.ReplaceFile(stagedPath, target);
            }

            return staged.Select(s => s.Target).ToList();
        }
        catch (InvalidDataException ex)
        {
            throw new LauncherRefusalException(RefusalCode.LoaderPin, zipName + " is not a zip file: " + ex.Message, ex);
        }
        finally
        {
            // Staged paths are deleted on every exit, including success after the moves.
            foreach (var (stagedPath, _) in staged)
            {
                fs.DeleteFile(stagedPath);
            }
        }
    }

    private static LauncherRefusalException Refuse(LadderD2RLoaderResponse pin, string why) => new(
        RefusalCode.LoaderPin,
        $"This is not the official D2RLoader {pin.Version} the realm pins ({pin.FileName}): {why}. Nothing was installed.");
}
