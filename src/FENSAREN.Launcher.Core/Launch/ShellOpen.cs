using System.Diagnostics;

namespace FENSAREN.Launcher.Launch;

/// <summary>Opens a folder in Explorer via argument-array ArgumentList, never string-joined
/// paths (no shell injection).</summary>
public static class ShellOpen
{
    /// <summary>
    /// Relative paths are refused before the existence check, so the process working directory
    /// never decides which folder opens.
    /// </summary>
    public static void Folder(string path)
    {
        if (!Path.IsPathFullyQualified(path) || !Directory.Exists(path))
            throw new DirectoryNotFoundException(path);
        var info = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
        // One ArgumentList entry is one argument, so spaces or quotes in the path stay inside it.
        info.ArgumentList.Add(path);
        // The using only releases the Process handle. Explorer is not waited for.
        using (Process.Start(info))
        {
        }
    }

    /// <summary>Opens an https page in the default browser — used only for the player's own action:
    /// "Where is it?" and updating Core/Data/D2R.
    /// The URI is never string-built, and the scheme is checked here regardless of the caller.</summary>
    public static void WebPage(Uri page)
    {
        ArgumentNullException.ThrowIfNull(page);
        if (page.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Only https pages are opened.", nameof(page));
        // UseShellExecute = true is what hands the URL to the default browser.
        var info = new ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true };
        using (Process.Start(info))
        {
        }
    }

    /// <summary>Opens a program DIRECTLY — no shell, so nothing in its path is parsed as a command —
    /// and leaves it behind (the updater). The path must exist
    /// and be an absolute .exe; it runs with its own folder as working directory. It is the same
    /// "never string-join a command" rule as Folder().</summary>
    public static void Program(string exe)
    {
        if (!Path.IsPathFullyQualified(exe) || !File.Exists(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new FileNotFoundException("The program does not exist.", exe);
        // Setting UseShellExecute = false starts the exe itself. Relative files it opens resolve
        // from its own folder.
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
        using (Process.Start(info))
        {
        }
    }
}
