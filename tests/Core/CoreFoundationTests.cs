using System.Diagnostics;
using FENSAREN.Launcher;
using FENSAREN.Launcher.Core.Install;
using FENSAREN.Launcher.DryRun;
using FENSAREN.Launcher.Safety;
using Xunit;

namespace FENSAREN.Tests.Core;

public sealed class CoreFoundationTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh root under the temp folder; its "-outside" sibling serves as the link
    /// target.
    /// </summary>
    private readonly string _root = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "fensaren-guard-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        // The link is removed on its own, before the recursive delete, so that delete never
        // reaches through it into the outside folder.
        foreach (var folder in new[] { _root, _root + "-outside" })
        {
            var link = Path.Combine(folder, "mods");
            if (Directory.Exists(link) && (File.GetAttributes(link) & FileAttributes.ReparsePoint) != 0)
                Directory.Delete(link);
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void PathGuard_RefusesEscapesLinksAndWrongRoots()
    {
        // The forbid file sits outside the root and does not exist yet, so nothing is forbidden
        // until it is written further down.
        var noForbidFile = Path.Combine(_root + "-outside", "dev-forbid.txt");
        var guard = RootedPathGuard.ForD2RRoot(_root, RunMode.DryRun, noForbidFile);
        Assert.Equal(Path.Combine(_root, "mods", "a.txt"), guard.Target("mods/a.txt"));

        // Refused: empty, parent steps, absolute paths, backslashes, a drive-relative path and an
        // empty segment. Only forward-slash relative paths with plain segments pass.
        foreach (var escape in new[] { "", "../a.txt", "mods/../../a.txt", "/etc/passwd", "mods\\a.txt", "C:a.txt", "mods//a.txt" })
            AssertRefused(RefusalCode.PathRefused, () => guard.Target(escape));

        // A link inside the root is not followed, and a link is not a root.
        var outside = Directory.CreateDirectory(_root + "-outside").FullName;
        Link(Path.Combine(_root, "mods"), outside);
        AssertRefused(RefusalCode.PathRefused, () => guard.Target("mods/a.txt"));
        AssertRefused(RefusalCode.PathRefused, () => RootedPathGuard.ForD2RRoot(Path.Combine(_root, "mods"), RunMode.DryRun, noForbidFile));

        // A dry run only below the temp folder; a live run never on a dry-run folder; never a forbidden folder.
        AssertRefused(RefusalCode.NotADryRunRoot, () => RootedPathGuard.ForD2RRoot(Path.GetTempPath(), RunMode.DryRun, noForbidFile));
        AssertRefused(RefusalCode.NotADryRunRoot, () => RootedPathGuard.ForD2RRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), RunMode.DryRun, noForbidFile));
        var fake = FakeD2RRoot.Create(Path.Combine(_root, "fake"), "3.4.95032.0", new Dictionary<string, byte[]>());
        // A folder made as a fake root is refused for a live run.
        AssertRefused(RefusalCode.LiveActionInDryRun, () => RootedPathGuard.ForD2RRoot(fake, RunMode.Live, noForbidFile));
        File.WriteAllText(noForbidFile, _root + Environment.NewLine);
        // The forbid file lists _root, and the fake root lies below it, so it is now refused even
        // for a dry run that passed before.
        AssertRefused(RefusalCode.PathRefused, () => RootedPathGuard.ForD2RRoot(fake, RunMode.DryRun, noForbidFile));
    }

    /// <summary>
    /// The expected text joins Root, UninstallFolder, RemoveSettings, UpdatedFrom and UpdateOkEvent
    /// with '|', and nulls print empty. Flags ignore case, and a process path naming the setup
    /// program selects Setup. The last case has a trailing --root with no value, a two-part version
    /// and an event name without the FENSAREN prefix, and it leaves every value unset.
    /// </summary>
    [Theory]
    [InlineData("", null, LauncherMode.Run, "||False||")]
    [InlineData("--SETUP", null, LauncherMode.Setup, "||False||")]
    [InlineData("", "/home/player/Downloads/FENSAREN-Setup-0.2.0.exe", LauncherMode.Setup, "||False||")]
    [InlineData("--setup --uninstall", null, LauncherMode.Uninstall, "||False||")]
    [InlineData("--uninstall --uninstall-run /opt/fensaren --remove-settings", null, LauncherMode.HandleUninstall, "|/opt/fensaren|True||")]
    [InlineData("--root /games/d2r --updated 1.2.3 --update-ok-event FENSAREN.Update.0123456789abcdef0123456789abcdef", null,
        LauncherMode.Run, "/games/d2r||False|1.2.3|FENSAREN.Update.0123456789abcdef0123456789abcdef")]
    [InlineData("--updated 1.2 --update-ok-event D2O.Update.0123456789abcdef0123456789abcdef --root", null, LauncherMode.Run, "||False||")]
    public void LaunchArguments_Modes(string args, string? processPath, LauncherMode mode, string values)
    {
        // Splitting on spaces and dropping empty parts mimics the argument array a process gets.
        var parsed = LaunchArguments.Parse(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), processPath);

        Assert.Equal(mode, parsed.Mode);
        Assert.Equal(values, $"{parsed.Root}|{parsed.UninstallFolder}|{parsed.RemoveSettings}|{parsed.UpdatedFrom}|{parsed.UpdateOkEvent}");
    }

    private static void AssertRefused(RefusalCode code, Action action) =>
        Assert.Equal(code, Assert.Throws<LauncherRefusalException>(action).Code);

    private static void Link(string link, string target)
    {
        // Windows gets a directory junction, which mklink makes without elevation; other systems
        // get a symbolic link. Dispose finds either one by its reparse-point attribute.
        var windows = Path.DirectorySeparatorChar == '\\';
        using var process = Process.Start(new ProcessStartInfo(
            windows ? "cmd.exe" : "ln",
            windows ? $"/c mklink /J \"{link}\" \"{target}\"" : $"-s \"{target}\" \"{link}\"") { UseShellExecute = false })!;
        process.WaitForExit();
    }
}
