namespace FENSAREN.Launcher.Launch;

/// <summary>The Play starter: starts D2RLoader and hands back the running game to wait on
/// (<see cref="LiveGameStarter"/>; a recording fake in tests).</summary>
public interface ILiveGameStarter : IGameStarter
{
    /// <summary>Starts the game from the launch line; throws when it cannot be started.</summary>
    IRunningGame Launch(LaunchLine line);

    /// <summary>True while D2R.exe or D2RLoader.exe runs from this game folder.</summary>
    bool IsGameRunning(string d2rRoot);
}
