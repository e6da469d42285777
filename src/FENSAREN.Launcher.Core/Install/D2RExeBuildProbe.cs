using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.Install;

/// <summary>Reads the installed D2R build; injectable through <c>PlayOptions.BuildProbe</c>.</summary>
public interface IGameBuildProbe
{
    GameBuild Read(GuardedFileSystem fs, RunMode mode);
}

/// <summary>
/// The launcher's build probe: D2R.exe's version resource, or in a dry run the fake root's
/// <see cref="GameBuildProbe.FakeMarkerFile"/> (<see cref="GameBuildProbe.Read"/>).
/// </summary>
public sealed class D2RExeBuildProbe : IGameBuildProbe
{
    /// <summary>
    /// The constructor is private, so this is the only instance.
    /// </summary>
    public static D2RExeBuildProbe Instance { get; } = new();

    private D2RExeBuildProbe()
    {
    }

    /// <summary>
    /// Stateless; all the work is done by GameBuildProbe.Read.
    /// </summary>
    public GameBuild Read(GuardedFileSystem fs, RunMode mode) => GameBuildProbe.Read(fs, mode);
}
