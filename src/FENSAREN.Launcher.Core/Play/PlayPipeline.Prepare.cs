using System.Globalization;
using System.Text;
using FENSAREN.Api.Contracts;
using FENSAREN.Launcher.Config;
using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Launch;

namespace FENSAREN.Launcher.Play;

public sealed partial class PlayPipeline
{
    /// <summary>
    /// Every step before the start, shared by Play and the dry run: sign-in and signed policy, build
    /// gate and launcher version, regions, the pinned D2RLoader (installed when missing, where
    /// <see cref="PrepareRequest.AutoLoader"/> is set), the signed bundle, the graphics option,
    /// d2rloader.toml, the installed-tree check, game token and launch ticket, session.toml, and the
    /// launch line. Nothing is started.
    /// </summary>
    internal static async Task<Prepared> PrepareAsync(PrepareRequest r, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(r);
        var (fs, api, log) = (r.Fs, r.Api, r.Log);
        // Null falls back to the InstallOptions default, and the result is validated like a given
        // name.
        var modName = r.ModName ?? new InstallOptions().ModName;
        LauncherInfo.ValidateInstallModName(modName);

        // A session.toml left by an earlier game is never read by this one.
        TryDelete(fs, SessionPath);
        // The build is read before sign-in, so a local read failure stops before the browser
        // opens.
        var build = r.Probe.Read(fs, r.Mode);

        // The descriptor's compatibility gates the build and launcher version before anything is
        // downloaded.
        var (session, method, policy, _, descriptor) = await SignInAndPolicyAsync(r, ct);

        BuildGateCheck.Require(descriptor.Compatibility.SupportedGameVersion, build);
        RequireLauncherVersion(descriptor.Compatibility.MinimumLauncherVersion);
        log($"[gate] D2R {build.FileVersion} ({build.Source}) matches the ladder's build {descriptor.Compatibility.SupportedGameVersion}; launcher {LauncherInfo.Version} (bundle needs {descriptor.Compatibility.MinimumLauncherVersion})");

        var listed = await api.RegionsAsync(policy.Id, session.AccessToken, ct);
        // An empty RegionIds takes every listed region. Otherwise only listed regions whose Id
        // matches ordinally are kept, in the realm's order.
        var offered = r.RegionIds.Count == 0
            ? listed
            : listed.Where(x => r.RegionIds.Contains(x.Id, StringComparer.Ordinal)).ToList();
        // Without PreferredRegionId the first configured id is preferred. With none configured,
        // the preference is null.
        var regionIds = ChooseRegions(offered, r.PreferredRegionId ?? r.RegionIds.FirstOrDefault());
        log($"[regions] {string.Join(", ", regionIds)} ({listed.Count(x => x.Available)} of {listed.Count} region(s) online)");

        // The pin is checked for compatibility before the auto install, so an incompatible pin
        // downloads nothing.
        LoaderPinCheck.RequireCompatible(policy.RequiredD2RLoader, ToBundle(descriptor.Compatibility));
        // Without AutoLoader nothing is installed, and the Verify below must find the loader files
        // already present.
        IReadOnlyList<string> loaderFiles = r.AutoLoader is null
            ? []
            : (await r.AutoLoader.EnsureAsync(fs, policy.RequiredD2RLoader, log, r.DownloadProgress, ct)).FilesWritten;
        var pin = LoaderPinCheck.Verify(fs, policy.RequiredD2RLoader, ToBundle(descriptor.Compatibility));
        log($"[pin] D2RLoader {pin.Version} matches the realm's pin ({string.Join(", ", pin.Files.Select(f => f.Path))}: size and SHA-256)");

        var installed = await new BundleInstaller(api, r.Trust, fs, r.Time).InstallAsync(policy, session.AccessToken, new InstallOptions
        {
            ModName = modName,
            PreferArchive = r.PreferArchive,
            SwitchedOffOptionalFiles = WidescreenOption.SwitchedOffFiles(r.WidescreenFix),
        }, ct);
        var manifest = installed.Bundle.Manifest;
        log($"[bundle] revision {manifest.Revision} into {installed.Layout.ModFolder}: {installed.FilesWritten} file(s) written via {installed.Transport}, {installed.FilesAlreadyInstalled} already in place");
        LogParked(log, installed);
        // Re-checked against the manifest that was actually installed, not assumed from the descriptor.
        BuildGateCheck.Require(manifest.Compatibility.SupportedGameVersion, build);
        // pin is replaced so the signature line reports the version checked against the installed
        // manifest.
        pin = LoaderPinCheck.Verify(fs, policy.RequiredD2RLoader, manifest.Compatibility);

        var widescreen = WidescreenOption.State(manifest, policy.AllowedExtensions);
        log($"[graphics] widescreen / ultrawide fix {(r.WidescreenFix ? "on" : "off")} in the settings. {WidescreenOption.Describe(widescreen)}");

        var shared = new SharedPluginSettings(api.ApiBase, policy.Id, regionIds);
        var sharedToml = Toml(shared);
        // The last argument is 64 * 1024 = 65,536 bytes. changed reports whether the file was
        // written or left as it was.
        var changed = fs.WriteFileIfChanged(D2RLoaderTomlPath, sharedToml, 64 * 1024);
        log($"[config] {D2RLoaderTomlPath} {(changed ? "written" : "unchanged")}: API {shared.ApiBase}, ladder {shared.LadderId}, regions {string.Join(", ", shared.RegionIds)}");

        var expectedManaged = installed.ManagedOutputs.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        // The toml just written is added so the tree check expects exactly these bytes at that
        // path.
        expectedManaged[D2RLoaderTomlPath] = sharedToml;
        var verified = BundleInstaller.VerifyInstalledTree(
            fs, installed.Layout, manifest, expectedManaged, installed.KeptExtensions, installed.SwitchedOff);
        log($"[verify] {verified} file(s) match the signed manifest and the launcher's settings; nothing else in {installed.Layout.ModFolder}");

        // Token and ticket are requested only after the tree verified, so a failed check leaves no
        // fresh token.
        var gameToken = await api.GameTokenAsync(session.AccessToken, ct);
        var ticket = await api.LaunchTicketAsync(policy.Id, new LaunchTicketRequest(regionIds), session.AccessToken, ct);
        log($"[ticket] game token until {Utc(gameToken.ExpiresAtUtc)}; launch ticket for {string.Join(", ", regionIds)} until {Utc(ticket.ExpiresAtUtc)}");

        // Written last before the launch line. Any earlier failure leaves no session.toml, because
        // of the delete at the top.
        fs.WriteFile(SessionPath, Toml(new SessionSecrets(
            gameToken.AccessToken, gameToken.ExpiresAtUtc, ticket.LaunchTicket, ticket.StatusSessionId)));
        log($"[session] {SessionPath} written (game token and launch ticket, for this user only; deleted when the game ends)");

        var line = LaunchLine.Client(fs.Root, modName);
        var signatureLine = $"Signature: ladder {policy.Name} ({policy.Id}), bundle {descriptor.Id} revision {manifest.Revision} signed by {manifest.SigningKeyId} (manifest SHA-256 {installed.Bundle.ManifestSha256}); D2RLoader {pin.Version}; D2R {build.FileVersion}; launcher {LauncherInfo.Version}; {line.Short}";

        return new Prepared(session, method, policy, descriptor, build, pin, signatureLine, installed,
            expectedManaged, verified, regionIds, gameToken, ticket, line, loaderFiles, widescreen);
    }

