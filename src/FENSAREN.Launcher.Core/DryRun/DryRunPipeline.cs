/*
 * Runs the full launcher pipeline against a fake D2R root and proves afterwards that every change
 * stayed in place. RunAsync snapshots the root, requires a loopback API and builds the trust
 * store, then hands a guarded, journaling file system to PlayPipeline.PrepareAsync. The launch
 * line it produces goes only to DryRunGameStarter. The before and after snapshots are then
 * compared with the journal, and any mismatch is refused. FinalFiles and DryRunText turn the
 * result into a per-file report and its text form.
 */
using System.Text.Json;
using FENSAREN.Api.Contracts;
using FENSAREN.Bundle;
using FENSAREN.Bundle.Crypto;
using FENSAREN.Bundle.Model;
using FENSAREN.Launcher.Api;
using FENSAREN.Launcher.Auth;
using FENSAREN.Launcher.Config;
using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Launch;
using FENSAREN.Launcher.Play;
using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.DryRun;

// The complete launcher pipeline against a fake D2R root. The same code that
// installs and starts the real game runs here; the only substitution is the
// process start, which is never made.
public sealed class DryRunPipeline
{
    public const string D2RLoaderTomlPath = PlayPipeline.D2RLoaderTomlPath;
    public const string SessionPath = PlayPipeline.SessionPath;

    private readonly DryRunOptions options;
    private readonly HttpClient http;
    private readonly IAuthorizeUserAgent agent;
    private readonly TimeProvider time;
    private readonly Action<string>? log;

    /// <summary>
    /// apiHttp is wrapped in a LauncherApiClient in RunAsync, and the API base that must be
    /// loopback is read from that client.
    /// </summary>
    public DryRunPipeline(DryRunOptions options, HttpClient apiHttp, IAuthorizeUserAgent agent, TimeProvider time, Action<string>? log = null)
    {
        this.options = options;
        http = apiHttp;
        this.agent = agent;
        this.time = time;
        this.log = log;
    }

    private void Log(string line) => log?.Invoke(line);

    // Bridge to the play pipeline's launcher-version rule, so it is not duplicated.
    internal static void RequireLauncherVersion(string minimumLauncherVersion)
        => PlayPipeline.RequireLauncherVersion(minimumLauncherVersion);

