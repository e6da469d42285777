/*
 * Three states of the widescreen toggle: available, locked because the realm requires it, or not
 * installed.
 */
namespace FENSAREN.Launcher.Install;

public enum WidescreenToggleState
{
    Available,
    LockedRequiredByRealm,
    NotInstalled,
}
