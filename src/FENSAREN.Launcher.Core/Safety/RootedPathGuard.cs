using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Settings;

namespace FENSAREN.Launcher.Safety;

/// <summary>
/// The one folder a launcher file operation may touch. Every path is a root-relative <c>/</c>
/// path joined here: a path that leaves the root or passes through a link is refused
/// (<see cref="RefusalCode.PathRefused"/>).
/// </summary>
public sealed class RootedPathGuard
{
    /// <summary>
    /// Only the factories build a guard, so Root is always a checked full folder path.
    /// </summary>
    private RootedPathGuard(string root)
    {
        Root = root;
    }

    /// <summary>
    /// The per-user kill switch (<c>dev-forbid.txt</c> in the state folder): every full folder path
    /// it lists, one per line, is never used as a D2R folder. Uninstalling keeps it.
    /// </summary>
    public static string DevForbidFile => Path.Combine(LauncherPaths.StateFolder, "dev-forbid.txt");

    /// <summary>The guarded folder, a full path without a trailing separator.</summary>
    public string Root { get; }

    /// <summary>
    /// The guard of a D2R folder: a full path of an existing folder that is not a link and not listed
    /// in <paramref name="devForbidFile"/> (<see cref="DevForbidFile"/> when null). A dry run only uses
    /// a folder below the temp folder (<see cref="RefusalCode.NotADryRunRoot"/>); a live run never uses
    /// a dry-run folder, one with the fake-D2R marker (<see cref="RefusalCode.LiveActionInDryRun"/>).
    /// </summary>
    public static RootedPathGuard ForD2RRoot(string d2rRoot, RunMode mode, string? devForbidFile = null)
    {
        ArgumentNullException.ThrowIfNull(mode);
        // IsPathFullyQualified also rejects drive-relative forms such as C:foo, so the folder
        // never depends on the current directory.
        if (string.IsNullOrWhiteSpace(d2rRoot) || !Path.IsPathFullyQualified(d2rRoot))
        {
            throw new LauncherRefusalException(RefusalCode.PathRefused, $"The D2R folder \"{d2rRoot}\" is not a full path.");
        }

        // A missing folder or a link is refused before anything is resolved.
        var root = OpenFolder(d2rRoot);
        var resolved = PathResolver.Resolve(root);
        var forbidFile = devForbidFile ?? DevForbidFile;
        // Both sides are resolved, so an entry reached through a link still matches. A listed
        // folder also forbids every folder below it.
        var forbidden = ForbiddenFolders(forbidFile).FirstOrDefault(f => PathResolver.IsAtOrUnder(resolved, PathResolver.Resolve(f)));
        if (forbidden is not null)
        {
            throw new LauncherRefusalException(RefusalCode.PathRefused,
                $"{root} is forbidden by {forbidFile} ({forbidden}); the launcher does not use it.");
        }

        if (mode.IsDryRun)
        {
            var temp = PathResolver.Resolve(Path.GetTempPath());
            // The temp folder itself is refused. Only a folder strictly below it passes.
            if (!PathResolver.IsAtOrUnder(resolved, temp) || string.Equals(resolved, temp, StringComparison.OrdinalIgnoreCase))
            {
                throw new LauncherRefusalException(RefusalCode.NotADryRunRoot,
                    $"A dry run only uses a folder below {temp}, not {root}.");
            }
        }
        else if (File.Exists(Path.Combine(root, GameBuildProbe.FakeMarkerFile)))
        {
            throw new LauncherRefusalException(RefusalCode.LiveActionInDryRun,
                $"{root} is a dry-run folder ({GameBuildProbe.FakeMarkerFile}); a live run never uses it.");
        }

        // Root keeps the checked full path, not the resolved one. The resolved form is used only
        // for the checks above.
        return new RootedPathGuard(root);
    }

    /// <summary>The guard of the launcher's own state folder, created when missing.</summary>
    internal static RootedPathGuard ForStateFolder(string folder)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        // Created first so a new user's missing state folder is not refused. The kill switch and
        // run-mode checks do not apply here.
        Directory.CreateDirectory(folder);
        return new RootedPathGuard(OpenFolder(folder));
    }

    /// <summary>
    /// The absolute path of <paramref name="relativePath"/> (a <c>/</c> path below <see cref="Root"/>).
    /// Refuses a path that is empty, rooted, holds a backslash, a colon, a control character or an
    /// empty, <c>.</c> or <c>..</c> segment, and a path whose existing parts include a link.
    /// </summary>
    public string Target(string relativePath)
    {
        ArgumentNullException.ThrowIfNull(relativePath);
        // "a//b" and a trailing "/" both give an empty segment, which is refused below.
        var segments = relativePath.Split('/');
        if (relativePath.Length == 0
            || relativePath.Any(c => c < ' ' || c is '\\' or ':')
            || segments.Any(s => s.Length == 0 || s is "." or ".."))
        {
            throw new LauncherRefusalException(RefusalCode.PathRefused,
                $"\"{relativePath}\" is not a plain path below {Root}; nothing was touched.");
        }

        // A rooted second argument would make Path.Combine drop Root. The checks above have
        // already excluded one.
        var full = Path.Combine(Root, relativePath.Replace('/', Path.DirectorySeparatorChar));
        // The target may never be Root itself.
        if (!PathResolver.IsAtOrUnder(full, Root) || string.Equals(full, Root, StringComparison.OrdinalIgnoreCase))
        {
            throw new LauncherRefusalException(RefusalCode.PathRefused, $"\"{relativePath}\" leaves {Root}; nothing was touched.");
        }

        // Checks each existing level from Root down, including the last one. A link at any of them
        // is refused.
        var current = Root;
        foreach (var segment in segments)
        {
            current = Path.Combine(current, segment);
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(current);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                // Once a part is missing, nothing below it exists, so there is nothing further to
                // check.
                break;
            }

            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new LauncherRefusalException(RefusalCode.PathRefused,
                    $"{current} is a link; the launcher does not follow links out of {Root}.");
            }
        }

        return full;
    }

    /// <summary>The full path of an existing folder that is not a link.</summary>
    private static string OpenFolder(string folder)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (!Directory.Exists(full))
        {
            throw new LauncherRefusalException(RefusalCode.PathRefused, $"{full} is not a folder.");
        }

        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
        {
            throw new LauncherRefusalException(RefusalCode.PathRefused, $"{full} is a link; the launcher only uses the real folder.");
        }

        return full;
    }

    /// <summary>The full folder paths listed in the kill-switch file; none when it is absent.</summary>
    private static IEnumerable<string> ForbiddenFolders(string forbidFile) =>
        File.Exists(forbidFile)
            ? File.ReadAllLines(forbidFile).Select(l => l.Trim()).Where(l => l.Length > 0 && Path.IsPathFullyQualified(l))
            : [];
}
