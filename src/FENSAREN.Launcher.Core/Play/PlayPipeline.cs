using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FENSAREN.Bundle;
using FENSAREN.Bundle.Crypto;
using FENSAREN.Bundle.Model;
using FENSAREN.Launcher.Api;
using FENSAREN.Launcher.Auth;
using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Launch;
using FENSAREN.Launcher.Safety;
using FENSAREN.Launcher.Settings;
using FENSAREN.Api.Contracts;

namespace FENSAREN.Launcher.Play;

/// <summary>
/// The steps of <c>Play</c>: sign-in, read the signed policy and bundle, install what the loader
/// needs (or check it), start the loader, delete <c>session.toml</c>.
/// </summary>
public sealed partial class PlayPipeline
{
    /// <summary>Name of the mutex that allows only one Play at a time.</summary>
    public const string DefaultPlayLockName = "Local\\FENSAREN.Launcher.Play";

    /// <summary>Where the loader's configuration lives, relative to the D2R folder.</summary>
    public const string D2RLoaderTomlPath = "d2rloader/config/d2rloader.toml";

    /// <summary>Read by d2rloader after startup; deleted as soon as the game ended, and immediately if
    /// the game did not start.</summary>
    public const string SessionPath = "fensaren-secrets/session.toml";

    private readonly PlayOptions _options;
    private readonly HttpClient _apiHttp;
    private readonly TimeProvider _time;

    public PlayPipeline(PlayOptions options, HttpClient apiHttp, TimeProvider time)
    {
        _options = options;
        _apiHttp = apiHttp;
        _time = time;
    }

    /// <summary>
    /// With no Progress sink, log lines are dropped.
    /// </summary>
    private void Log(string line) => _options.Progress?.Report(line);

    public async Task<PlayReport> RunAsync(CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(_options, "options");
        // The name is validated before the lock, so a bad name is refused without blocking another
        // Play.
        LauncherInfo.ValidateInstallModName(_options.ModName);

        // The lock is held until the game ends, because this using spans StartAndWaitAsync.
        using var playLock = AcquirePlayLock(
            "Another Play is already running (a game started by the FENSAREN launcher has not ended yet).");
        // Local checks run before any network or browser step.
        var (fs, build) = CheckLocal(_options.D2RRoot, _options.DevForbidFile, _options.BuildProbe, _options.Starter,
            AccessProbe, ElevatedProbe);
        Log($"[root] D2R folder {fs.Root}; every write is checked by the D2R path guard");

        var api = new LauncherApiClient(_apiHttp);
        // The live store is created and disposed here. An injected override belongs to the caller
        // and is never disposed.
        TrustedKeyStore? ownedTrust = _options.TrustOverride is null ? LauncherTrust.CreateLive() : null;
        var trust = _options.TrustOverride ?? ownedTrust!;
        try
        {
            Log($"[api] {api.ApiBase} (trusted bundle keys: {string.Join(", ", trust.KeyIds.Order(StringComparer.Ordinal))}); D2R {build.FileVersion}");
            using var downloader = new LoaderDownloader(_options.LoaderDownloadHandler);
            var prepared = await PrepareAsync(Request(fs, api, trust, downloader), ct);

            // This runs inside the try, so the trust store stays alive until the game has ended.
            return await StartAndWaitAsync(fs, api, prepared, ct);
        }
        finally
        {
            // Disposed even when preparing, starting or waiting throws.
            ownedTrust?.Dispose();
        }
    }

