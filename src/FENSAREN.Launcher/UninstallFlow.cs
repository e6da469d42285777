using System.ComponentModel;
using FENSAREN.Launcher.App.Theme;
using FENSAREN.Launcher.Core.Install;
using FENSAREN.Launcher.Settings;

namespace FENSAREN.Launcher.App;

/// <summary>
/// Uninstall from Apps &amp; features: <see cref="Ask"/> (<c>--uninstall</c>) confirms and hands the work to a copy of
/// this exe in the temp folder, because a running FENSAREN.exe cannot remove itself; <see cref="Run"/>
/// (<c>--uninstall-run</c>, in that copy) removes FENSAREN, reports what went and deletes the copy.
/// </summary>
internal static class UninstallFlow
{
    private const string Title = "Uninstall FENSAREN";

    /// <summary>How long the removal waits for the FENSAREN windows to close.</summary>
    private static readonly TimeSpan WaitForExit = TimeSpan.FromSeconds(30);

    /// <summary>Confirms, asks whether the settings go too, then starts the temp copy that removes the install.</summary>
    public static void Ask()
    {
        string folder = LauncherPaths.InstallFolder;
        // Any answer but Yes, including closing the box, cancels before anything is copied.
        if (ThemedMessageBox.Show(null,
                $"Remove FENSAREN from {folder}, with its Desktop and Start Menu shortcuts and its Apps & features entry?\n\n"
                + "Your Diablo II: Resurrected folder is not touched.",
                Title, yesNo: true, defaultNo: true, yesText: "Uninstall", noText: "Cancel") != DialogResult.Yes)
            return;
        bool removeSettings = ThemedMessageBox.Show(null,
            "Also remove your FENSAREN settings and saved sign-in?\n\nKeep them to find them again after a new install.",
            Title, yesNo: true, defaultNo: true, yesText: "Remove", noText: "Keep") == DialogResult.Yes;

        try
        {
            // A missing path throws here so it lands in the catch below and the user is told
            // nothing was removed.
            string self = Environment.ProcessPath ?? throw new InvalidOperationException("The launcher's own path is unknown.");
            string copy = Uninstaller.NewTempCopyPath();
            File.Copy(self, copy);
            SetupProcesses.StartUninstallCopy(copy, folder, removeSettings);
            LauncherLog.Append($"Uninstall: started {copy} to remove {folder}" + (removeSettings ? " and the settings." : "."), important: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or Win32Exception)
        {
            LauncherLog.Append("Uninstall: the removal could not start: " + ex.Message, important: true);
            ThemedMessageBox.Show(null, "The uninstall could not start: " + ex.Message + "\n\nNothing was removed.", Title, error: true);
        }
    }

    /// <summary>Removes the install in <paramref name="folder"/> (and the settings), shows what went and what is
    /// left, then deletes this temp copy.</summary>
    public static void Run(string? folder, bool removeSettings)
    {
        string text;
        bool problems;
        try
        {
            // A null state folder keeps the settings.
            string? stateFolder = removeSettings ? LauncherPaths.StateFolder : null;
            UninstallReport report = Uninstaller.Run(folder ?? string.Empty, new UninstallEntry(), stateFolder, WaitForExit);
            problems = report.Problems.Count > 0;
            text = Describe(report);
        }
        catch (LauncherRefusalException ex)
        {
            problems = true;
            text = ex.Message;
        }

        // The log lives in the state folder: a removed one is not written again.
        if (!removeSettings)
            LauncherLog.Append("Uninstall: " + text.Replace("\n\n", " "), important: problems);
        ThemedMessageBox.Show(null, text, problems ? Title : "FENSAREN was uninstalled", error: problems);

        // The self-delete starts only after the message box closes, so the copy keeps running
        // while the user reads the result.
        string? self = Environment.ProcessPath;
        try
        {
            SetupProcesses.StartSelfDelete(self ?? string.Empty);
        }
        catch (Exception ex) when (ex is ArgumentException or Win32Exception or InvalidOperationException or IOException)
        {
            // Logged only when the settings were kept, for the same reason as the log line above.
            if (!removeSettings)
                LauncherLog.Append($"Uninstall: the temporary copy {self} could not delete itself: {ex.Message}", important: true);
        }
    }

    /// <summary>What was removed, then every reminder of what was not.</summary>
    private static string Describe(UninstallReport report)
    {
        var removed = new List<string>();
        if (report.ProgramFolderRemoved)
            removed.Add("the FENSAREN folder");
        if (report.ShortcutsRemoved.Count > 0)
            removed.Add(report.ShortcutsRemoved.Count + " shortcut(s)");
        if (report.EntryRemoved)
            removed.Add("the Apps & features entry");
        // SettingsRemoved is nullable; both null and false leave the settings out of the list.
        if (report.SettingsRemoved == true)
            removed.Add("your settings and saved sign-in");

        var parts = new List<string>();
        // E.g. "Removed: the FENSAREN folder, 2 shortcut(s)." With nothing removed and no problems
        // the text is empty.
        if (removed.Count > 0)
            parts.Add("Removed: " + string.Join(", ", removed) + ".");
        parts.AddRange(report.Problems);
        // Paragraphs are separated by blank lines; Run's log line turns these into spaces to stay
        // on one line.
        return string.Join("\n\n", parts);
    }
}
