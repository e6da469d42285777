using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using FENSAREN.Launcher.Safety;

namespace FENSAREN.Launcher.Install;

/// <summary>
/// The installed D2R build: the D2R.exe file version as four numbers (`3.4.95032.0`), read from the
/// version resource or from the dry-run marker.
/// </summary>
/// <param name="FileVersion">The D2R.exe file version, <c>3.4.95032.0</c>.</param>
/// <param name="Source">Where it came from: D2R.exe (version resource) or <see cref="GameBuildProbe.FakeMarkerFile"/>.</param>
public sealed record GameBuild(string FileVersion, string Source);

/// <summary>
/// Reads the installed build for the client build gate (<see cref="FENSAREN.Api.Ladders.D2RBuildGate" />).
/// The fake-D2R dry run has a real <c>D2R.exe</c> created from a system binary (it has no version
/// resource the launcher can trust), so the dry-run marker <c>fensaren-fake-d2r.json</c> supplies the file
/// version instead - and that marker is refused outside dry-run.
/// </summary>
public static partial class GameBuildProbe
{
    /// <summary>The marker file the fake background D2R carries:
    /// <c>{"format":"fensaren-fake-d2r","fileVersion":"3.4.95032.0"}</c>.</summary>
    public const string FakeMarkerFile = "fensaren-fake-d2r.json";

    /// <summary>The marker format name.</summary>
    public const string FakeMarkerFormat = "fensaren-fake-d2r";

    /// <summary>
    /// Reads the build: D2R.exe's file version (four numbers from the version resource, falling back to
    /// the dry-run marker when the exe has none - the fake background), in a dry run only.
    /// </summary>
    /// <param name="fs">The guarded root (containment; runs on a FileVersionInfo snapshot of the file).</param>
    /// <param name="mode">The run mode - a marker file is refused outside dry-run.</param>
    /// <returns>The build.</returns>
    /// <exception cref="LauncherRefusalException">[RefusalCode.BuildGate] when D2R.exe is missing,
    /// has neither a version resource nor (in dry-run) the marker, or the marker is forbidden or malformed.</exception>
    public static GameBuild Read(GuardedFileSystem fs, RunMode mode)
    {
        // mode is a reference here; a null mode is rejected before any file is touched.
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentNullException.ThrowIfNull(mode);

        string exe = fs.PathOf("D2R.exe");
        if (!File.Exists(exe))
        {
            throw new LauncherRefusalException(
                RefusalCode.BuildGate, $"D2R.exe is not in {fs.Root}.");
        }

        // The marker path is resolved in every mode, because a marker merely present in a live run
        // is itself a refusal below.
        string marker = fs.PathOf(FakeMarkerFile);

        // The check-not-act rule: the marker must not make the launcher play-capable in a live run.
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(exe);
        if (!mode.IsDryRun && File.Exists(marker))
        {
            throw new LauncherRefusalException(
                RefusalCode.BuildGate,
                $"{fs.Root} has a dry-run marker ({FakeMarkerFile}); a live run never uses a fake D2R folder.");
        }

        // A usable version resource always wins, even in a dry run; the marker is consulted only
        // when the exe yields nothing.
        if (FromVersionResource(info.FileVersion, info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart) is { } fromExe)
        {
            return fromExe;
        }

        // Reaching here means the exe gave no version: a live run has no fallback, and a dry run
        // without the marker has nothing else to read.
        if (!mode.IsDryRun || !File.Exists(marker))
        {
            throw new LauncherRefusalException(
                RefusalCode.BuildGate, $"D2R.exe in {fs.Root} has no version resource.");
        }

        byte[] bytes = fs.ReadFile(FakeMarkerFile, 4096);
        // Only JsonException is caught; the LauncherRefusalException thrown for a wrong shape
        // passes straight through to the caller.
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes);
            JsonElement root = document.RootElement;
            // All conditions must hold; extra properties are ignored. The fileVersion text is not
            // shape-checked here, so a non-version string is passed on as is to the build gate.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("format", out JsonElement format)
                || format.ValueKind != JsonValueKind.String
                || format.GetString() != FakeMarkerFormat
                || !root.TryGetProperty("fileVersion", out JsonElement file)
                || file.ValueKind != JsonValueKind.String)
            {
                throw new LauncherRefusalException(
                    RefusalCode.BuildGate,
                    $"{FakeMarkerFile} must be {{\"format\":\"{FakeMarkerFormat}\"," +
                    "\"fileVersion\":\"3.4.95032.0\"}.");
            }

            // GetString cannot return null here because ValueKind was checked to be String above.
            return new GameBuild(file.GetString()!, $"dry-run marker {FakeMarkerFile} (fake D2R.exe has no version resource)");
        }
        catch (JsonException e)
        {
            throw new LauncherRefusalException(
                RefusalCode.BuildGate, $"{FakeMarkerFile} is not valid JSON.", e);
        }
    }

    /// <summary>
    /// The build from a version resource: the leading <c>major[.minor[.build[.private]]]</c> of the
    /// <c>FileVersion</c> string, falling back to the four-part resource; null when the exe has neither
    /// (the fake background D2R).
    /// </summary>
    /// <param name="fileVersionString">The full FileVersion string, possibly with trailing build text ("3.4.95032.0 (Game)").</param>
    /// <param name="major">FileMajorPart.</param>
    /// <param name="minor">FileMinorPart.</param>
    /// <param name="build">FileBuildPart.</param>
    /// <param name="private">FilePrivatePart (the fourth number).</param>
    /// <returns>The build, or null.</returns>
    public static GameBuild? FromVersionResource(string? fileVersionString, int major, int minor, int build, int @private)
    {
        // The string form is tried first. "3.4.95032.0 (Game)" yields "3.4.95032.0", and "1.0"
        // also matches, but a lone "3" does not because at least two parts are required.
        if (fileVersionString is not null && LeadingVersion().Match(fileVersionString) is { Success: true } m)
        {
            return new GameBuild(m.Groups["v"].Value, "D2R.exe version resource (FileVersion string)");
        }

        // The fixed parts count only when one of the first three is non-zero. For example,
        // 3,4,95032,0 gives "3.4.95032.0", while 0,0,0,5 gives null.
        if (major > 0 || minor > 0 || build > 0)
        {
            return new GameBuild($"{major}.{minor}.{build}.{@private}", "D2R.exe version resource (fixed version)");
        }

        return null;
    }

    /// <summary>
    /// This matches 2 to 4 dot-separated groups of 1 to 6 digits at the start, after optional
    /// whitespace. The lookahead stops a longer number from matching in part, so "1.2345678" fails
    /// instead of yielding "1.234567".
    /// </summary>
    [GeneratedRegex(@"\A\s*(?<v>[0-9]{1,6}(?:\.[0-9]{1,6}){1,3})(?![0-9])", RegexOptions.CultureInvariant)]
    private static partial Regex LeadingVersion();
}