    /// <summary>Checks without starting anything: signed sign-in, signed policy and bundle, and the
    /// installed tree against the signed manifest; neither D2R nor the loader is started and
    /// session.toml is left alone.</summary>
    public async Task<VerifyReport> VerifyAsync(CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(_options, "options");
        LauncherInfo.ValidateInstallModName(_options.ModName);
        using var playLock = AcquirePlayLock(
            "A Play is running (a game started by the FENSAREN launcher has not ended yet). Verify the files after the game ends.");
        // This uses OpenRoot, not CheckLocal, so a read-only folder or a running game does not
        // stop Verify. Write access is only reported.
        var (fs, build) = OpenRoot(_options.D2RRoot, _options.DevForbidFile, _options.BuildProbe);
        var access = AccessProbe(fs.Root);
        Log($"[verify] D2R folder {fs.Root} (D2R {build.FileVersion}); {(access.IsWritable ? "writable" : access.Access + ": " + access.Detail)}");

        var api = new LauncherApiClient(_apiHttp);
        TrustedKeyStore? ownedTrust = _options.TrustOverride is null ? LauncherTrust.CreateLive() : null;
        var trust = _options.TrustOverride ?? ownedTrust!;
        try
        {
            // No downloader is passed, so AutoLoader stays null and Verify installs nothing.
            var (session, method, policy, policyVersion, descriptor) = await SignInAndPolicyAsync(
                Request(fs, api, trust, null), ct);

            // The same checks as Play, but none of them ends in a start or a deletion. Every check
            // runs on its own, so a single failure does not hide the others.
            var problems = new List<string>();
            // Each check runs through Try, so a refusal adds a problem and the next check still
            // runs.
            Try(problems, () => BuildGateCheck.Require(descriptor.Compatibility.SupportedGameVersion, build));
            string? loaderVersion = null;
            Try(problems, () => loaderVersion = LoaderPinCheck.Verify(fs, policy.RequiredD2RLoader,
                ToBundle(descriptor.Compatibility)).Version);
            var installer = new BundleInstaller(api, trust, fs, _time);
            // This is outside Try, so a manifest that cannot be fetched or verified aborts Verify
            // instead of becoming a problem.
            var fetched = await installer.FetchVerifiedManifestAsync(policy, session.AccessToken, _options.PreferArchive,
                LauncherPaths.StateFileSystem(_options.StateFolder), ct);
            var manifest = fetched.Manifest;
            var layout = new ModLayout(manifest.ModName, _options.ModName);
            var widescreen = WidescreenOption.State(manifest, policy.AllowedExtensions);
            var switchedOff = BundleInstaller.SwitchedOffPaths(
                manifest, layout, WidescreenOption.SwitchedOffFiles(_options.WidescreenFix), policy.AllowedExtensions);
            var (verified, tamperProblems) = BundleInstaller.InspectInstalledTree(
                fs, layout, manifest, policy.AllowedExtensions, [.. switchedOff]);
            problems.AddRange(tamperProblems);

            foreach (var problem in problems)
            {
                Log($"[verify] PROBLEM: {problem}");
            }

            Log(problems.Count == 0
                ? $"[verify] OK: D2R {build.FileVersion}, D2RLoader {loaderVersion}, {verified} signed file(s) of bundle revision {manifest.Revision} match; nothing else in {layout.ModFolder}"
                : $"[verify] {problems.Count} problem(s); \"Re-download files\" installs D2RLoader and every signed file again");

            return new VerifyReport(fs.Root, session.DisplayName, policy.Name, manifest.Revision,
                loaderVersion, verified, problems, widescreen, access);
        }
        finally
        {
            ownedTrust?.Dispose();
        }
    }

