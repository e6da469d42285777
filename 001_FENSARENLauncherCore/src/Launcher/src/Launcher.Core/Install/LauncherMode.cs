namespace FENSAREN.Launcher.Core.Install;

/// <summary>
/// The launcher's invocation modes. The default is <see cref="Main"/>;
/// <see cref="Setup"/>, <see cref="Uninstall"/> and <see cref="UninstallRun"/> are explicit modes.
/// </summary>
public enum LauncherMode
{
    Main,
    Setup,
    Uninstall,
    UninstallRun,
}