    /// <summary>d2rloader.toml: where the API lives, the ladder and the regions. Not secret.</summary>
    private static byte[] Toml(SharedPluginSettings s) => Encoding.UTF8.GetBytes(
        "# FENSAREN plugin settings, written by the launcher before every Play.\n"
        + "api_base = " + TomlString(s.ApiBase.AbsoluteUri) + "\n"
        + "ladder_id = " + TomlString(s.LadderId.ToString("D")) + "\n"
        + "region_ids = [" + string.Join(", ", s.RegionIds.Select(TomlString)) + "]\n");

    /// <summary>session.toml: the game token and the launch ticket.</summary>
    private static byte[] Toml(SessionSecrets s) => Encoding.UTF8.GetBytes(
        "# FENSAREN session, written by the launcher; deleted when the game ends.\n"
        + "game_token = " + TomlString(s.GameToken) + "\n"
        + "game_token_expires_at_utc = " + Utc(s.GameTokenExpiresAtUtc) + "\n"
        + "launch_ticket = " + TomlString(s.LaunchTicket) + "\n"
        + "status_session_id = " + TomlString(s.StatusSessionId) + "\n");

    /// <summary>
    /// Seconds precision, a literal Z and the invariant culture, so the text never follows the
    /// user's locale or calendar.
    /// </summary>
    private static string Utc(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>A TOML basic string.</summary>
    private static string TomlString(string value)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in value)
        {
            // Quote and backslash are the only characters escaped with a backslash.
            if (c is '"' or '\\')
            {
                sb.Append('\\').Append(c);
            }
            else if (c < ' ' || c == '\u007f')
            {
                sb.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.Append('"').ToString();
    }
}
