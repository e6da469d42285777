using System.Diagnostics;
using System.Text.RegularExpressions;
using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Launch;
using FENSAREN.Launcher.Settings;

namespace FENSAREN.Launcher.Core.Install;

/// <summary>
/// What removes the launcher. The launcher never removes itself while it is running: the remover is a copy of the running exe in a temporary folder (<see cref="NewTempCopyPath"/>). It waits for every FENSAREN process from the install folder to close, then erases the folder, the shortcuts and the Apps &amp; features entry, and optionally the launcher's own state.
/// </summary>
public static partial class Uninstaller
{
    /// <summary>The prefix of the uninstall copy's own file name.</summary>
    public const string TempCopyPrefix = "FENSAREN-uninstall-";

    /// <summary>The one state file the launcher keeps by default because FENSAREN itself obeys it.</summary>
    public const string KeptStateFile = "dev-forbid.txt";

    /// <summary>What the user is asked to do when FENSAREN is still open.</summary>
    public const string StillRunningMessage = "FENSAREN is still open. Close every FENSAREN window first, then uninstall again. Nothing was removed.";

    /// <summary>
    /// A fresh file name for the uninstall copy in <paramref name="tempFolder"/> (the user's temp folder when <see langword="null"/>): the prefix, 32 hex characters and <c>.exe</c>. <see cref="IsTempCopy"/> recognises exactly these.
    /// </summary>
    public static string NewTempCopyPath(string? tempFolder = null)
    {
        // GUID format "N" gives 32 lowercase hex digits with no dashes, exactly what TempCopyName
        // matches.
        string directory = Path.GetFullPath(tempFolder ?? Path.GetTempPath());
        return Path.Combine(directory, TempCopyPrefix + Guid.NewGuid().ToString("N") + ".exe");
    }

