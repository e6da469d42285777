/*
 * Categories carried by every LauncherRefusalException; for a failed API response the client uses
 * Auth on 401 or 403 and Api for any other status.
 */
namespace FENSAREN.Launcher;

public enum RefusalCode
{
    Usage,
    PathRefused,
    NotADryRunRoot,
    LiveActionInDryRun,
    BuildGate,
    LoaderPin,
    Bundle,
    Policy,
    Install,
    Config,
    Auth,
    Api,
    UnexpectedWrite,
    NoReleaseKey,
    Region,
    AlreadyRunning,
    NeedsAdmin,
    Update,
    Network,
}
