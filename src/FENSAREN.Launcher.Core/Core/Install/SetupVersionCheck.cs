using FENSAREN.Launcher.Core.Update;

namespace FENSAREN.Launcher.Core.Install;

/// <summary>Helpers the setup window needs to decide what it will and will not install.</summary>
public static class SetupVersionCheck
{
    /// <summary>
    /// Returns the installed launcher's <c>major.minor.build</c> when it is newer than the version
    /// the setup executable carries, or <see langword="null"/> when setup may install.
    /// </summary>
    public static string? NewerInstalled(string? installedFileVersion, string setupVersion)
    {
        ArgumentException.ThrowIfNullOrEmpty(setupVersion);
        // Returns null when the installed text does not parse or is not newer. A build part below
        // zero is printed as 0, so major.minor alone comes out as major.minor.0.
        return VersionText.TryParseCore(installedFileVersion, out var installed) &&
            LauncherUpdater.IsNewer(installedFileVersion, setupVersion)
                ? FormattableString.Invariant($"{installed.Major}.{installed.Minor}.{Math.Max(installed.Build, 0)}")
                : null;
    }
}
