namespace FENSAREN.Launcher.Install;

using FENSAREN.Api.Contracts;
using FENSAREN.Bundle.Verification;

/// <summary>What a verified install left on disk.</summary>
public sealed record InstallResult(
    VerifiedBundle Bundle,
    LadderBundleResponse Descriptor,
    ModLayout Layout,
    string Transport,
    int FilesWritten,
    int FilesAlreadyInstalled,
    IReadOnlyDictionary<string, byte[]> SignedManagedSources,
    IReadOnlyDictionary<string, byte[]> ManagedOutputs,
    IReadOnlyList<string> KeptExtensions,
    ExtensionOutcome Extensions,
    IReadOnlyList<ParkedFile> Parked)
{
    /// <summary>Optional files switched off this run.</summary>
    public IReadOnlyList<string> SwitchedOff { get; init; } = [];

    /// <summary>Optional files switched back on this run.</summary>
    public IReadOnlyList<string> Restored { get; init; } = [];
}

/// <summary>
/// Install-time choices. Defaults give the defining flow: mod name FENSARENLadder, sideload release
/// files rather than fetch an archive, and no optional extensions selected.
/// </summary>
public sealed record InstallOptions
{
    /// <summary>Mod folder name; the defining flow uses FENSARENLadder.</summary>
    public string ModName { get; init; } = "FENSARENLadder";

    /// <summary>True to fetch the archived zip; false to sideload release files.</summary>
    public bool PreferArchive { get; init; }

    /// <summary>The optional extensions the player chose.</summary>
    public ISet<Guid> SelectedOptionalExtensions { get; init; } = new HashSet<Guid>();

    /// <summary>Rewrites every signed file, even where the disk copy already matches.</summary>
    public bool ForceAll { get; init; }

    /// <summary>Optional installed files the player switched off; empty installs everything.</summary>
    public ISet<string> SwitchedOffOptionalFiles { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
