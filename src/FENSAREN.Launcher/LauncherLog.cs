using System.Globalization;
using FENSAREN.Launcher.Settings;

namespace FENSAREN.Launcher.App;

/// <summary>
/// The launcher's daily log file (<c>launcher-yyyyMMdd.log</c> in <see cref="LauncherPaths.LogsFolder"/>) for
/// windows without a log box: the same file and line format as the main window's log.
/// </summary>
internal static class LauncherLog
{
    /// <summary>Appends one line; an <paramref name="important"/> line is marked with "!". A log that cannot be
    /// written is skipped.</summary>
    public static void Append(string line, bool important)
    {
        try
        {
            Directory.CreateDirectory(LauncherPaths.LogsFolder);
            // The file name uses the local date, so there is one file per local day.
            string file = Path.Combine(LauncherPaths.LogsFolder, "launcher-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
            // Both markers are two characters wide, so message text lines up.
            File.AppendAllText(file, DateTime.Now.ToString("HH:mm:ss ", CultureInfo.InvariantCulture) + (important ? "! " : "  ") + line + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without a log file the work still goes on.
        }
    }
}
