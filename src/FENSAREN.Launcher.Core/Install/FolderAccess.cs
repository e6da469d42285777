using System.Diagnostics;
using System.Security.Principal;
using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.Install;

/// <summary>The result of probing a D2R folder for writability (<see cref="FolderAccess.Probe(string)" />).</summary>
/// <param name="Access">Writable, needs administrator rights (ACL denial), or another error.</param>
/// <param name="Folder">The probed folder.</param>
/// <param name="Detail">A human-readable explanation; null when the folder is writable.</param>
public sealed record FolderAccessResult(FolderWriteAccess Access, string Folder, string? Detail)
{
    /// <summary>True when the installer may write into the folder.</summary>
    public bool IsWritable => Access == FolderWriteAccess.Writable;
}

/// <summary>
/// The first-run gate before any install: the folder is probed for writability, and a folder needing administrator rights is
/// refused with [RefusalCode.NeedsAdmin] and the exact "restart as administrator" message - never a
/// silent download, never an expectation that the player starts with the ACL fixed afterward.
/// Elevation (UAC) is only ever started from the GUI's button click, and the elevated process re-runs
/// this same gate once access is granted.
/// </summary>
public static class FolderAccess
{
    /// <summary>The folder the probe writes its temp file into (a real temp file: ACLs are enforced on
    /// file operations, not on directory properties, so this is not a stylistic choice).</summary>
    public const string ProbeFolder = ".fensaren-launcher";

    /// <summary>Probes the folder for writability (create a real temp file in <c>.fensaren-launcher</c> on
    /// the same volume, then delete it), never touching the folder's ACL.</summary>
    /// <remarks>
    /// The probe path is built by the guarded filesystem, so a reparse-point <c>.fensaren-launcher</c> left
    /// by earlier code refuses here (additional safety over a plain probe), and every write
    /// outside the folder is refused anyway. No handle is left open: the file is created, stream-flushed
    /// and disposed with delete-on-close, and anything that still lingers is removed best-effort.
    /// </remarks>
    /// <param name="d2rRoot">The D2R folder.</param>
    /// <returns>Writable; NeedsAdmin (the UnauthorizedAccessException detail); or OtherError
    /// (read-only media, sharing violation, a reparse point, a locked or invalid folder, ...).</returns>
    public static FolderAccessResult Probe(string d2rRoot) =>
        Probe(d2rRoot, RootedPathGuard.DevForbidFile);

    /// <summary>
    /// The same probe with an explicit forbid-file, for tests and callers that own the guard.
    /// </summary>
    /// <param name="d2rRoot">The D2R folder.</param>
    /// <param name="devForbidFile">The absolute path of the release marker file
    /// (<see cref="RootedPathGuard.DevForbidFile" />) consulted by the guard.</param>
    public static FolderAccessResult Probe(string d2rRoot, string? devForbidFile)
    {
        string probe;
        try
        {
            // The guard is always built in Live mode. A guard refusal becomes an OtherError result
            // rather than an exception, so callers always get a result.
            probe = RootedPathGuard
                .ForD2RRoot(d2rRoot, RunMode.Live, devForbidFile)
                .Target($"{ProbeFolder}/write-probe-{Guid.NewGuid():N}.tmp");
        }
        catch (LauncherRefusalException e)
        {
            return new FolderAccessResult(
                FolderWriteAccess.OtherError, d2rRoot, $"The launcher may not use this folder: {e.Message}");
        }

        try
        {
            // Creating the folder is itself a write, so an ACL denial can already surface here as
            // NeedsAdmin.
            Directory.CreateDirectory(Path.GetDirectoryName(probe)!);
            // CreateNew fails rather than reusing an existing file. FileShare.None locks others
            // out. DeleteOnClose removes the file when the handle closes, even if the write
            // throws.
            using (FileStream probeFile = new(
                       probe,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 1,
                       FileOptions.DeleteOnClose))
            {
                // A byte is written and flushed, so the probe exercises an actual write and not
                // only the create. With a 1-byte buffer, nothing stays pending.
                probeFile.WriteByte((byte)'D');
                probeFile.Flush();
            }

            // Fallback for a file that survived delete-on-close.
            if (File.Exists(probe))
            {
                File.Delete(probe);
            }

            return new FolderAccessResult(FolderWriteAccess.Writable, d2rRoot, null);
        }
        catch (UnauthorizedAccessException e)
        {
            // UnauthorizedAccessException is not an IOException, so the order of these two catches
            // does not matter. Any other exception type propagates to the caller.
            return new FolderAccessResult(FolderWriteAccess.NeedsAdmin, d2rRoot, e.Message);
        }
        catch (IOException e)
        {
            return new FolderAccessResult(FolderWriteAccess.OtherError, d2rRoot, e.Message);
        }
    }

    /// <summary>Whether the current process is elevated (an administrator running elevated), the only
    /// state in which an ACL-protected D2R folder is workable.</summary>
    public static bool IsElevated()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>The exact "restart as administrator" instruction for a folder: close the
    /// launcher and re-run <c>FENSAREN.exe</c> as administrator, or use <see cref="RestartAsAdministratorStartInfo"/>.</summary>
    /// <param name="folder">The D2R folder that needs administrator rights.</param>
    public static string NeedsAdminMessage(string folder) =>
        $"The launcher needs administrator rights to install into {folder}. Close it and run " +
        "FENSAREN.exe as administrator (right-click > Run as administrator), or use Restart as administrator.";

