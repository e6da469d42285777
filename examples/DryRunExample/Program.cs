// FENSAREN.Launcher.Core example: the launcher's dry run. The whole Play pipeline (sign-in, signed policy, build
// gate, D2RLoader pin, signed bundle install, d2rloader.toml, session.toml, game token, launch ticket) runs against
// a fake D2R folder made below the temp folder and a realm on 127.0.0.1; nothing is started, and every file
// written is reported.
//   DryRunExample <realm-url> <login> <password> <d2r-file-version> <D2RLoader-zip-url> [<trusted-key.pem>]
// The realm prints the build gate and the D2RLoader zip address at its start; the key's file name is its key id.
using System.IO.Compression;
using FENSAREN.Launcher;
using FENSAREN.Launcher.Api;
using FENSAREN.Launcher.Auth;
using FENSAREN.Launcher.DryRun;
using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Play;

if (args.Length is < 5 or > 6)
{
    Console.Error.WriteLine("usage: DryRunExample <realm-url> <login> <password> <d2r-file-version> <D2RLoader-zip-url> [<trusted-key.pem>]");
    return 2;
}

var realm = new Uri(args[0]);
try
{
    // The fake D2R folder: a D2R.exe stand-in with the given version and the two D2RLoader files from the zip.
    var loaderFiles = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    using (var downloader = new LoaderDownloader())
    using (var zipBytes = new MemoryStream())
    {
        await downloader.DownloadAsync(args[4], zipBytes, 64 * 1024 * 1024, null, CancellationToken.None);
        zipBytes.Position = 0;
        using var zip = new ZipArchive(zipBytes, ZipArchiveMode.Read);
        foreach (var entry in zip.Entries.Where(e => LauncherInfo.PinnedLoaderFiles.Contains(e.Name, StringComparer.OrdinalIgnoreCase)))
        {
            using var content = entry.Open();
            using var bytes = new MemoryStream();
            content.CopyTo(bytes);
            loaderFiles[entry.Name] = bytes.ToArray();
        }
    }

    var root = FakeD2RRoot.Create(Path.Combine(Path.GetTempPath(), "fensaren-dry-run-" + Guid.NewGuid().ToString("N")), args[3], loaderFiles);

    var options = new DryRunOptions
    {
        ApiBase = realm,
        FakeRoot = root,
        ExtraTrustedKeys = args.Length == 6
            ? new Dictionary<string, string> { [Path.GetFileNameWithoutExtension(args[5])] = File.ReadAllText(args[5]) }
            : new Dictionary<string, string>(),
    };

    // The test account fills in the realm's sign-in and consent pages; the redirect goes to the launcher's listener.
    using var api = LauncherApiClient.CreateHttpClient(realm);
    using var site = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = realm };
    using var loopback = new HttpClient();
    var agent = new TestAccountUserAgent(site, loopback, args[1], args[2]);

    var report = await new DryRunPipeline(options, api, agent, TimeProvider.System, Console.WriteLine).RunAsync(CancellationToken.None);
    Console.WriteLine();
    Console.Write(DryRunText.Format(report));
    return 0;
}
catch (Exception ex) when (ex is LauncherRefusalException or HttpRequestException)
{
    Console.Error.WriteLine(PlayPipeline.Describe(ex));
    return 1;
}
