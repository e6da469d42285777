using System.Text.Json;
using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.DryRun;

// A fresh, empty folder below the temp path as the D2R root of a dry run: a
// D2R.exe file (just bytes, with its fake version in a sidecar) and the given
// D2RLoader files, all written through the guarded file system.
public static class FakeD2RRoot
{
    /// <summary>
    /// Returns the guarded root. Refuses a folder that is not below the temp path or that already
    /// has entries.
    /// </summary>
    public static string Create(string folder, string fileVersion, IReadOnlyDictionary<string, byte[]> loaderFiles)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        ArgumentNullException.ThrowIfNull(loaderFiles);

        var full = Path.GetFullPath(folder);
        var tempRoot = PathResolver.Resolve(Path.GetTempPath());
        // Both sides are resolved before the comparison, so the check runs on resolved paths
        // rather than the folder string as given.
        if (!PathResolver.IsAtOrUnder(PathResolver.Resolve(full), tempRoot))
        {
            throw new LauncherRefusalException(RefusalCode.NotADryRunRoot, "A fake D2R folder is only made below " + tempRoot + ".");
        }

        // A folder that does not exist yet is accepted and created below.
        if (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any())
        {
            throw new LauncherRefusalException(RefusalCode.NotADryRunRoot, full + " is not empty.");
        }

        Directory.CreateDirectory(full);
        var fs = new GuardedFileSystem(RootedPathGuard.ForD2RRoot(full, RunMode.DryRun));
        fs.WriteFile("D2R.exe", System.Text.Encoding.ASCII.GetBytes("MZ FENSAREN FAKE D2R.exe for launcher dry runs. Not Blizzard's file; it cannot run.\r\n"));
        fs.WriteFile(GameBuildProbe.FakeMarkerFile, JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            ["format"] = GameBuildProbe.FakeMarkerFormat,
            ["fileVersion"] = fileVersion,
        }, new JsonSerializerOptions { WriteIndented = true }));
        // Only pinned loader file names are allowed. A refusal partway through leaves the files
        // already written in place.
        foreach (var (path, content) in loaderFiles)
        {
            if (!LauncherInfo.PinnedLoaderFiles.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                throw new LauncherRefusalException(RefusalCode.Usage, path + " is not a D2RLoader file.");
            }

            fs.WriteFile(path, content);
        }

        return fs.Root;
    }
}
