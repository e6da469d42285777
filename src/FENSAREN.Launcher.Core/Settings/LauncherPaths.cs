using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.Settings;

/// <summary>The launcher's per-user folders, all under the user's local application data.</summary>
public static class LauncherPaths
{
    /// <summary>Where setup installs the launcher: <c>%LOCALAPPDATA%\Programs\FENSAREN</c>.</summary>
    public static string InstallFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FENSAREN");

    /// <summary>The launcher's own state (settings, sign-in, caches, the kill switch):
    /// <c>%LOCALAPPDATA%\FENSAREN\Launcher</c>.</summary>
    public static string StateFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENSAREN", "Launcher");

    /// <summary>The daily launcher logs (<c>launcher-yyyyMMdd.log</c>), in the state folder.</summary>
    public static string LogsFolder => Path.Combine(StateFolder, "logs");

    /// <summary>The state folder (<see cref="StateFolder"/> when null) behind its own path guard,
    /// created when missing.</summary>
    public static GuardedFileSystem StateFileSystem(string? stateFolder = null) =>
        new(RootedPathGuard.ForStateFolder(stateFolder ?? StateFolder));
}