    /// <summary>
    /// Installs the pinned D2RLoader when it is missing and re-downloads every signed file, without
    /// starting the game. It goes through the same signed policy, the same trust keys and the same
    /// hash checks as Play.
    /// </summary>
    public async Task<RepairReport> RepairAsync(CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(_options, "options");
        LauncherInfo.ValidateInstallModName(_options.ModName);
        using var playLock = AcquirePlayLock(
            "A Play is running (a game started by the FENSAREN launcher has not ended yet). Re-download the files after the game ends.");
        // Repair writes files, so it takes the full local checks, unlike Verify.
        var (fs, build) = CheckLocal(_options.D2RRoot, _options.DevForbidFile, _options.BuildProbe, _options.Starter,
            AccessProbe, ElevatedProbe);
        Log($"[repair] D2R folder {fs.Root} (D2R {build.FileVersion}); every signed file is written again");

        var api = new LauncherApiClient(_apiHttp);
        TrustedKeyStore? ownedTrust = _options.TrustOverride is null ? LauncherTrust.CreateLive() : null;
        var trust = _options.TrustOverride ?? ownedTrust!;
        try
        {
            using var downloader = new LoaderDownloader(_options.LoaderDownloadHandler);
            var request = Request(fs, api, trust, downloader);
            var (session, method, policy, policyVersion, descriptor) = await SignInAndPolicyAsync(request, ct);

            BuildGateCheck.Require(descriptor.Compatibility.SupportedGameVersion, build);
            RequireLauncherVersion(descriptor.Compatibility.MinimumLauncherVersion);
            LoaderPinCheck.RequireCompatible(policy.RequiredD2RLoader, ToBundle(descriptor.Compatibility));

            // AutoLoader is non-null here because a downloader was passed to Request.
            var loader = await request.AutoLoader!.EnsureAsync(fs, policy.RequiredD2RLoader,
                Log, _options.DownloadProgress, ct);
            var pin = LoaderPinCheck.Verify(fs, policy.RequiredD2RLoader, ToBundle(descriptor.Compatibility));
            var installer = new BundleInstaller(api, trust, fs, _time);
            // ForceAll writes every signed file again, even those already in place.
            var installed = await installer.InstallAsync(policy, session.AccessToken, new InstallOptions
            {
                ModName = _options.ModName,
                PreferArchive = _options.PreferArchive,
                ForceAll = true,
                SwitchedOffOptionalFiles = WidescreenOption.SwitchedOffFiles(_options.WidescreenFix),
            }, ct);
            var bundle = installed.Bundle.Manifest;
            // Re-checked against the manifest that was actually installed, not assumed from the descriptor.
            BuildGateCheck.Require(bundle.Compatibility.SupportedGameVersion, build);
            // The result is discarded. Only a refusal matters here.
            LoaderPinCheck.Verify(fs, policy.RequiredD2RLoader, bundle.Compatibility);
            LogParked(Log, installed);
            // Leftover problems are logged and returned, not thrown, so the report still comes
            // back.
            var (verified, residual) = BundleInstaller.InspectInstalledTree(
                fs, installed.Layout, bundle, policy.AllowedExtensions, installed.SwitchedOff);
            foreach (var problem in residual)
            {
                Log($"[repair] PROBLEM: {problem}");
            }

            Log($"[repair] bundle revision {bundle.Revision}: {installed.FilesWritten} file(s) written again via {installed.Transport}; {verified} checked"
                + (residual.Count == 0 ? "; everything matches" : $"; {residual.Count} problem(s) left"));

            return new RepairReport(fs.Root, session.DisplayName, policy.Name, bundle.Revision, pin.Version,
                loader.FilesWritten, installed.FilesWritten, verified, residual,
                WidescreenOption.State(bundle, policy.AllowedExtensions));
        }
        finally
        {
            ownedTrust?.Dispose();
        }
    }

    /// <summary>
    /// Sign-in and signed policy only: the bundle descriptor behind the widescreen toggle, without
    /// installing or starting anything.
    /// </summary>
    public async Task<WidescreenToggleState> WidescreenStateAsync(CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(_options, "options");
        // No Play lock is taken, so this can run while a game started by Play is still up.
        var (fs, _) = OpenRoot(_options.D2RRoot, _options.DevForbidFile, _options.BuildProbe);
        var api = new LauncherApiClient(_apiHttp);
        TrustedKeyStore? ownedTrust = _options.TrustOverride is null ? LauncherTrust.CreateLive() : null;
        var trust = _options.TrustOverride ?? ownedTrust!;
        try
        {
            var signed = await SignInAndPolicyAsync(Request(fs, api, trust, null), ct);
            return WidescreenOption.State(signed.Descriptor, signed.Policy.AllowedExtensions);
        }
        finally
        {
            ownedTrust?.Dispose();
        }
    }

