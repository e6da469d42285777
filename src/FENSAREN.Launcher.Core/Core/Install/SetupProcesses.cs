using System.Diagnostics;
using FENSAREN.Bundle.Release;

namespace FENSAREN.Launcher.Core.Install;

/// <summary>
/// The three process starts: reopen the installed copy right after it
/// upgraded itself; run the temp copy to uninstall; delete the temp copy
/// at the end through cmd.exe with a two-second delay.
/// </summary>
public static class SetupProcesses
{
    /// <summary>
    /// The installed copy reopened right after the self-update, carrying
    /// the handshake: --updated with the old version and
    /// --update-ok-event with the event token.
    /// </summary>
    public static ProcessStartInfo UpdatedCopyStartInfo(
        string installedExe, string oldVersion, string eventToken)
    {
        // The exe must exist, have a fully qualified path and be named exactly
        // UninstallEntry.ExeName (case-insensitive). Otherwise FileNotFoundException is thrown
        // before anything starts.
        RequireExe(installedExe, UninstallEntry.ExeName);
        // Both handshake values are checked for shape before they become arguments of another
        // process.
        if (!LauncherReleaseFormat.IsVersionCore(oldVersion))
        {
            throw new ArgumentException(
                "The old version must be MAJOR.MINOR.PATCH.",
                nameof(oldVersion));
        }

        if (!UpdateHandshake.IsValidToken(eventToken))
        {
            throw new ArgumentException(
                "Not a FENSAREN update handshake token.", nameof(eventToken));
        }

        // ArgumentList passes each value as its own argument and the runtime quotes it, so no
        // command line is assembled by hand. The working folder is the exe's own folder.
        var info = new ProcessStartInfo(installedExe)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(installedExe),
        };
        // Each flag is followed directly by its value; the order of the four entries is the
        // handshake the new copy reads.
        info.ArgumentList.Add("--updated");
        info.ArgumentList.Add(oldVersion);
        info.ArgumentList.Add("--update-ok-event");
        info.ArgumentList.Add(eventToken);
        return info;
    }

    public static Process StartUpdatedCopy(
        string installedExe, string oldVersion, string eventToken)
    {
        // Process.Start returns null when no new process was started. That counts as failure here,
        // never as success.
        return Process.Start(UpdatedCopyStartInfo(
            installedExe, oldVersion, eventToken))
               ?? throw new InvalidOperationException(
                   "The updated FENSAREN did not start.");
    }

    /// <summary>
    /// The temp copy runs the real uninstaller with the install folder's
    /// full path.
    /// </summary>
    public static ProcessStartInfo UninstallCopyStartInfo(
        string copyExe,
        string installFolder,
        bool removeSettings,
        string? tempFolder = null)
    {
        // Only an existing file whose path IsTempCopy accepts may run the uninstall. The installed
        // exe itself is never started for this.
        if (!Uninstaller.IsTempCopy(copyExe, tempFolder)
            || !File.Exists(copyExe))
        {
            throw new ArgumentException(
                "The uninstall copy must be an existing %TEMP%\\FENSAREN-uninstall-<guid>.exe.",
                nameof(copyExe));
        }

        // IsPathFullyQualified as everywhere else: slash-rooted is not
        // drive-rooted in the CLR sense.
        if (string.IsNullOrWhiteSpace(installFolder)
            || !Path.IsPathFullyQualified(installFolder))
        {
            throw new ArgumentException(
                "The install folder must be a full path.",
                nameof(installFolder));
        }

        var info = new ProcessStartInfo(copyExe)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(copyExe),
        };
        info.ArgumentList.Add("--uninstall-run");
        // The folder is passed normalised to a full path, the form CheckInstallFolder compares
        // against.
        info.ArgumentList.Add(Path.GetFullPath(installFolder));
        if (removeSettings)
        {
            info.ArgumentList.Add("--remove-settings");
        }

        return info;
    }

    public static void StartUninstallCopy(
        string copyExe, string installFolder, bool removeSettings)
    {
        // Disposing releases only this process's handle. The uninstall copy keeps running and is
        // not waited for.
        using (Process.Start(UninstallCopyStartInfo(
            copyExe, installFolder, removeSettings)))
        {
        }
    }

    /// <summary>
    /// The temp copy's last act: cmd waits two seconds (the file must be
    /// let go before del tries), then deletes the copy. Only our own
    /// process path, quoted, goes into the shell text - not a user path.
    /// </summary>
    public static ProcessStartInfo SelfDeleteStartInfo(
        string selfExe, string? tempFolder = null)
    {
        // IsTempCopy rejects quotes, percent signs and control characters. That keeps the path
        // from closing the quoted text or expanding a cmd variable in SelfDeleteArguments.
        if (!Uninstaller.IsTempCopy(selfExe, tempFolder))
        {
            throw new ArgumentException(
                "Only the %TEMP%\\FENSAREN-uninstall-<guid>.exe copy deletes itself.",
                nameof(selfExe));
        }

        // cmd.exe is taken from the system folder by full path, not found through PATH.
        string cmd = Path.Combine(
            Environment.SystemDirectory, "cmd.exe");
        return new ProcessStartInfo(cmd)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Environment.SystemDirectory,
            Arguments = SelfDeleteArguments(Path.GetFullPath(selfExe)),
        };
    }

    /// <summary>
    /// One shell line: wait, then delete the path inside ONE pair of
    /// quotes.
    /// </summary>
    public static string SelfDeleteArguments(string checkedPath)
    {
        // ping sends three echoes about one second apart, which gives the roughly two-second wait.
        // The & runs del after ping whatever its result. /f also deletes a read-only file, and /q
        // never prompts.
        return "/c ping 127.0.0.1 -n 3 > nul & del /f /q \"" +
            checkedPath + "\"";
    }

    public static void StartSelfDelete(string selfExe)
    {
        using (Process.Start(SelfDeleteStartInfo(selfExe)))
        {
        }
    }

    private static void RequireExe(string exe, string expectedName)
    {
        // Same rule as UpdatedCopyStartInfo: empty, relative, missing or wrongly named paths all
        // fail with FileNotFoundException.
        if (string.IsNullOrEmpty(exe)
            || !Path.IsPathFullyQualified(exe)
            || !File.Exists(exe)
            || !string.Equals(
                Path.GetFileName(exe),
                expectedName,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new FileNotFoundException(
                "The program must be an existing " + expectedName +
                    " at a full local path.",
                exe);
        }
    }
}