    /// <summary>
    /// Gate for a folder probe: returns the result when the folder is writable, and otherwise refuses
    /// with [RefusalCode.NeedsAdmin] and the exact instruction - unless the process IS elevated, in
    /// which case the refusal is [RefusalCode.Install] (the elevated write still failed). Any other
    /// error (read-only media, a sharing violation, ...) is refused with [RefusalCode.Install].
    /// </summary>
    /// <param name="folder">The D2R folder (for the message).</param>
    /// <param name="access">The probe result.</param>
    /// <param name="elevated">Whether the process is elevated (<see cref="IsElevated" />).</param>
    /// <returns>The (writable) access result, unchanged.</returns>
    /// <exception cref="LauncherRefusalException">[RefusalCode.NeedsAdmin] or [RefusalCode.Install].</exception>
    public static FolderAccessResult RequireWritable(string folder, FolderAccessResult access, bool elevated)
    {
        ArgumentNullException.ThrowIfNull(access);
        // When already elevated, asking for a restart as administrator would not help, so the
        // refusal is Install instead.
        if (access.Access == FolderWriteAccess.NeedsAdmin)
        {
            throw elevated
                ? new LauncherRefusalException(
                    RefusalCode.Install,
                    $"Windows refuses writes to {folder} even with administrator rights: {access.Detail}")
                : new LauncherRefusalException(RefusalCode.NeedsAdmin, NeedsAdminMessage(folder));
        }

        if (access.Access == FolderWriteAccess.OtherError)
        {
            throw new LauncherRefusalException(RefusalCode.Install, $"The launcher cannot write to {folder}: {access.Detail}");
        }

        // Only a Writable result gets past both checks.
        return access;
    }

    /// <summary>
    /// The <c>runas</c> start info for re-launching this exact process elevated ("Restart as
    /// administrator"): <c>UseShellExecute</c> with the <c>runas</c> verb (the GUI's explicit button
    /// click is the only place UAC is invoked) and the current arguments re-joined safely.
    /// </summary>
    /// <param name="executable">The executable to start elevated (default: the current process,
    /// <c>Environment.ProcessPath</c>).</param>
    /// <param name="arguments">The arguments (default: the current ones).</param>
    /// <returns>The start info to hand to <c>Process.Start</c>.</returns>
    public static ProcessStartInfo RestartAsAdministratorStartInfo(
        string? executable = null, IReadOnlyList<string>? arguments = null)
    {
        // An explicit executable wins, then the current process path. With neither, the call is
        // refused rather than guessing.
        string exe = executable
            ?? Environment.ProcessPath
            ?? throw new LauncherRefusalException(RefusalCode.Usage, "The launcher's own executable path is unknown.");
        IReadOnlyList<string> args = arguments ?? CurrentArguments(exe);
        return new ProcessStartInfo(exe)
        {
            UseShellExecute = true,
            Verb = "runas",
            Arguments = JoinArguments(args),
            WorkingDirectory = Path.GetDirectoryName(exe) ?? string.Empty,
        };
    }

    private static List<string> CurrentArguments(string exe)
    {
        string[] all = Environment.GetCommandLineArgs();
        // Under the dotnet host, element 0 is the app's own path, which dotnet needs as its first
        // argument, so it is kept. For the app's own executable, element 0 is that executable and
        // is dropped.
        bool dotnetHost = string.Equals(
            Path.GetFileNameWithoutExtension(exe), "dotnet", StringComparison.OrdinalIgnoreCase);
        return all.Skip(dotnetHost ? 0 : 1).ToList();
    }

    /// <summary>
    /// Joins arguments the way the CRT re-splits them (Windows): plain arguments pass through, arguments
    /// with spaces or quotes are wrapped in quotes with embedded quotes escaped and trailing backslashes
    /// doubled.
    /// </summary>
    /// <param name="arguments">The arguments.</param>
    /// <returns>One command-line string.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="arguments"/> is null.</exception>
    public static string JoinArguments(IEnumerable<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        return string.Join(' ', arguments.Select(Quote));
    }

    internal static string Quote(string argument)
    {
        ArgumentNullException.ThrowIfNull(argument);
        // An empty argument falls through and is quoted as "", so it is not lost on re-splitting.
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0)
        {
            return argument;
        }

        System.Text.StringBuilder sb = new("\"");
        int backslashes = 0;
        foreach (char c in argument)
        {
            // How backslashes are written depends on whether a quote follows them, so they are
            // counted before anything is emitted.
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            if (c == '"')
            {
                // Before a quote, n backslashes become 2n + 1: doubled to stay literal, plus one
                // that escapes the quote. For example, a\"b becomes "a\\\"b".
                sb.Append('\\', backslashes * 2 + 1).Append('"');
            }
            else
            {
                // Backslashes not followed by a quote are literal and are copied unchanged.
                sb.Append('\\', backslashes).Append(c);
            }

            backslashes = 0;
        }

        // Trailing backslashes are doubled so the closing quote is not escaped. For example, C:\my
        // dir\ becomes "C:\my dir\\".
        return sb.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
