using System.Net.Http;
using FENSAREN.Launcher.Auth;
using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Launch;
using FENSAREN.Launcher.Safety;
using FENSAREN.Bundle.Crypto;

namespace FENSAREN.Launcher.Play;

/// <summary>
/// Everything one Play click needs. Required dependencies cover the whole ordered flow and nothing else:
/// the API + the D2R install (<see cref="ApiBase"/>/<see cref="D2RRoot"/>), the saved session and the login
/// browser (<see cref="TokenStore"/>/<see cref="UserAgent"/>), and the step that spawns the client
/// (<see cref="Starter"/>). Everything else defaults. Init-only: take a shared baseline and change
/// a step with a <c>with</c> expression.
/// </summary>
public sealed record PlayOptions
{
    /// <summary>The FENSAREN API base URL. Required: the loader can only exist because the API built it.</summary>
    public required Uri ApiBase { get; init; }
    /// <summary>The installed D2R folder. Required: there is nothing to play without the base game.</summary>
    public required string D2RRoot { get; init; }

    /// <summary>The ladder to play; null = the API's featured ladder.</summary>
    public Guid? LadderId { get; init; }

    /// <summary>The ordered chain of regions to fall back to. Empty = every region the realm lists.</summary>
    public IReadOnlyList<string> RegionIds { get; init; } = Array.Empty<string>();

    /// <summary>The region the client opens on. Null = the first of <see cref="RegionIds"/>.</summary>
    public string? PreferredRegionId { get; init; }

    /// <summary>The FENSAREN overlay folder name</summary>
    public string ModName { get; init; } = "FENSARENLadder";

    /// <summary>Saved session lives and survives across Play clicks.</summary>
    public required ITokenStore TokenStore { get; init; }
    /// <summary>The login browser hand-off (a fake in tests).</summary>
    public required IAuthorizeUserAgent UserAgent { get; init; }
    /// <summary>The D2R-client spawn (<see cref="ILiveGameStarter"/>).</summary>
    public required ILiveGameStarter Starter { get; init; }
    /// <summary>Where progress strings land. A progress sink, never a gate.</summary>
    public IProgress<string>? Progress { get; init; }

    // --- Defaults (tests inject these next to the required dependencies) ---

    /// <summary>How the installed D2R build is read for the build gate
    /// (<see cref="IGameBuildProbe"/>); a fake in the flow tests.</summary>
    public IGameBuildProbe BuildProbe { get; init; } = D2RExeBuildProbe.Instance;
    /// <summary>Waiting on a captured login.</summary>
    public TimeSpan LoginTimeout { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>Prefer the archive when both are offered.</summary>
    public bool PreferArchive { get; init; }
    /// <summary>The per-user dev kill switch file.</summary>
    public string DevForbidFile { get; init; } = RootedPathGuard.DevForbidFile;
    /// <summary>Where download progress lands. A progress sink, never a gate; kept apart from
    /// <see cref="Progress"/> (strings) so consumers choose the shape.</summary>
    public IProgress<DownloadProgress>? DownloadProgress { get; init; }
    /// <summary>
    /// The widescreen decision ("Fix widescreen for your monitor"), decided before this Play.
    /// Default <b>on</b>.
    /// </summary>
    public bool WidescreenFix { get; init; } = true;

    // --- Test seams (internal) ---

    /// <summary>
    /// The launcher's own state folder. Null = the per-user default; the flow tests point it at a temp dir.
    /// </summary>
    internal string? StateFolder { get; init; }
    /// <summary>Handler override for the overlay/loader downloads (null = real network).</summary>
    internal HttpMessageHandler? LoaderDownloadHandler { get; init; }
    /// <summary>
    /// The client-root folder write probe (the flow tests inject controlled answers).
    /// </summary>
    internal Func<string, FolderAccessResult>? FolderProbe { get; init; }
    /// <summary>Elevated-run check for the launch gate.</summary>
    internal Func<bool>? IsElevated { get; init; }
    /// <summary>The client-trust key store override, injected by the flow test.</summary>
    internal TrustedKeyStore? TrustOverride { get; init; }

    /// <summary>
    /// The single-flight mutex this flow takes. Default <c>Local\FENSAREN.Launcher.Play</c>; the flow tests use a
    /// private name so two of them racing don't cross-block through the live Play flow's lock.
    /// </summary>
    internal string? PlayLockName { get; init; } = PlayPipeline.DefaultPlayLockName;
}
