using FENSAREN.Bundle;
using FENSAREN.Bundle.Verification;

namespace FENSAREN.Launcher;

/// <summary>Facts of this launcher build.</summary>
public static class LauncherInfo
{
    /// <summary>This launcher's version, <c>MAJOR.MINOR.PATCH</c>: the version of FENSAREN.exe (a self-update
    /// replaces the exe alone), else of this assembly.</summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>The realm the launcher talks to unless the settings name another one.</summary>
    public static Uri DefaultApiBase { get; } = new("https://fensaren.example/");

    /// <summary>The fixed update channel folder: <c>release.json</c>, <c>release.sig</c> and the
    /// renamed executables. The environment variable <c>FENSAREN_LAUNCHER_CHANNEL</c> points it at a
    /// loopback folder instead (a realm on this machine); any other value is ignored.</summary>
    public static Uri LauncherChannelBase { get; } =
        Uri.TryCreate(Environment.GetEnvironmentVariable("FENSAREN_LAUNCHER_CHANNEL"), UriKind.Absolute, out Uri? channel) && channel.IsLoopback
            ? channel : new("https://fensaren.example/launcher/");

    /// <summary>The two files of the official D2RLoader release, relative to the D2R folder.</summary>
    public static IReadOnlyList<string> PinnedLoaderFiles { get; } = ["D2RLoader.exe", "D2RCore.dll"];

    /// <summary>
    /// Refuses (<see cref="RefusalCode.Usage"/>) a mod folder name that is not a plain
    /// <c>mods/&lt;name&gt;</c> name: the same rule as a signed manifest's mod name.
    /// </summary>
    public static void ValidateInstallModName(string modName)
    {
        try
        {
            ManifestRules.ValidateModName(modName, BundleErrorCode.Usage);
        }
        catch (BundleException ex)
        {
            // The BundleException becomes a Usage refusal with the same message and is kept as the
            // inner exception.
            throw new LauncherRefusalException(RefusalCode.Usage, ex.Message, ex);
        }
    }

    private static string ReadVersion()
    {
        // Only an entry assembly named FENSAREN counts. Any other host, a test runner say, reports
        // this assembly's version.
        var assembly = System.Reflection.Assembly.GetEntryAssembly() is { } entry && entry.GetName().Name == "FENSAREN" ? entry : typeof(LauncherInfo).Assembly;
        var version = assembly.GetName().Version ?? new System.Version(0, 0, 0);
        // A two-part version has Build -1, so clamping turns 1.4 into "1.4.0" rather than
        // "1.4.-1".
        return $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
    }
}