    // -------------------------------------------------------------- local checks

    private Func<string, FolderAccessResult> AccessProbe =>
        _options.FolderProbe ?? (root => FolderAccess.Probe(root, _options.DevForbidFile));

    private Func<bool> ElevatedProbe => _options.IsElevated ?? FolderAccess.IsElevated;

    /// <summary>One Play at a time; a second one is refused instead of starting halfway.</summary>
    private Mutex AcquirePlayLock(string busyMessage)
    {
        // createdNew is false when a mutex of this name is already open anywhere in the session
        // (Local\). It is never waited on, so a second Play is refused at once. Keeping this
        // handle open is the lock, and disposing it ends the lock.
        var mutex = new Mutex(false, _options.PlayLockName, out var createdNew);
        if (!createdNew)
        {
            // The handle is closed before refusing, so it does not keep the name alive.
            mutex.Dispose();
            throw new LauncherRefusalException(RefusalCode.AlreadyRunning, busyMessage);
        }

        return mutex;
    }

    /// <summary>The request shared by every command: same root, same API, same trust keys, same
    /// defined settings.</summary>
    private PrepareRequest Request(
        GuardedFileSystem fs, LauncherApiClient api, TrustedKeyStore trust, LoaderDownloader? downloader) => new(
            fs,
            RunMode.Live,
            api,
            trust,
            _options.TokenStore,
            _options.UserAgent,
            _time,
            _options.LadderId,
            _options.ModName,
            _options.RegionIds,
            _options.PreferredRegionId,
            _options.PreferArchive,
            _options.LoginTimeout,
            _options.BuildProbe,
            Log)
        {
            AutoLoader = downloader is null ? null : new LoaderAutoInstaller(downloader, LauncherPaths.StateFileSystem(_options.StateFolder)),
            DownloadProgress = _options.DownloadProgress,
            WidescreenFix = _options.WidescreenFix,
        };

    /// <summary>Refusal-coded checks collect their message; any other error still aborts the command.</summary>
    private static void Try(List<string> problems, Action check)
    {
        try
        {
            check();
        }
        catch (LauncherRefusalException refusal)
        {
            // Only LauncherRefusalException becomes a problem. Any other exception propagates and
            // aborts the command.
            problems.Add(refusal.Message);
        }
    }

    /// <summary>
    /// The local checks: D2R folder (configured, a real game root), write access, and no game already
    /// running from it — all before the browser and the network.
    /// </summary>
    /// <remarks>
    /// This overload reads the real admin and permission state; tests call
    /// <see cref="CheckLocal(string, string?, IGameBuildProbe, ILiveGameStarter, Func{string, FolderAccessResult}, Func{bool})"/>
    /// with their own probes.
    /// </remarks>
    public static (GuardedFileSystem Fs, GameBuild Build) CheckLocal(
        string? d2rRoot, string? devForbidFile, IGameBuildProbe probe, ILiveGameStarter starter) =>
        CheckLocal(d2rRoot, devForbidFile, probe, starter,
            root => FolderAccess.Probe(root, devForbidFile), FolderAccess.IsElevated);

