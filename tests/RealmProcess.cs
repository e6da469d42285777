using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace FENSAREN.Tests;

/// <summary>The stand-in realm (stubs/Realm, built beside the tests) on a free loopback port, until disposed.</summary>
public sealed class RealmProcess : IDisposable
{
    public const string User = "tester";
    public const string Password = "S3cret-pass";
    public const string KeyId = "fensaren-standin-1";
    private readonly Process _process;

    /// <param name="options">More realm options, e.g. <c>--launcher-exe &lt;exe&gt; --launcher-version &lt;v&gt;</c>.</param>
    public RealmProcess(string options = "")
    {
        var exe = Built("Realm", "Realm.exe");
        // Port 0 lets the system choose a free port; the listener is stopped so the realm can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var arguments = $"--port {port} --user {User} --password {Password} {options}";
        // On Mono the realm program is run through mono rather than directly.
        var mono = Type.GetType("Mono.Runtime") is not null;
        _process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? $"\"{exe}\" {arguments}" : arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        var banner = new StringBuilder();
        string? line;
        // The banner ends at the realm's Ctrl+C line, which means it is ready. If the output ends
        // before that line, the realm has quit.
        while ((line = _process.StandardOutput.ReadLine()) is not null && !line.StartsWith("Ctrl+C", StringComparison.Ordinal))
        {
            banner.AppendLine(line);
        }

        Assert.True(line is not null, "The stand-in realm did not start: " + banner);
        Banner = banner.ToString();
        ApiBase = new Uri($"http://127.0.0.1:{port}/");
        // The realm's public key file sits in release-keys beside its program.
        KeyPem = File.ReadAllText(Path.Combine(Path.GetDirectoryName(exe)!, "release-keys", KeyId + ".pem"));
    }

    public Uri ApiBase { get; }

    /// <summary>What the realm printed at its start.</summary>
    public string Banner { get; }

    /// <summary>The public half of the realm's signing key.</summary>
    public string KeyPem { get; }

    /// <summary>A file of a stand-in project built with the same configuration as the tests.</summary>
    public static string Built(string project, string file)
    {
        // From a test output folder such as tests/bin/Debug/net48, the configuration is "Debug".
        // Going four levels up and into stubs gives stubs/<project>/bin/Debug/net48.
        var net48 = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var configuration = Path.GetFileName(Path.GetDirectoryName(net48))!;
        var path = Path.GetFullPath(Path.Combine(net48, "..", "..", "..", "..", "stubs", project, "bin", configuration, "net48", file));
        Assert.True(File.Exists(path), "Build the stand-in first: " + path);
        return path;
    }

    public void Dispose()
    {
        // The realm runs until stopped, so it is killed rather than waited for.
        _process.Kill();
        _process.Dispose();
    }
}
