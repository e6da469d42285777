namespace FENSAREN.Launcher.Settings;

/// <summary>What the launcher remembers for this user (<see cref="LauncherSettingsStore"/>).</summary>
public sealed record LauncherSettings
{
    /// <summary>The realm's API address; null = <see cref="LauncherInfo.DefaultApiBase"/>
    /// (<see cref="LauncherChoices.ApiBase"/>).</summary>
    public string? ApiBase { get; init; }

    /// <summary>The D2R folder the player chose.</summary>
    public string? D2RRoot { get; init; }

    /// <summary>The ladder to play; null = the realm's live ladder.</summary>
    public Guid? LadderId { get; init; }

    /// <summary>The region the player picked; null = automatic.</summary>
    public string? RegionId { get; init; }

    /// <summary>The widescreen / ultrawide fix (on by default).</summary>
    public bool WidescreenFix { get; init; } = true;

    /// <summary>Whether setup has run to its end for this user.</summary>
    public bool InstallAnswered { get; init; }

    /// <summary>The self-update that failed last, for the back-off.</summary>
    public FailedUpdate? FailedUpdate { get; init; }
}