    /// <param name="accessProbe">The <see cref="FENSAREN.Launcher.Install.FolderAccess.Probe"/> result for the
    /// D2R folder, injectable for tests.</param>
    /// <param name="isElevated">The launcher's elevation, injectable like the starter.</param>
    public static (GuardedFileSystem Fs, GameBuild Build) CheckLocal(
        string? d2rRoot, string? devForbidFile, IGameBuildProbe probe, ILiveGameStarter starter,
        Func<string, FolderAccessResult> accessProbe, Func<bool> isElevated)
    {
        // Checked up front, because they are first called only after the root is opened.
        ArgumentNullException.ThrowIfNull(starter);
        ArgumentNullException.ThrowIfNull(accessProbe);
        ArgumentNullException.ThrowIfNull(isElevated);
        var (fs, build) = OpenRoot(d2rRoot, devForbidFile, probe);
        // Access first, from the folder itself; then whether a game is already running from it.
        FolderAccess.RequireWritable(fs.Root, accessProbe(fs.Root), isElevated());
        if (starter.IsGameRunning(fs.Root))
        {
            throw new LauncherRefusalException(RefusalCode.AlreadyRunning,
                "Diablo II: Resurrected from " + fs.Root + " is already running. Close it, then press Play.");
        }

        return (fs, build);
    }

    /// <summary>Checks the configured D2R folder, opens it behind the path guard and reads the game
    /// build from it.</summary>
    public static (GuardedFileSystem Fs, GameBuild Build) OpenRoot(string? d2rRoot, string? devForbidFile, IGameBuildProbe probe)
    {
        ArgumentNullException.ThrowIfNull(probe);
        var rootProblem = LauncherChoices.CheckD2RFolder(d2rRoot);
        if (rootProblem is not null)
        {
            // A missing or unusable folder is refused with the BuildGate code, before the path
            // guard is created.
            throw new LauncherRefusalException(RefusalCode.BuildGate, rootProblem);
        }

        var fs = new GuardedFileSystem(RootedPathGuard.ForD2RRoot(d2rRoot!, RunMode.Live, devForbidFile));
        // The build is always read in Live mode here.
        var build = probe.Read(fs, RunMode.Live);

        return (fs, build);
    }

    // -------------------------------------------------------------- start and clean-up

    /// <summary>
    /// Start D2RLoader, then delete fensaren-secrets/session.toml once the game ended. If the game does not
    /// start, session.toml and the game token are cleaned up immediately.
    /// </summary>
    private async Task<PlayReport> StartAndWaitAsync(GuardedFileSystem fs, LauncherApiClient api, Prepared prepared, CancellationToken ct)
    {
        IRunningGame? game;
        try
        {
            // A failed launch, other than a cancellation, cleans up session.toml and the token,
            // then refuses with Install. A cancellation propagates and skips the cleanup.
            game = _options.Starter.Launch(prepared.Line);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The cleanup takes no ct, so it runs fully even if the run is being cancelled.
            var (deleted, revoked) = await CleanUpAsync(fs, api, prepared.GameToken.AccessToken);
            Log($"[session] the game did not start; session.toml {(deleted ? "deleted" : "NOT deleted")}, game token {(revoked ? "revoked" : "NOT revoked")}");

            throw new LauncherRefusalException(RefusalCode.Install, "The game could not be started: " + ex.Message, ex);
        }

        using (game)
        {
            Log($"[launch] started {prepared.Line.Short} (process {game.Pid}; {game.Watching}) in {fs.Root}; waiting for the game to end");
            try
            {
                await game.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // The game keeps running; session.toml and the game token stay so the running game can
                // still log in.
                Log("[launch] the launcher stopped waiting; the game keeps running. session.toml stays until the next Play.");
                // The cancellation is rethrown, so the caller sees it. No PlayReport is built.
                throw;
            }

            var (deleted, revoked) = await CleanUpAsync(fs, api, prepared.GameToken.AccessToken);
            Log($"[session] the game ended; {SessionPath} {(deleted ? "deleted" : "NOT deleted")}; game token {(revoked ? "revoked" : "NOT revoked (it expires by itself)")}");

            return new PlayReport(
                fs.Root,
                api.ApiBase,
                prepared.Policy.Id,
                prepared.Policy.Name,
                prepared.Session.DisplayName,
                prepared.LoginMethod,
                prepared.Build,
                prepared.Pin,
                prepared.SignatureLine,
                prepared.Installed,
                prepared.Verified,
                prepared.RegionIds,
                prepared.Line,
                game.Pid,
                deleted,
                revoked)
            {
                LoaderFilesInstalled = prepared.LoaderFilesInstalled,
                Widescreen = prepared.Widescreen,
            };
        }
    }

