// Stand-in for the FENSAREN realm server (not the real one), for running the FENSAREN launcher on a machine
// without a realm: it answers every request the launcher makes, on http://127.0.0.1:<port>/ only.
//   mono Realm.exe --port 8787 --user tester --password <password>
//                  [--launcher-exe <FENSAREN.exe> --launcher-version <x.y.z>]
// Its bundle and launcher release are signed with the stand-in key keys/fensaren-standin-1.pem; a launcher
// trusts it when built with -p:ReleaseKeysDir=<stubs/Realm/release-keys> (see stubs/README.md).
using System.Net;
using FENSAREN.Bundle;
using FENSAREN.Bundle.Release;

namespace FENSAREN.Stubs.Realm;

internal static class Program
{
    private const string Usage =
        "usage: Realm.exe --port <port> --user <login> --password <password> [--launcher-exe <FENSAREN.exe> --launcher-version <x.y.z>]";

    private static int Main(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal) || i + 1 >= args.Length)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            options[args[i].Substring(2)] = args[++i];
        }

        var unknown = options.Keys.Except(["port", "user", "password", "launcher-exe", "launcher-version"]).ToList();
        if (unknown.Count > 0 || !options.TryGetValue("user", out var user) || !options.TryGetValue("password", out var password)
            || user.Length == 0 || password.Length == 0
            || !int.TryParse(options.GetValueOrDefault("port", "8787"), out var port) || port is < 1 or > 65535
            || options.ContainsKey("launcher-exe") != options.ContainsKey("launcher-version"))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        var launcherExe = options.GetValueOrDefault("launcher-exe");
        var launcherVersion = options.GetValueOrDefault("launcher-version");
        if (launcherVersion is not null && !LauncherReleaseFormat.IsVersionCore(launcherVersion))
        {
            Console.Error.WriteLine($"--launcher-version \"{launcherVersion}\" is not MAJOR.MINOR.PATCH.");
            return 2;
        }

        var baseUri = new Uri($"http://127.0.0.1:{port}/");
        var now = DateTimeOffset.UtcNow;
        RealmContent content;
        try
        {
            content = RealmContent.Build(AppDomain.CurrentDomain.BaseDirectory, baseUri, launcherExe, launcherVersion, now);
        }
        catch (Exception ex) when (ex is BundleException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("The stand-in realm could not build its content: " + ex.Message);
            return 1;
        }

        var server = new RealmServer(baseUri, content, new SignIn(user, password, now));
        try
        {
            server.Start();
        }
        catch (Exception ex) when (ex is HttpListenerException or System.Net.Sockets.SocketException)
        {
            Console.Error.WriteLine($"The stand-in realm cannot listen on {baseUri}: {ex.Message}");
            return 1;
        }

        var bundle = content.Policy.ActiveBundle!;
        var pin = content.Policy.RequiredD2RLoader!;
        Console.WriteLine($"FENSAREN realm stand-in (not the real realm) on {baseUri}");
        Console.WriteLine($"  test account     {user} (password from the command line)");
        Console.WriteLine($"  signing key      {RealmContent.KeyId} (a launcher built with -p:ReleaseKeysDir=<stubs/Realm/release-keys> trusts it)");
        Console.WriteLine($"  ladder           {RealmContent.LadderName} {RealmContent.LadderId}, policy version {content.PolicyVersion}, D2R build gate {RealmContent.BuildGate}");
        Console.WriteLine($"  bundle           {bundle.Id} revision {bundle.Revision}: {bundle.Files.Count} files, bundle.zip {bundle.ArtifactSizeBytes} bytes, SHA-256 {bundle.ArtifactSha256}");
        Console.WriteLine($"  D2RLoader pin    {pin.Version} {pin.DownloadUrl} ({pin.SizeBytes} bytes, SHA-256 {pin.Sha256})");
        Console.WriteLine(content.Channel is { } channel
            ? $"  update channel   {baseUri}updates/ (FENSAREN {channel.Version}: release.json, release.sig, {channel.ExeName})"
            : "  update channel   not served (give --launcher-exe and --launcher-version)");
        Console.WriteLine("Ctrl+C stops it.");

        server.RunAsync().GetAwaiter().GetResult();
        return 0;
    }
}
