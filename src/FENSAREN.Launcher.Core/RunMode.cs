namespace FENSAREN.Launcher;

/// <summary>
/// Whether a run acts on a real game folder (<see cref="Live"/>) or on a fake one below the temp
/// folder (<see cref="DryRun"/>), where nothing is started.
/// </summary>
public sealed class RunMode
{
    /// <summary>
    /// Private, so Live and DryRun are the only instances, and comparing against them by reference
    /// is enough.
    /// </summary>
    private RunMode(bool isDryRun)
    {
        IsDryRun = isDryRun;
    }

    /// <summary>A real run: a real D2R folder, a real browser, a real start.</summary>
    public static RunMode Live { get; } = new(false);

    /// <summary>A dry run: a fake D2R folder below the temp folder, and no process is started.</summary>
    public static RunMode DryRun { get; } = new(true);

    /// <summary>True for <see cref="DryRun"/>.</summary>
    public bool IsDryRun { get; }
}
