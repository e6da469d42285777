namespace FENSAREN.Launcher.DryRun;

using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Launch;
using FENSAREN.Launcher.Safety;

/// <summary>
/// Everything the dry run did — the flow *and* the disk evidence.
/// </summary>
public sealed record DryRunReport(
    string Root,
    Uri ApiBase,
    Guid LadderId,
    string LadderName,
    string SignedInAs,
    string LoginMethod,
    GameBuild GameBuild,
    string BuildGate,
    LoaderPinResult LoaderPin,
    string SignatureLine,
    InstallResult Install,
    int VerifiedBeforePlay,
    DateTimeOffset GameTokenExpiresAtUtc,
    DateTimeOffset LaunchTicketExpiresAtUtc,
    bool GameTokenRevokedAfter,
    LaunchLine LaunchLine,
    IReadOnlyList<WrittenFile> Files,
    IReadOnlyList<FileWrite> Journal,
    int PreExistingFiles,
    int UnexpectedChanges);