/// <summary>The client build gate: installed D2R must match the version the ladder targets - no fixes
/// are shipped for old builds, no default build is assumed.</summary>
public static class BuildGateCheck
{
    /// <summary>Requires the installed build to match the ladder's build gate.</summary>
    /// <param name="gate">The ladder's build gate (<see cref="FENSAREN.Api.Contracts.LadderBundleCompatibility.SupportedGameVersion" />).</param>
    /// <param name="build">The installed build.</param>
    /// <exception cref="LauncherRefusalException">[RefusalCode.BuildGate] with the message
    /// ("This ladder runs on D2R {gate}; the D2R here is {installed} - play is blocked until they match")
    /// or when the gate is '*'/malformed.</exception>
    public static void Require(string gate, GameBuild build)
    {
        ArgumentNullException.ThrowIfNull(build);
        if (!FENSAREN.Api.Ladders.D2RBuildGate.IsValid(gate))
        {
            throw new LauncherRefusalException(
                RefusalCode.BuildGate,
                $"The ladder's build gate \"{gate}\" is not a version (2-4 numbers, never '*').");
        }

        if (!FENSAREN.Api.Ladders.D2RBuildGate.Matches(gate, build.FileVersion))
        {
            throw new LauncherRefusalException(
                RefusalCode.BuildGate,
                $"This ladder runs on D2R {gate}; the D2R here is {build.FileVersion} ({build.Source}). " +
                "Play is blocked until they match.");
        }
    }
}