    /// <summary>
    /// Deletes fensaren-secrets/session.toml and revokes the game token. A file that cannot be deleted must
    /// not fail the finished run, so the failure is logged instead. Revoking the game token is best
    /// effort as well: it expires by itself.
    /// </summary>
    private async Task<(bool SecretsDeleted, bool GameTokenRevoked)> CleanUpAsync(GuardedFileSystem fs, LauncherApiClient api, string gameToken)
    {
        var deleted = false;
        try
        {
            fs.DeleteFile(SessionPath);
            // Checked afterwards rather than assumed from the call.
            deleted = !File.Exists(fs.PathOf(SessionPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or LauncherRefusalException)
        {
            Log($"[session] session.toml could not be deleted: {ex.Message}");
        }

        var revoked = false;
        try
        {
            // Not tied to the run's token. After 20 seconds, the OperationCanceledException below
            // counts as not revoked.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await api.RevokeGameTokenAsync(gameToken, timeout.Token);
            revoked = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or LauncherRefusalException or OperationCanceledException)
        {
            Log($"[session] the game token could not be revoked (it expires by itself): {ex.Message}");
        }

        return (deleted, revoked);
    }

    /// <summary>
    /// Sign-in (the saved one first, the browser otherwise) and the signed client policy of the chosen
    /// ladder with its active bundle.
    /// </summary>
    internal static async Task<SignedPolicy> SignInAndPolicyAsync(PrepareRequest r, CancellationToken ct)
    {
        var (api, log) = (r.Api, r.Log);
        // Only the DPAPI store shows its path. Other stores show their type name.
        var storeName = r.Store is DpapiTokenStore d ? "DPAPI, " + d.RelativePath : r.Store.GetType().Name;
        var login = new LoginService(api, r.Store, r.Time);
        // Null means there is no usable saved sign-in, so the browser is used.
        var session = await login.ResumeAsync(ct);
        var method = "saved sign-in (" + storeName + ")";
        if (session is null)
        {
            log("[login] no saved sign-in; opening the sign-in page (" + r.Agent.Description + ")");
            session = await login.LoginAsync(r.Agent, r.LoginTimeout, ct);
            method = "PKCE S256 + loopback 127.0.0.1 redirect, " + r.Agent.Description + "; tokens saved (" + storeName + ")";
        }

        log($"[login] signed in as {session.DisplayName} ({method})");

        Guid ladderId;
        LadderResponse policy;
        string? policyVersion;
        LadderBundleResponse descriptor;
        try
        {
            // A null LadderId picks the single live ladder, or is refused.
            ladderId = r.LadderId ?? await PickLadderAsync(api, session.AccessToken, ct);

            (policy, policyVersion) = await api.ClientPolicyAsync(ladderId, session.AccessToken, ct);
        }
        catch (LauncherRefusalException refusal) when (refusal.Code == RefusalCode.Auth && method.StartsWith("saved", StringComparison.Ordinal))
        {
            // A saved sign-in the API refuses (revoked elsewhere, say) is retried fresh — one
            // renewal, one browser sign-in.
            log("[login] the saved sign-in was refused by the API; refreshing it or signing in again");
            // One refresh, then at most one browser sign-in. A second Auth refusal propagates. The
            // filter lets only a saved sign-in be retried, never a browser one.
            session = await login.RefreshNowAsync(ct);
            if (session is null)
            {
                session = await login.LoginAsync(r.Agent, r.LoginTimeout, ct);
                method = "PKCE S256 + loopback 127.0.0.1 redirect, " + r.Agent.Description + " (the saved sign-in was refused); tokens saved (" + storeName + ")";
            }
            else
            {
                method = "saved sign-in, refreshed after the API refused its access token (" + storeName + ")";
            }

            log($"[login] signed in as {session.DisplayName} ({method})");

            ladderId = r.LadderId ?? await PickLadderAsync(api, session.AccessToken, ct);

            (policy, policyVersion) = await api.ClientPolicyAsync(ladderId, session.AccessToken, ct);
        }

        // Refuses an answer for a different ladder than the one asked for.
        if (policy.Id != ladderId)
        {
            throw new LauncherRefusalException(RefusalCode.Api,
                $"The API answered the client policy of ladder {ladderId} with ladder {policy.Id}.");
        }

        // A ladder without an active bundle has nothing to install, so it is refused.
        descriptor = policy.ActiveBundle ?? throw new LauncherRefusalException(RefusalCode.Bundle,
            $"Ladder {policy.Name} has no active bundle.");
        log($"[policy] ladder {policy.Name} ({policy.Id}), policy version {policyVersion ?? "(none)"}, bundle revision {descriptor.Revision}, {policy.AllowedExtensions.Count} approved extension(s)");

        return new SignedPolicy(session, method, policy, policyVersion, descriptor);
    }

    private static void LogParked(Action<string> log, InstallResult installed)
    {
        log($"[policy] extensions approved: {Names(installed.Extensions.Approved)}; parked unapproved: {Names(installed.Extensions.ParkedUnapproved)}; parked unselected: {Names(installed.Extensions.ParkedUnselected)}");
        foreach (var parked in installed.Parked)
        {
            log($"[policy] parked {parked.From} -> {parked.To} ({parked.Reason})");
        }

        foreach (var restored in installed.Restored)
        {
            log($"[policy] restored {restored} from fensaren-parked (switched on again)");
        }
    }

    /// <summary>
    /// Which regions the game is sent to: the preferred one when it is available, otherwise every
    /// available one. Returns at most 32 ids.
    /// </summary>
    public static IReadOnlyList<string> ChooseRegions(IReadOnlyList<LobbyRegionResponse> regions, string? preferred)
    {
        ArgumentNullException.ThrowIfNull(regions);
        // Available ids keep the order the realm listed them in.
        var available = regions.Where(r => r.Available).Select(r => r.Id).ToList();
        // The preferred region is returned alone, only when it is available. Otherwise it is
        // ignored.
        if (preferred is not null && available.Contains(preferred, StringComparer.Ordinal))
        {
            return [preferred];
        }

        // Different messages for a realm listing no region and one whose regions are all offline.
        if (available.Count <= 0)
        {
            throw new LauncherRefusalException(RefusalCode.Region, regions.Count == 0
                ? "No FENSAREN server is online (the realm lists no region)."
                : "No FENSAREN server is online (regions: " + string.Join(", ", regions.Select(r => r.Id))
                    + "; none has a server right now). Try again in a minute.");
        }

        // For example, 40 available regions and no usable preference give the first 32.
        return available.Take(32).ToList();
    }

    /// <summary>Delete that never fails — cleanup after a refusal, when the root may not even exist.</summary>
    private static void TryDelete(GuardedFileSystem fs, string relative)
    {
        try
        {
            fs.DeleteFile(relative);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or LauncherRefusalException)
        {
        }
    }

    public static async Task<Guid> PickLadderAsync(LauncherApiClient api, string accessToken, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(api);
        var schedule = await api.ScheduleAsync(accessToken, ct);
        var live = schedule.Ladders.Where(l => l.IsLive).ToList();
        // Zero, or two or more, live ladders are refused with every ladder listed, so one can be
        // passed with --ladder.
        if (live.Count != 1)
        {
            throw new LauncherRefusalException(RefusalCode.Usage,
                $"{live.Count} live ladders; pick one with --ladder: "
                + string.Join(", ", schedule.Ladders.Select(l => $"{l.Name}={l.Id}" + (l.IsLive ? "" : " (not live)"))));
        }

        return live[0].Id;
    }

    /// <summary>
    /// The launcher must reach the bundle's minimum version, both sides read through
    /// <see cref="VersionText.TryParseCore"/>; a version that cannot be read is refused as well.
    /// </summary>
    internal static void RequireLauncherVersion(string minimumLauncherVersion)
    {
        // An unreadable version on either side counts as too old.
        if (!VersionText.TryParseCore(minimumLauncherVersion, out var minimum)
            || !VersionText.TryParseCore(LauncherInfo.Version, out var current) || current < minimum)
        {
            throw new LauncherRefusalException(RefusalCode.Bundle,
                $"This bundle needs launcher {minimumLauncherVersion}; this is {LauncherInfo.Version}.");
        }
    }

    /// <summary>Converts the API's compatibility record into the bundle model the pin checks read.</summary>
    private static BundleCompatibility ToBundle(LadderBundleCompatibility c) => new(
        c.MinimumLauncherVersion,
        c.RequiredD2RLoaderVersion,
        c.RequiredD2RLoaderSha256,
        c.RequiredD2RCoreSha256,
        c.RequiredModVersion,
        c.SupportedGameVersion);

    /// <summary>
    /// An empty list is shown as "(none)", never as an empty string.
    /// </summary>
    private static string Names(IReadOnlyList<string> names) => names.Count == 0 ? "(none)" : string.Join(", ", names);

    /// <summary>One-line refusal or error for display.</summary>
    public static string Describe(Exception ex) => ex switch
    {
        LauncherRefusalException refusal => $"REFUSED ({refusal.Code}): {refusal.Message}",
        HttpRequestException http => "REFUSED (Api): the realm could not be reached: " + http.Message,
        BundleException blocked => "REFUSED (Bundle): " + blocked.Message,
        _ => "ERROR (" + ex.GetType().Name + "): " + ex.Message,
    };

    /// <summary>
    /// The WidescreenFix default of true applies only where Request does not set it, and Request
    /// always copies it from the options.
    /// </summary>
    internal sealed record PrepareRequest(
        GuardedFileSystem Fs,
        RunMode Mode,
        LauncherApiClient Api,
        TrustedKeyStore Trust,
        ITokenStore Store,
        IAuthorizeUserAgent Agent,
        TimeProvider Time,
        Guid? LadderId,
        string? ModName,
        IReadOnlyList<string> RegionIds,
        string? PreferredRegionId,
        bool PreferArchive,
        TimeSpan LoginTimeout,
        IGameBuildProbe Probe,
        Action<string> Log)
    {
        /// <summary>Whether the widescreen fix ships.</summary>
        public bool WidescreenFix { get; init; } = true;

        /// <summary>The automatic loader install; populated only where files may be installed
        /// (never for <c>Verify</c>, which repairs nothing).</summary>
        public LoaderAutoInstaller? AutoLoader { get; init; }

        public IProgress<DownloadProgress>? DownloadProgress { get; init; }
    }

    internal sealed record SignedPolicy(
        StoredSession Session,
        string LoginMethod,
        LadderResponse Policy,
        string? PolicyVersion,
        LadderBundleResponse Descriptor);

    /// <param name="LoaderFilesInstalled">Files written by the automatic D2RLoader install, relative to
    /// the D2R folder.</param>
    /// <param name="Widescreen">Whether the widescreen fix is enabled for this launch, and how much of it
    /// ships.</param>
    internal sealed record Prepared(
        StoredSession Session,
        string LoginMethod,
        LadderResponse Policy,
        LadderBundleResponse Descriptor,
        GameBuild Build,
        LoaderPinResult Pin,
        string SignatureLine,
        InstallResult Installed,
        Dictionary<string, byte[]> ExpectedManaged,
        int Verified,
        IReadOnlyList<string> RegionIds,
        GameTokenResponse GameToken,
        LaunchTicketResponse Ticket,
        LaunchLine Line,
        IReadOnlyList<string> LoaderFilesInstalled,
        WidescreenToggleState Widescreen);
}
