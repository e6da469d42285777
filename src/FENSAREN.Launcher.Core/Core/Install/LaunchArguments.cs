using FENSAREN.Bundle.Release;

namespace FENSAREN.Launcher.Core.Install;

/// <summary>Which family of modes the command line selected.</summary>
/// <remarks>
/// Precedence is <see cref="HandleUninstall"/>, then <see cref="Uninstall"/>, then
/// <see cref="Setup"/>, then <see cref="Run"/>.
/// </remarks>
public enum LauncherMode
{
    /// <summary>No mode argument: a normal launch.</summary>
    Run,

    /// <summary>The setup flow, selected by a <c>--setup</c> argument or by the process file name.</summary>
    Setup,

    /// <summary>Remove an install.</summary>
    Uninstall,

    /// <summary>Copied to the temporary directory and executed there to remove an install.</summary>
    HandleUninstall,
}

/// <summary>Parses the arguments a launcher process was started with.</summary>
public sealed record LaunchArguments
{
    /// <summary>The file-name prefix of the setup executable.</summary>
    public const string SetupExePrefix = "FENSAREN-Setup";

    /// <summary>The family of modes selected.</summary>
    public LauncherMode Mode { get; init; }

    /// <summary>The folder to launch, if one is named. Relative paths are left relative.</summary>
    public string? Root { get; init; }

    /// <summary>The folder to remove, if one is named.</summary>
    public string? UninstallFolder { get; init; }

    /// <summary>Whether uninstalling also removes the launcher's settings folder.</summary>
    public bool RemoveSettings { get; init; }

    /// <summary>The old launcher version an update finished from.</summary>
    public string? UpdatedFrom { get; init; }

    /// <summary>The update handshake token the previous launcher passed, when it is valid.</summary>
    public string? UpdateOkEvent { get; init; }

    /// <summary>The mode start arguments select.</summary>
    /// <param name="processPath">The running process's own file, which selects setup when it is the
    /// setup executable.</param>
    /// <remarks>
    /// Precedence is uninstall-run, then uninstall, then setup, then run: a command line can only
    /// ask for one mode.
    /// </remarks>
    public static LaunchArguments Parse(IReadOnlyList<string> args, string? processPath)
    {
        ArgumentNullException.ThrowIfNull(args);
        string? root = null;
        string? uninstall = null;
        string? updatedFrom = null;
        string? handshakeToken = null;
        var setup = false;
        var uninstallRequested = false;
        var removeSettings = false;
        var handleUninstall = false;

        // A switch that takes a value consumes the next argument whatever it is: "--root --setup"
        // sets Root to "--setup" and does not select setup.
        for (var i = 0; i < args.Count; i++)
        {
            // Switch names match case-insensitively; values keep their case. Unknown arguments are
            // ignored.
            switch (args[i].ToLowerInvariant())
            {
                case "--setup":
                    setup = true;
                    break;
                case "--uninstall":
                    uninstallRequested = true;
                    break;
                case "--remove-settings":
                    removeSettings = true;
                    break;
                case "--uninstall-run":
                    handleUninstall = true;
                    // Null when --uninstall-run is the last argument, which leaves UninstallFolder
                    // null while the mode is still HandleUninstall.
                    uninstall = Next(args, ref i);
                    break;
                case "--root":
                    root = Next(args, ref i);
                    break;
                case "--updated":
                    // Only a version this format can carry counts.
                    var updated = Next(args, ref i);
                    // An invalid version is dropped silently rather than failing the parse.
                    updatedFrom = LauncherReleaseFormat.IsVersionCore(updated) ? updated : null;
                    break;
                case "--update-ok-event":
                    var token = Next(args, ref i);
                    // An invalid token is dropped the same way, so UpdateOkEvent is either valid
                    // or null.
                    handshakeToken = UpdateHandshake.IsValidToken(token) ? token : null;
                    break;
            }
        }

        // Argument order does not matter: "--setup --uninstall" selects Uninstall.
        var mode = handleUninstall
            ? LauncherMode.HandleUninstall
            : uninstallRequested
                ? LauncherMode.Uninstall
                : setup || IsSetupExe(processPath)
                    ? LauncherMode.Setup
                    : LauncherMode.Run;

        // A blank or whitespace-only Root or uninstall folder counts as not given.
        return new LaunchArguments
        {
            Mode = mode,
            Root = string.IsNullOrWhiteSpace(root) ? null : root,
            UninstallFolder = string.IsNullOrWhiteSpace(uninstall) ? null : uninstall,
            RemoveSettings = removeSettings,
            UpdatedFrom = updatedFrom,
            UpdateOkEvent = handshakeToken,
        };
    }

    /// <summary>Whether the running file is the setup executable, which acts as <c>--setup</c>.</summary>
    public static bool IsSetupExe(string? processPath) =>
        !string.IsNullOrEmpty(processPath) &&
        Path.GetFileName(processPath).StartsWith(SetupExePrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The value after the argument at <paramref name="i"/>, moving past it, or
    /// <see langword="null"/> when there is none.</summary>
    private static string? Next(IReadOnlyList<string> args, ref int i) =>
        i + 1 < args.Count ? args[++i] : null;
}