    /// <summary>Whether <paramref name="path"/> is an uninstall copy: an absolute path without control characters, quotes or percent signs, directly inside <paramref name="tempFolder"/> (the user's temp folder when <see langword="null"/>) and named exactly as <see cref="NewTempCopyPath"/> names one.</summary>
    public static bool IsTempCopy(string? path, string? tempFolder = null)
    {
        // Quotes, percent signs and control characters are refused because a path accepted here is
        // later placed inside the cmd text that deletes the copy.
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path) ||
            path.Any(c => c < ' ' || c is '"' or '%'))
        {
            return false;
        }

        string full = Path.GetFullPath(path);
        // Both sides are normalised and compared case-insensitively. Because the parent must equal
        // the temp folder, a copy in a subfolder of it is refused.
        string directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(tempFolder ?? Path.GetTempPath()));
        return string.Equals(Path.GetDirectoryName(full), directory, StringComparison.OrdinalIgnoreCase) &&
               TempCopyName().IsMatch(Path.GetFileName(full));
    }

    /// <summary>The check every uninstall must pass before it removes anything: <paramref name="folder"/> is a full path, it is <paramref name="expected"/> (<see cref="LauncherPaths.InstallFolder"/> when <see langword="null"/>), and it is not a link. <see langword="null"/> means the uninstall may proceed; otherwise the reason it may not.</summary>
    public static string? CheckInstallFolder(string? folder, string? expected = null)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder))
        {
            return "The uninstall needs the full path of the FENSAREN folder.";
        }

        // Trimming makes a path with a trailing separator equal the same path without one.
        string actual = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        string expectedFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(expected ?? LauncherPaths.InstallFolder));
        if (!string.Equals(actual, expectedFolder, StringComparison.OrdinalIgnoreCase))
        {
            return actual + " is not the FENSAREN install folder (" + expectedFolder + "); nothing was removed.";
        }

        // A folder that does not exist passes; only an existing reparse point is refused.
        return Directory.Exists(actual) && (File.GetAttributes(actual) & FileAttributes.ReparsePoint) != 0
            ? actual + " is a link, not the FENSAREN folder; nothing was removed."
            : null;
    }

    /// <summary>The two places the installer puts shortcuts: the current user's desktop and its Start menu.</summary>
    public static IReadOnlyList<string> ShortcutFolders() =>
    [
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.Programs),
    ];

    /// <summary>Removes every <c>.lnk</c> that points at exactly <paramref name="installedExe"/> in <paramref name="folders"/> (the two shortcut folders when <see langword="null"/>). A file that is not a shortcut and a shortcut to some other exe are left alone; the folders are read one level deep. Returns the paths of what was removed, in the order they were found.</summary>
    public static IReadOnlyList<string> RemoveShortcuts(string installedExe, IEnumerable<string>? folders = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(installedExe);
        string target = Path.GetFullPath(installedExe);
        List<string> removed = [];
        foreach (string folder in folders ?? ShortcutFolders())
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                continue;
            }

            foreach (string shortcut in Directory.EnumerateFiles(folder, "*.lnk", SearchOption.TopDirectoryOnly))
            {
                // A null target means the file could not be read as a shortcut; it is left alone.
                string? pointsAt = SelfInstaller.ShortcutTarget(shortcut);
                if (pointsAt is not null && string.Equals(Path.GetFullPath(pointsAt), target, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(shortcut);
                    removed.Add(shortcut);
                }
            }
        }

        return removed;
    }

    /// <summary>
    /// Deletes <paramref name="folder"/> and everything in it. A reparse point is unlinked without following it, the read-only attribute is cleared so a file cannot refuse its own removal, and the deletion is retried until <paramref name="retryFor"/> has gone. <paramref name="keep"/> names the files that may remain at the top level; when any remain the folder itself stays. Returns <see langword="false"/> when something could not be removed in time.
    /// </summary>
    public static bool DeleteFolder(string folder, TimeSpan retryFor, IReadOnlyCollection<string>? keep = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        string full = Path.GetFullPath(folder);
        // A drive root is detected because its path root is the whole path, so GetPathRoot returns
        // it unchanged.
        if (string.Equals(Path.GetPathRoot(full), full, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("A drive root is never deleted.", nameof(folder));
        }

        Stopwatch wait = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                if (!Directory.Exists(full))
                {
                    return true;
                }

                // After a partial failure the retry starts again from whatever is left, since
                // deleted entries are no longer listed.
                DeleteTree(full, keep ?? Array.Empty<string>());
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (wait.Elapsed >= retryFor)
                {
                    return false;
                }

                Thread.Sleep(TimeSpan.FromMilliseconds(250));
            }
        }
    }

    // Deletes the folder's content depth first and then the folder, unless a file named in keepTopLevel stayed in it.
    private static void DeleteTree(string folder, IReadOnlyCollection<string> keepTopLevel)
    {
        bool kept = false;
        foreach (FileSystemInfo entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
        {
            // Kept names apply at the top level only; the recursive calls pass an empty list.
            if (entry is FileInfo keptFile && keepTopLevel.Contains(keptFile.Name, StringComparer.OrdinalIgnoreCase))
            {
                kept = true;
            }
            else if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                // A link is removed without recursing into it, so the content of its target is
                // never touched.
                if (entry is DirectoryInfo)
                {
                    Directory.Delete(entry.FullName); // Removes the link itself and never follows it
                }
                else
                {
                    File.Delete(entry.FullName);
                }
            }
            else if (entry is DirectoryInfo sub)
            {
                DeleteTree(sub.FullName, Array.Empty<string>());
            }
            else
            {
                // The attribute is cleared on files only; a read-only file would otherwise refuse
                // deletion.
                if ((entry.Attributes & FileAttributes.ReadOnly) != 0)
                {
                    entry.Attributes &= ~FileAttributes.ReadOnly;
                }

                File.Delete(entry.FullName);
            }
        }

        // If a kept file remained, the folder stays and DeleteFolder still reports success.
        if (!kept)
        {
            Directory.Delete(folder);
        }
    }

    /// <summary>Removes FENSAREN. <paramref name="installFolder"/> must pass <see cref="CheckInstallFolder"/> against <paramref name="expectedInstallFolder"/>, otherwise a <see cref="LauncherRefusalException"/> is thrown. The uninstall then waits up to <paramref name="waitForExit"/> until no FENSAREN process runs from the folder (<paramref name="runningFENSAREN"/>) and <c>FENSAREN.exe</c> can be opened exclusively, and deletes that exe; when any of this fails nothing is removed and the report carries <see cref="StillRunningMessage"/>.
    /// Otherwise the folder, the shortcuts in <paramref name="shortcutFolders"/>, the Apps &amp; features entry (<paramref name="entry"/>) and <paramref name="stateFolder"/> (bar <see cref="KeptStateFile"/>; skipped when <see langword="null"/>) are removed, and the state folder's parent too when it is left empty. What could not be removed lands in the report's reminders — the dialog never claims a removal that did not happen.</summary>
    public static UninstallReport Run(
        string installFolder,
        UninstallEntry entry,
        string? stateFolder,
        TimeSpan waitForExit,
        IEnumerable<string>? shortcutFolders = null,
        string? expectedInstallFolder = null,
        Func<IReadOnlyList<int>>? runningFENSAREN = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (CheckInstallFolder(installFolder, expectedInstallFolder) is { } refusal)
        {
            throw new LauncherRefusalException(RefusalCode.Install, refusal, null);
        }

        string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installFolder));
        string installedExe = Path.Combine(folder, UninstallEntry.ExeName);

        List<string> reminders = [];
        // The caller's own process id never counts as a running FENSAREN.
        runningFENSAREN ??= () => RunningFromFolderOrNone(folder, Environment.ProcessId);

        // Done before the wait because WaitUntilFree opens the exe for writing, and a read-only
        // file would fail that open on every try.
        ClearReadOnly(installedExe); // A read-only exe would refuse its own removal

        // The exit wait and the free wait share the single waitForExit budget. The exe deletion
        // gets its own five seconds.
        Stopwatch clock = Stopwatch.StartNew();
        // Order matters: no process from the folder, then the exe free, then the exe deleted. Only
        // after the exe is gone is anything else removed. With the budget used up, WaitUntilFree
        // still makes one attempt.
        if (!(WaitUntil(() => runningFENSAREN().Count == 0, waitForExit) &&
              WaitUntilFree(installedExe, Remaining(waitForExit, clock)) &&
              TryDeleteFile(installedExe, TimeSpan.FromSeconds(5))))
        {
            reminders.Add(StillRunningMessage);
            return new UninstallReport(Array.Empty<string>(), false, false, null, reminders);
        }

        // From here on each step is best-effort: a failure becomes a reminder and the remaining
        // steps still run.
        bool folderGone = DeleteFolder(folder, TimeSpan.FromSeconds(5));
        if (!folderGone)
        {
            reminders.Add("Some files in " + folder + " could not be removed; delete that folder by hand.");
        }

        IReadOnlyList<string> shortcuts = Array.Empty<string>();
        try
        {
            // Shortcuts are matched by path text, so they are found even though the exe has
            // already been deleted.
            shortcuts = RemoveShortcuts(installedExe, shortcutFolders);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Runtime.InteropServices.COMException or DllNotFoundException)
        {
            reminders.Add("A shortcut could not be removed: " + ex.Message);
        }

        bool entryRemoved = false;
        try
        {
            entryRemoved = entry.Remove(); // The dialog never claims a removal that did not happen: a failed delete stays a reminder
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            reminders.Add("The Apps & features entry could not be removed: " + ex.Message);
        }

        // The state folder goes whole, bar the one file FENSAREN itself obeys; an empty parent goes with it
        bool? stateRemoved = null;
        if (stateFolder is not null)
        {
            stateRemoved = DeleteFolder(stateFolder, TimeSpan.FromSeconds(5), new[] { KeptStateFile });

            if (stateRemoved == false)
            {
                reminders.Add(stateFolder + " could not be removed completely.");
            }
            else
            {
                // When the kept file stayed, the state folder still exists, so the parent is not
                // empty and stays as well.
                TryDeleteEmptyParent(stateFolder);
            }
        }

        return new UninstallReport(shortcuts, folderGone, entryRemoved, stateRemoved, reminders);
    }

    /// <summary>The ids of the processes whose image path is a file directly inside <paramref name="installFolder"/>; <paramref name="exceptProcessId"/> excludes the caller. <paramref name="processes"/> lists the candidates, each with its image path or <see langword="null"/>; the running FENSAREN processes when <see langword="null"/>.</summary>
    public static IReadOnlyList<int> RunningFromFolder(
        string installFolder,
        int? exceptProcessId = null,
        Func<IEnumerable<(int Id, string? FileName)>>? processes = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(installFolder);
        string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installFolder));
        List<int> found = [];
        foreach ((int id, string? fileName) in processes?.Invoke() ?? FENSARENProcesses())
        {
            // A null exceptProcessId excludes no process. Processes whose image path could not be
            // read are skipped.
            if (id != exceptProcessId && !string.IsNullOrEmpty(fileName) &&
                string.Equals(Path.GetDirectoryName(Path.GetFullPath(fileName)), folder, StringComparison.OrdinalIgnoreCase))
            {
                found.Add(id);
            }
        }

        return found;
    }

    /// <summary><see cref="RunningFromFolder"/>, or an empty list when the processes cannot be read.</summary>
    public static IReadOnlyList<int> RunningFromFolderOrNone(
        string installFolder,
        int? exceptProcessId = null,
        Func<IEnumerable<(int Id, string? FileName)>>? processes = null)
    {
        try
        {
            return RunningFromFolder(installFolder, exceptProcessId, processes);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            return Array.Empty<int>();
        }
    }

    // Every process named FENSAREN with its image path.
    private static IEnumerable<(int Id, string? FileName)> FENSARENProcesses()
    {
        List<(int Id, string? FileName)> found = [];
        // GetProcessesByName takes the name without its extension.
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(UninstallEntry.ExeName)))
        {
            using (process)
            {
                found.Add((process.Id, LiveGameStarter.ImagePath(process.Id)));
            }
        }
        return found;
    }

    // Polls until the condition holds or the timeout passed, checking first so an already-decided question costs nothing.
    private static bool WaitUntil(Func<bool> condition, TimeSpan timeout)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed >= timeout)
            {
                return false;
            }

            Thread.Sleep(TimeSpan.FromMilliseconds(250));
        }

        return true;
    }

    // A read-only file cannot be removed; clearing the attribute is the precondition for the File.Delete that follows.
    private static void ClearReadOnly(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                FileAttributes attributes = File.GetAttributes(file);
                // A reparse point keeps its attributes; only a plain read-only file is changed.
                if ((attributes & FileAttributes.ReadOnly) != 0 && (attributes & FileAttributes.ReparsePoint) == 0)
                {
                    File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An attribute nobody may change is best-effort; the File.Delete decides the outcome
        }
    }

    /// <summary>
    /// Never negative: with a 10 s budget and 12 s already gone, the result is zero.
    /// </summary>
    private static TimeSpan Remaining(TimeSpan total, Stopwatch clock) =>
        total > clock.Elapsed ? total - clock.Elapsed : TimeSpan.Zero;

    // Clears the read-only attribute and deletes the file, retrying until the wait has gone.
    private static bool TryDeleteFile(string file, TimeSpan retryFor)
    {
        Stopwatch wait = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                if (!File.Exists(file))
                {
                    return true;
                }

                FileAttributes attributes = File.GetAttributes(file);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                {
                    File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
                }

                File.Delete(file);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (wait.Elapsed >= retryFor)
                {
                    return false;
                }

                Thread.Sleep(TimeSpan.FromMilliseconds(250));
            }
        }
    }

    // Waits until the file can be opened exclusively, so nothing is removed while a process still holds it; nothing is held between tries.
    public static bool WaitUntilFree(string file, TimeSpan timeout)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                if (!File.Exists(file))
                {
                    return true;
                }

                // FileShare.None fails while any other process holds a handle to the file. The
                // handle is released at once on success.
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (clock.Elapsed >= timeout)
                {
                    return false;
                }

                Thread.Sleep(TimeSpan.FromMilliseconds(250));
            }
        }
    }

    private static void TryDeleteEmptyParent(string stateFolder)
    {
        try
        {
            // Trimming first matters: for C:\A\B\ without the trim, GetDirectoryName would return
            // C:\A\B itself instead of C:\A.
            string? parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(stateFolder)));
            if (parent is not null && Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any())
            {
                Directory.Delete(parent);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A parent that cannot be removed is left alone; the state itself is gone
        }
    }
    /// <summary>
    /// Anchored at both ends and lowercase hex only, matching format "N" exactly. The name match is
    /// case-sensitive, while the folder comparison in IsTempCopy is not.
    /// </summary>
    [GeneratedRegex(@"\AFENSAREN-uninstall-[0-9a-f]{32}\.exe\z", RegexOptions.CultureInvariant)]
    private static partial Regex TempCopyName();
}
