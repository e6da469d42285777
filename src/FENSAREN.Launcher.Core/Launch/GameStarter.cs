namespace FENSAREN.Launcher.Launch;

/// <summary>The running game started by <see cref="LiveGameStarter"/>.</summary>
public interface IRunningGame : IDisposable
{
    int Pid { get; }

    /// <summary>Completes when the game is gone: neither the started process, nor a process
    /// in its Job, nor D2R.exe/D2RLoader.exe from the folder has run for several
    /// consecutive polls of PollInterval.</summary>
    Task WaitForExitAsync(CancellationToken ct);

    /// <summary>How the end of the game is watched, for diagnostics.</summary>
    string Watching { get; }
}

/// <summary>The step that opens D2RLoader.</summary>
public interface IGameStarter
{
    /// <summary>Fire-and-forget (tests, dry run): detached, does not wait.</summary>
    void Start(LaunchLine line);
}

/// <summary>Dry-run starter: records the line it was asked to start and starts nothing.</summary>
public sealed class DryRunGameStarter : IGameStarter
{
    public LaunchLine? Line { get; private set; }

    public void Start(LaunchLine line) => Line = line;
}
