using System.Text.Json;
using FENSAREN.Api.Contracts;
using FENSAREN.Bundle;
using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Launch;

namespace FENSAREN.Launcher.Play;

/// <summary>What Play ended with. LaunchLine is null unless a launch was actually attempted.</summary>
public sealed record PlayReport(
    string Root,
    Uri ApiBase,
    Guid LadderId,
    string LadderName,
    string SignedInAs,                   // username
    string LoginMethod,                  // "password" | "browser"
    GameBuild GameBuild,
    LoaderPinResult LoaderPin,
    string SignatureLine,                // exact launch signature - the "what did the player run?" artifact
    InstallResult Install,
    int VerifiedBeforePlay,
    IReadOnlyList<string> RegionIds,
    LaunchLine? LaunchLine,
    int GamePid,                         // 0 = Dofus not launched (e.g. -SkipDofus development runs)
    bool SessionDeleted,
    bool GameTokenRevoked)
{
    /// <summary>
    /// Files the play's loader-assets walk had to write this run. Empty on a no-op resync, so the /play
    /// response can report "nothing written" honestly rather than presenting the same ~4k files as freshly
    /// installed every time.
    /// </summary>
    public IReadOnlyList<string> LoaderFilesInstalled { get; init; } = Array.Empty<string>();

    /// <summary>
    /// What the play ended with, so the wide-vision tile reads right this session. /play kills and relaunches
    /// Dofus inside THIS call, so the post-session toggle state isn't knowable by the front-end; that's why
    /// it is carried here rather than re-detected. See VerifyReport.Widescreen.
    /// </summary>
    public WidescreenToggleState Widescreen { get; init; } = WidescreenToggleState.NotInstalled;
};

public sealed record VerifyReport(
    string Root,
    string SignedInAs,
    string LadderName,
    int BundleRevision,
    string? LoaderVersion,
    int FilesChecked,
    IReadOnlyList<string> Problems,
    /// <summary>What flipping widescreen on will DO this session (reversible), or why it can't (blocked).</summary>
    WidescreenToggleState Widescreen,
    /// <summary>
    /// Whether the install folder is writable. The riskiest first-play failure (an install dir the account
    /// can't write) used to stay invisible until the first /play died at sync; carrying it here lets the
    /// front-end tell the player BEFORE they've tapped PLAY - see FolderAccess and Probe.
    /// </summary>
    FolderAccessResult Access)
{
    /// <summary>True when verification produced no problems.</summary>
    public bool Ok => Problems.Count == 0;
}
