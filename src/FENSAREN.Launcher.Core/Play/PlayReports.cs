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
    string SignedInAs,                   // display name
    string LoginMethod,                  // how the player signed in: saved sign-in or browser (PKCE)
    GameBuild GameBuild,
    LoaderPinResult LoaderPin,
    string SignatureLine,                // exact launch signature - the "what did the player run?" artifact
    InstallResult Install,
    int VerifiedBeforePlay,
    IReadOnlyList<string> RegionIds,
    LaunchLine? LaunchLine,
    int GamePid,                         // the started D2RLoader's process id
    bool SessionDeleted,
    bool GameTokenRevoked)
{
    /// <summary>
    /// Files the automatic D2RLoader install had to write this run. Empty when the pinned loader was
    /// already in place, so the report says "nothing written" honestly rather than presenting the same
    /// files as freshly installed every time.
    /// </summary>
    public IReadOnlyList<string> LoaderFilesInstalled { get; init; } = Array.Empty<string>();

    /// <summary>
    /// What the play ended with, so the widescreen option reads right this session. Play starts and
    /// waits for the game inside THIS call, so the toggle state is carried here rather than re-detected.
    /// See VerifyReport.Widescreen.
    /// </summary>
    public WidescreenToggleState Widescreen { get; init; } = WidescreenToggleState.NotInstalled;
};

/// <summary>
/// Ok looks only at Problems. An unwritable folder in Access, or a blocked widescreen state, leaves
/// Ok true unless verification also listed it as a problem. LoaderVersion may be null. The window
/// reads Access and Widescreen on their own, so a report can be Ok and still warn the player before
/// they press Play.
/// </summary>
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
    /// can't write) would stay invisible until the first Play failed at install; carrying it here lets the
    /// window tell the player BEFORE they've pressed PLAY - see FolderAccess and Probe.
    /// </summary>
    FolderAccessResult Access)
{
    /// <summary>True when verification produced no problems.</summary>
    public bool Ok => Problems.Count == 0;
}