    public async Task<DryRunReport> RunAsync(CancellationToken ct)
    {
        var mode = RunMode.DryRun;
        LauncherInfo.ValidateInstallModName(options.ModName);
        var guard = RootedPathGuard.ForD2RRoot(options.FakeRoot, mode);
        var fs = new GuardedFileSystem(guard);
        // Taken before any write, so the later diff sees everything this run touched, even files
        // written by PrepareAsync.
        var before = Snapshot(guard.Root);
        Log($"[root] fake D2R root {guard.Root} ({before.Count} files before the run); every write is checked by the D2R path guard");

        var api = new LauncherApiClient(http);
        // A dry run only ever talks to a local API.
        if (!LauncherApiClient.IsLoopback(api.ApiBase))
        {
            throw new LauncherRefusalException(RefusalCode.Usage, $"A dry run only talks to a local API (localhost or 127.0.0.1), not {api.ApiBase}.");
        }

        TrustedKeyStore trust;
        try
        {
            trust = LauncherTrust.Create(options.ExtraTrustedKeys, api.ApiBase, mode);
        }
        catch (BundleException exception)
        {
            throw new LauncherRefusalException(RefusalCode.Usage, "A trusted key is not valid: " + exception.Message, exception);
        }

        // Disposes the trust store when RunAsync ends, including when a later step throws; if
        // LauncherTrust.Create throws there is nothing to dispose.
        using var innerTrust = trust;
        Log($"[api] {api.ApiBase} (trusted bundle keys: {string.Join(", ", trust.KeyIds.Order(StringComparer.Ordinal))})");

        // The sign-in token store lives inside the fake root and writes through the guarded file
        // system, so its files are journaled; FinalFiles labels this prefix as launcher sign-in.
        var tokens = new DpapiTokenStore(fs, ".fensaren-launcher/tokens", api.ApiBase);
        // No preferred region is passed, so PrepareAsync chooses from options.RegionIds on its
        // own.
        var prepared = await PlayPipeline.PrepareAsync(new PlayPipeline.PrepareRequest(fs, mode, api, trust, tokens, agent, time, options.LadderId, options.ModName, options.RegionIds, PreferredRegionId: null, options.PreferArchive, options.LoginTimeout, D2RExeBuildProbe.Instance, Log), ct);
        var session = prepared.Session;
        var loginMethod = prepared.LoginMethod;
        var policy = prepared.Policy;
        var build = prepared.Build;
        var pin = prepared.Pin;
        var signatureLine = prepared.SignatureLine;
        var installed = prepared.Installed;
        var expectedManaged = prepared.ExpectedManaged;
        var verified = prepared.Verified;
        var gameToken = prepared.GameToken;
        var ticket = prepared.Ticket;
        var line = prepared.Line;
        var manifest = installed.Bundle.Manifest;

        // The game is not started.
        new DryRunGameStarter().Start(line);
        Log("[launch] DRY RUN, NOT STARTED: " + line.CommandLine);

        var revoked = false;
        // Revoking makes the session.toml left in the fake root hold a token the API no longer
        // accepts.
        if (options.RevokeGameTokenAfter)
        {
            await api.RevokeGameTokenAsync(gameToken.AccessToken, ct);
            revoked = true;
            Log("[session] dry run: the game token was revoked after the run, so the session.toml left behind holds no live game token");
        }

        // The dry-run bar: every journaled file is under D2RRoot, the real
        // disk agrees with the journal, and nothing else changed in the root.
        var journal = fs.Journal;
        // Journal entries whose full path resolves outside the root; each must fail the run, even
        // though the guard checked them.
        var outside = journal.Where(j => !PathResolver.IsAtOrUnder(j.FullPath, guard.Root)).ToList();
        var after = Snapshot(guard.Root);
        // Moves count for both source and target, and matching ignores case to agree with the
        // snapshot keys.
        var journaled = journal.SelectMany(j => j.Target is null ? [j.RelativePath] : new[] { j.RelativePath, j.Target }).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A file counts as changed if it is new, or its size or last-write ticks differ; files
        // that disappeared are added. For example, a.txt at (10 bytes, t1) before and (12 bytes,
        // t2) after, absent from the journal, makes unexpected hold one entry.
        var unexpected = after.Where(kv => !before.TryGetValue(kv.Key, out var prior) || prior != kv.Value)
            .Select(kv => kv.Key)
            .Concat(before.Keys.Where(k => !after.ContainsKey(k)))
            .Where(k => !journaled.Contains(k))
            .ToList();
        if (outside.Count > 0 || unexpected.Count > 0)
        {
            // The message names at most the first five unexpected paths; the counts give the
            // totals.
            throw new LauncherRefusalException(RefusalCode.UnexpectedWrite, $"Unexpected changes: {outside.Count} journaled outside the root, {unexpected.Count} on disk not in the journal ({string.Join(", ", unexpected.Take(5))}).");
        }

        // What the root holds now: every file the pipeline wrote (including
        // rename targets), with size and hash and what it is.
        var finalFiles = FinalFiles(fs, journal, installed, expectedManaged);
        Log($"[proof] {finalFiles.Count} file(s) written, all under {guard.Root}; {journal.Count} journaled change(s); 0 unexpected changes; no process started");

        return new DryRunReport(guard.Root, api.ApiBase, policy.Id, policy.Name, session.DisplayName, loginMethod, build, manifest.Compatibility.SupportedGameVersion, pin, signatureLine, installed, verified, gameToken.ExpiresAtUtc, ticket.ExpiresAtUtc, revoked, line, finalFiles, journal, before.Count, unexpected.Count);
    }

