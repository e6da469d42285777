/*
 * Runs the launcher's play, verify, repair, loader-pin and dry-run paths end to end against one
 * realm process, which all tests of the class share through the Realm fixture. Each test works in
 * its own temp folder and builds either a fake game root for the dry run or a game folder holding
 * a copied game executable for live play. LiveOptions gives every live run an in-memory token
 * store, a probe that reports the folder writable, a trust store holding only the realm's key and
 * a unique play-lock name. RecordingStarter keeps the launch line and session.toml instead of
 * running a game, and hands back a game that has already ended.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using FENSAREN.Api.Contracts;
using FENSAREN.Bundle.Crypto;
using FENSAREN.Bundle.Model;
using FENSAREN.Launcher;
using FENSAREN.Launcher.Api;
using FENSAREN.Launcher.Auth;
using FENSAREN.Launcher.DryRun;
using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Launch;
using FENSAREN.Launcher.Play;
using FENSAREN.Launcher.Safety;
using Xunit;

namespace FENSAREN.Tests.Play;

/// <summary>Play, Verify, Re-download, the D2RLoader install and the dry run against the stand-in realm.</summary>
public sealed class PlayTests : IClassFixture<PlayTests.Realm>, IDisposable
{
    /// <summary>
    /// The same account the realm process is started with, so the agent's login succeeds.
    /// </summary>
    private const string User = RealmProcess.User;
    private const string Password = RealmProcess.Password;
    private readonly Realm _realm;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh, uniquely named folder.
    /// </summary>
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "fensaren-play-" + Guid.NewGuid().ToString("N"));

    public PlayTests(Realm realm)
    {
        _realm = realm;
        Directory.CreateDirectory(_temp);
    }

    /// <summary>
    /// Deletes everything a test wrote there, including game folders, zips and the state folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public async Task DryRun_WritesEverythingUnderTheFakeRoot_AndStartsNothing()
    {
        // The root is given the loader files taken from the realm's own release zip, so the pin
        // check on those files can pass.
        var root = FakeD2RRoot.Create(Path.Combine(_temp, "fake"), "3.4.95032.0", await _realm.LoaderFilesAsync());
        using var api = LauncherApiClient.CreateHttpClient(_realm.ApiBase);

        // The realm's key is added as an extra trusted key under the realm's key id.
        var report = await new DryRunPipeline(DryRunOptions(root, _realm.KeyPem), api, Agent(), TimeProvider.System).RunAsync(default);

        Assert.Equal(0, report.UnexpectedChanges);
        Assert.All(report.Journal, j => Assert.True(PathResolver.IsAtOrUnder(j.FullPath, root), j.FullPath));
        // Subset takes the superset first, so every file the report lists must be one of these
        // four paths; a file outside the set fails.
        Assert.Subset(report.Files.Select(f => f.RelativePath).ToHashSet(),
            new HashSet<string> { PlayPipeline.SessionPath, PlayPipeline.D2RLoaderTomlPath, "mods/FENSARENLadder/FENSARENLadder.mpq/modinfo.json", "mods/FENSARENLadder/d2rloader/patches/fensaren-ultrawide.json" });
        Assert.Equal("D2RLoader.exe -mod FENSARENLadder -txt", report.LaunchLine.Short);
        Assert.Equal(root, report.LaunchLine.WorkingDirectory);
        Assert.Contains("region_ids = [\"eu-west\"]", File.ReadAllText(Path.Combine(root, "d2rloader", "config", "d2rloader.toml")));
        // The formatted dry-run text must carry the full command line, not only the short form.
        Assert.Contains(report.LaunchLine.CommandLine, DryRunText.Format(report));
    }

    [Fact]
    public async Task Play_InstallsTheLoader_StartsTheLine_AndDeletesSessionTomlAfterTheGame()
    {
        var starter = new RecordingStarter();
        // The pipeline gets the starter through the options and calls it in place of a real game
        // start.
        var options = LiveOptions(GameFolder(), starter);

        var report = await new PlayPipeline(options, _realm.Http, TimeProvider.System).RunAsync(default);

        // The started line must match the one LaunchLine.Client builds for the same root and mod
        // name.
        Assert.Equal(LaunchLine.Client(options.D2RRoot, "FENSARENLadder").CommandLine, starter.Line!.CommandLine);
        Assert.Same(starter.Line, report.LaunchLine);
        // session.toml held a launch ticket while the game started, and the next lines check it is
        // gone afterwards.
        Assert.Contains("launch_ticket = ", starter.SessionTomlAtStart);
        Assert.False(File.Exists(Path.Combine(options.D2RRoot, "fensaren-secrets", "session.toml")));
        Assert.True(report.SessionDeleted && report.GameTokenRevoked);
        // Both pinned loader files are installed, in this order.
        Assert.Equal(new[] { "D2RLoader.exe", "D2RCore.dll" }, report.LoaderFilesInstalled);
    }

    [Fact]
    public async Task Play_RefusesAFolderItCannotWrite_BeforeInstallingAnything()
    {
        // The with expression swaps only the probe, which now reports the folder unwritable.
        var options = LiveOptions(GameFolder(), new RecordingStarter()) with
        {
            FolderProbe = folder => new FolderAccessResult(FolderWriteAccess.OtherError, folder, "Read-only file system"),
        };

        var refusal = await Assert.ThrowsAsync<LauncherRefusalException>(
            () => new PlayPipeline(options, _realm.Http, TimeProvider.System).RunAsync(default));

        Assert.Equal(RefusalCode.Install, refusal.Code);
        // No mods folder means the refusal came before any file of the install was written.
        Assert.False(Directory.Exists(Path.Combine(options.D2RRoot, "mods")));
    }

    [Fact]
    public async Task Verify_FindsAChangedAndAMissingFile_AndRedownloadPutsThemBack()
    {
        var options = LiveOptions(GameFolder(), new RecordingStarter());
        var pipeline = new PlayPipeline(options, _realm.Http, TimeProvider.System);
        // The first repair installs everything, so Verify has files to compare.
        Assert.True((await pipeline.RepairAsync(default)).Ok);
        var changed = Path.Combine(options.D2RRoot, "mods", "FENSARENLadder", "data", "global", "excel", "fensaren-standin.txt");
        var missing = Path.Combine(options.D2RRoot, "mods", "FENSARENLadder", "data", "local", "lng", "strings", "fensaren-ui.json");
        // One file is appended to, so its content no longer matches; another is deleted.
        File.AppendAllText(changed, "changed");
        File.Delete(missing);

        var problems = (await pipeline.VerifyAsync(default)).Problems;

        // Exactly two problems: nothing other than the two touched files is reported.
        Assert.Equal(2, problems.Count);
        Assert.Contains(problems, p => p.Contains("fensaren-standin.txt differs"));
        Assert.Contains(problems, p => p.Contains("fensaren-ui.json is missing"));
        Assert.True((await pipeline.RepairAsync(default)).Ok);
        Assert.True((await pipeline.VerifyAsync(default)).Ok);
    }

    [Fact]
    public void LoaderPin_RefusesAChangedD2RLoaderExe_InTheFolderAndInAPickedZip()
    {
        // Short ASCII texts serve as the contents of the two loader files; the pin records their
        // lengths and SHA-256 hashes.
        byte[] exe = Encoding.ASCII.GetBytes("D2RLoader.exe of the test"), core = Encoding.ASCII.GetBytes("D2RCore.dll of the test");
        var pin = new LadderD2RLoaderResponse("1.0.0", "D2RLoader-1.0.0.zip", 1, Hex(exe), "https://d2rloader.example/D2RLoader-1.0.0.zip",
            [new("D2RLoader.exe", exe.Length, Hex(exe)), new("D2RCore.dll", core.Length, Hex(core))]);
        // File access is confined to the temp folder in live mode.
        var fs = new GuardedFileSystem(RootedPathGuard.ForD2RRoot(_temp, RunMode.Live, Path.Combine(_temp, "forbid.txt")));
        var changed = (byte[])exe.Clone();
        // Flipping the low bit of the first byte keeps the length but changes the hash, so only
        // the hash check can catch it.
        changed[0] ^= 1;

        Assert.Equal(new[] { "D2RLoader.exe", "D2RCore.dll" }, LoaderInstaller.FromZip(Zip("good.zip", exe, core), fs, pin));
        // The installed exe is overwritten with the changed bytes, which LoaderPinCheck.Verify
        // must refuse.
        File.WriteAllBytes(fs.PathOf("D2RLoader.exe"), changed);
        var installed = Assert.Throws<LauncherRefusalException>(() => LoaderPinCheck.Verify(fs, pin,
            new BundleCompatibility("0.1.0", "1.0.0", Hex(exe), Hex(core), "1.0.0", "3.4.95032")));
        // Deleting the exe lets the last assertion show the refused zip left no exe behind.
        File.Delete(fs.PathOf("D2RLoader.exe"));
        var picked = Assert.Throws<LauncherRefusalException>(() => LoaderInstaller.FromZip(Zip("changed.zip", changed, core), fs, pin));

        Assert.Equal(RefusalCode.LoaderPin, installed.Code);
        Assert.Equal(RefusalCode.LoaderPin, picked.Code);
        Assert.False(fs.FileExists("D2RLoader.exe"));
    }

    [Fact]
    public async Task Bundle_SignedByAnUntrustedKey_IsRefusedBeforeAnythingIsInstalled()
    {
        var root = FakeD2RRoot.Create(Path.Combine(_temp, "fake"), "3.4.95032.0", await _realm.LoaderFilesAsync());
        // A freshly generated key under the realm's key id: the id matches, but the signature
        // cannot verify against it.
        var otherKey = BundleSigningKey.Generate(Realm.KeyId).ExportPublicPem();
        using var api = LauncherApiClient.CreateHttpClient(_realm.ApiBase);

        var refusal = await Assert.ThrowsAsync<LauncherRefusalException>(
            () => new DryRunPipeline(DryRunOptions(root, otherKey), api, Agent(), TimeProvider.System).RunAsync(default));

        Assert.Equal(RefusalCode.Bundle, refusal.Code);
        // Neither the mods folder nor the secrets folder exists, so the bundle was refused before
        // anything was written.
        Assert.False(Directory.Exists(Path.Combine(root, "mods")));
        Assert.False(Directory.Exists(Path.Combine(root, "fensaren-secrets")));
    }

    private DryRunOptions DryRunOptions(string root, string keyPem) => new()
    {
        ApiBase = _realm.ApiBase,
        FakeRoot = root,
        ExtraTrustedKeys = new Dictionary<string, string> { [Realm.KeyId] = keyPem },
    };

    /// <summary>
    /// The realm client does not follow redirects, so 3xx responses reach the agent as they are.
    /// </summary>
    private TestAccountUserAgent Agent() => new(
        new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = _realm.ApiBase }, new HttpClient(), User, Password);

    /// <summary>A game folder holding the stand-in D2R.exe (stubs/D2R, file version 3.4.95032.0).</summary>
    private string GameFolder()
    {
        var root = Path.Combine(_temp, "game");
        Directory.CreateDirectory(root);
        // File.Copy without overwrite throws if the exe is already there, so each test calls this
        // once.
        File.Copy(RealmProcess.Built("D2R", "D2R.exe"), Path.Combine(root, "D2R.exe"));
        return root;
    }

    private PlayOptions LiveOptions(string root, ILiveGameStarter starter) => new()
    {
        ApiBase = _realm.ApiBase,
        D2RRoot = root,
        TokenStore = new MemoryTokenStore(),
        UserAgent = Agent(),
        Starter = starter,
        DevForbidFile = Path.Combine(_temp, "dev-forbid.txt"),
        StateFolder = Path.Combine(_temp, "state"),
        FolderProbe = folder => new FolderAccessResult(FolderWriteAccess.Writable, folder, null),
        IsElevated = () => false,
        TrustOverride = TrustedKeyStore.Single(Realm.KeyId, _realm.KeyPem),
        PlayLockName = "FENSAREN.Tests.Play." + Guid.NewGuid().ToString("N"),
    };

    private string Zip(string name, byte[] exe, byte[] core)
    {
        var path = Path.Combine(_temp, name);
        // The archive is disposed when the method ends, before the caller reads the path, so every
        // entry is flushed to disk.
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        foreach (var (entry, bytes) in new[] { ("D2RLoader.exe", exe), ("D2RCore.dll", core) })
        {
            using var stream = zip.CreateEntry(entry).Open();
            stream.Write(bytes, 0, bytes.Length);
        }

        return path;
    }

    private static string Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        // Lowercase hex without dashes, 64 characters, the form the pin's hashes are compared in.
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Holds at most one session; Save replaces it and Clear drops it.
    /// </summary>
    private sealed class MemoryTokenStore : ITokenStore
    {
        private StoredSession? _session;

        public StoredSession? Load() => _session;

        public void Save(StoredSession session) => _session = session;

        public void Clear() => _session = null;
    }

    /// <summary>Records the launch line and what session.toml held when the game was started.</summary>
    private sealed class RecordingStarter : ILiveGameStarter
    {
        public LaunchLine? Line { get; private set; }

        public string? SessionTomlAtStart { get; private set; }

        /// <summary>
        /// Starts and at once disposes the returned game, which has already ended.
        /// </summary>
        public void Start(LaunchLine line) => Launch(line).Dispose();

        public IRunningGame Launch(LaunchLine line)
        {
            Line = line;
            // Throws if session.toml is missing, so the test fails when the game is started before
            // the file is written.
            SessionTomlAtStart = File.ReadAllText(Path.Combine(line.WorkingDirectory, "fensaren-secrets", "session.toml"));
            return new EndedGame();
        }

        /// <summary>
        /// Always reports no game running.
        /// </summary>
        public bool IsGameRunning(string d2rRoot) => false;
    }

    private sealed class EndedGame : IRunningGame
    {
        public int Pid => 4242;

        public string Watching => "a test game that has already ended";

        /// <summary>
        /// Returns at once, so the pipeline goes straight on to its after-game cleanup.
        /// </summary>
        public Task WaitForExitAsync(CancellationToken ct) => Task.CompletedTask;

        public void Dispose()
        {
        }
    }

    /// <summary>The stand-in realm (<see cref="RealmProcess"/>) with an API client.</summary>
    public sealed class Realm : IDisposable
    {
        public const string KeyId = RealmProcess.KeyId;
        private readonly RealmProcess _process = new();
        private readonly string _loaderZipUrl;

        public Realm()
        {
            // Group 1 is the URL ending in .zip after the pin line; with no match it is empty and
            // the NotEmpty check fails the fixture.
            _loaderZipUrl = Regex.Match(_process.Banner, @"D2RLoader pin\s+\S+\s+(\S+\.zip)").Groups[1].Value;
            Assert.NotEmpty(_loaderZipUrl);
            Http = LauncherApiClient.CreateHttpClient(ApiBase);
        }

        public Uri ApiBase => _process.ApiBase;

        public HttpClient Http { get; }

        /// <summary>The public half of the realm's signing key.</summary>
        public string KeyPem => _process.KeyPem;

        /// <summary>The two pinned D2RLoader files from the realm's release zip.</summary>
        public async Task<IReadOnlyDictionary<string, byte[]>> LoaderFilesAsync()
        {
            // The whole release zip is downloaded into memory.
            using var zip = new ZipArchive(new MemoryStream(await Http.GetByteArrayAsync(_loaderZipUrl)));
            // Keyed by entry file name without folder; two entries of the same name would make
            // ToDictionary throw.
            return zip.Entries.ToDictionary(e => e.Name, e =>
            {
                using var content = new MemoryStream();
                // The entry stream is closed before the bytes are read out.
                using (var entry = e.Open())
                {
                    entry.CopyTo(content);
                }

                return content.ToArray();
            });
        }

        public void Dispose()
        {
            // The client is disposed before the realm process is killed.
            Http.Dispose();
            _process.Dispose();
        }
    }
}