    /// <summary>
    /// Collects paths written as files plus move targets, removes duplicates ignoring case and
    /// sorts them ordinally so the report order is stable. Paths no longer on disk are skipped, and
    /// each remaining one gets its size, SHA-256 and a role.
    /// </summary>
    private static List<WrittenFile> FinalFiles(GuardedFileSystem fs, IReadOnlyList<FileWrite> journal, InstallResult installed, Dictionary<string, byte[]> managed)
    {
        var renamed = journal.Where(j => j.Kind == FileWriteKind.Moved && j.Target is not null).Select(j => j.Target!);
        var relative = journal.Where(j => j.Kind == FileWriteKind.File).Select(j => j.RelativePath)
            .Concat(renamed)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        var files = new List<WrittenFile>();
        foreach (var path in relative.Order(StringComparer.Ordinal))
        {
            var full = fs.PathOf(path);
            if (!File.Exists(full))
            {
                continue; // removed afterwards
            }

            // The first matching test wins. A path under fensaren-secrets/ is labelled as session
            // secrets even if it is also a managed key, and anything that matches no test is
            // treated as a signed bundle file.
            var role = path.StartsWith("fensaren-secrets/", StringComparison.OrdinalIgnoreCase) ? "session secrets (current-user ACL)"
                : path.StartsWith(".fensaren-launcher/", StringComparison.OrdinalIgnoreCase) ? "launcher sign-in (DPAPI, current-user ACL)"
                : path.StartsWith("fensaren-parked/", StringComparison.OrdinalIgnoreCase) ? "parked by the policy"
                : string.Equals(path, D2RLoaderTomlPath, StringComparison.OrdinalIgnoreCase) ? "D2RLoader settings"
                : managed.ContainsKey(path) ? (installed.Layout.IsModInfo(path) ? "modinfo.json (savepath redirect)" : "plugin TOML (managed)")
                : "signed bundle file";
            files.Add(new WrittenFile(path, full, new FileInfo(full).Length, Sha256Hex.OfFile(full), role));
        }

        return files;
    }

    /// <summary>
    /// Maps each file below root, as a relative path with forward slashes and compared ignoring
    /// case, to its size and last-write ticks. Reparse points are skipped, so linked folders are
    /// not walked.
    /// </summary>
    internal static Dictionary<string, (long Size, long TicksUtc)> Snapshot(string root)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, ReturnSpecialDirectories = false };
        var result = new Dictionary<string, (long, long)>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(root, "*", options))
        {
            var info = new FileInfo(file);
            // Cuts the root and one separator: root C:\t\r with file C:\t\r\mods\a.txt gives
            // mods/a.txt.
            result[file[(root.Length + 1)..].Replace('\\', '/')] = (info.Length, info.LastWriteTimeUtc.Ticks);
        }

        return result;
    }
}

/// <summary>
/// Renders a DryRunReport as plain text: the files written, the journal counts, the signature and
/// build-gate lines and the unstarted launch line.
/// </summary>
public static class DryRunText
{
    public static string Format(DryRunReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Files written under the fake root {report.Root}:");
        foreach (var file in report.Files)
        {
            // Only the first 16 hex characters of each hash are shown, which is enough to tell
            // files apart by eye.
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"  {file.RelativePath}  ({file.SizeBytes} bytes, SHA-256 {file.Sha256[..16]}..., {file.Role})");
        }

        // Folders and ACLs are counted from the journal, not from Files, because Files holds only
        // file writes and move targets.
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"  ({report.Files.Count} files; {report.Journal.Count(j => j.Kind == FileWriteKind.Directory)} folders created; {report.Journal.Count(j => j.Kind == FileWriteKind.Acl)} ACLs set; {report.PreExistingFiles} files were there before)");
        sb.AppendLine(report.SignatureLine);
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Build gate: D2R {report.GameBuild.FileVersion} matches {report.BuildGate}. D2RLoader {report.LoaderPin.Version} matches the pin.");
        // The process count is fixed text, because RunAsync only reaches a report after handing
        // the line to DryRunGameStarter.
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Unexpected changes outside the journal: {report.UnexpectedChanges}. Processes started: 0.");
        sb.AppendLine("Launch line (dry run, not started): " + report.LaunchLine.Short);
        sb.AppendLine("  " + report.LaunchLine.CommandLine);
        return sb.ToString();
    }
}
