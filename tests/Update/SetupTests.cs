/*
 * Runs SelfInstaller's copy of a build folder into an install folder and Uninstaller's removal,
 * each test in its own temp folder that Dispose deletes. DepsJson supplies the runtime and
 * resource files a build lists; the test build also holds files it does not list, and the expected
 * install contents show which of those are copied. Files creates a folder of small text files,
 * making subfolders for names that hold a path, and returns its full path.
 */
using FENSAREN.Launcher.Core.Install;
using FENSAREN.Launcher.Install;
using Xunit;

namespace FENSAREN.Tests.Update;

/// <summary>Setup's copy of the launcher into its install folder, and the uninstall.</summary>
public sealed class SetupTests : IDisposable
{
    /// <summary>The shape of the deps.json the app's net48 build writes (GenerateDependencyFile).</summary>
    private const string DepsJson = """
        {
          "runtimeTarget": { "name": ".NETFramework,Version=v4.8/", "signature": "" },
          "targets": {
            ".NETFramework,Version=v4.8": {},
            ".NETFramework,Version=v4.8/": {
              "FENSAREN/1.0.0": { "dependencies": { "System.Text.Json": "10.0.15" }, "runtime": { "FENSAREN.exe": {} } },
              "System.Text.Json/10.0.15": { "runtime": { "lib/net462/System.Text.Json.dll": {} } },
              "FENSAREN.Launcher.Core/1.0.0": {
                "runtime": { "FENSAREN.Launcher.Core.dll": {} },
                "resources": { "de/FENSAREN.Launcher.Core.resources.dll": { "locale": "de" } }
              }
            }
          }
        }
        """;

    /// <summary>
    /// Created in the field initializer, so the folder exists before any test runs; FullName gives
    /// its absolute path.
    /// </summary>
    private readonly string _temp = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "fensaren-setup-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public void CopyTo_InstallsWhatTheDepsJsonLists_KeepsOtherFiles_AndNeedsUpdateSeesAChangedDll()
    {
        var build = Files("build", ("FENSAREN.exe", "exe"), ("FENSAREN.deps.json", DepsJson), ("FENSAREN.pdb", "pdb"),
            ("System.Text.Json.dll", "json"), ("FENSAREN.Launcher.Core.dll", "core"),
            (Path.Combine("de", "FENSAREN.Launcher.Core.resources.dll"), "de"), ("NotListed.dll", "not the launcher's"));
        // A user's file already in the install folder, to show the copy leaves it alone.
        var install = Files("install", ("user.txt", "kept"));

        // The result is the path of the installed exe.
        var installed = SelfInstaller.CopyTo(build, "FENSAREN.exe", install, "FENSAREN.exe");

        Assert.Equal(Path.Combine(install, "FENSAREN.exe"), installed);
        // The .pdb is copied though the deps.json does not list it, NotListed.dll is not, and
        // user.txt is kept; paths use '/' and sort ordinally, so upper case comes before lower
        // case.
        Assert.Equal(
            new[] { "FENSAREN.Launcher.Core.dll", "FENSAREN.deps.json", "FENSAREN.exe", "FENSAREN.pdb", "System.Text.Json.dll", "de/FENSAREN.Launcher.Core.resources.dll", "user.txt" },
            Directory.GetFiles(install, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(install.Length + 1).Replace(Path.DirectorySeparatorChar, '/')).OrderBy(f => f, StringComparer.Ordinal));
        // Right after the copy nothing differs; changing the content of one listed DLL in the
        // build makes NeedsUpdate true.
        Assert.False(SelfInstaller.NeedsUpdate(build, "FENSAREN.exe", install));
        File.WriteAllText(Path.Combine(build, "System.Text.Json.dll"), "JSON");
        Assert.True(SelfInstaller.NeedsUpdate(build, "FENSAREN.exe", install));
    }

    [Fact]
    public void CopyTo_InstallsARenamedSetupCopyAsFENSARENExe_WithTheLibrariesOfItsAssembly()
    {
        // A net48 exe keeps its assembly name when the file is renamed, and so its deps.json's name.
        var build = Files("setup", ("FENSAREN.Tests.deps.json", DepsJson), ("FENSAREN.Launcher.Core.dll", "core"));
        // The test assembly itself becomes the setup exe; its assembly name stays FENSAREN.Tests,
        // which is why the deps.json carries that name.
        File.Copy(typeof(SetupTests).Assembly.Location, Path.Combine(build, "FENSAREN-Setup.exe"));
        // Not created beforehand: CopyTo must create the install folder itself.
        var install = Path.Combine(_temp, "install");

        Assert.Equal(Path.Combine(install, "FENSAREN.exe"), SelfInstaller.CopyTo(build, "FENSAREN-Setup.exe", install, "FENSAREN.exe"));
        Assert.True(File.Exists(Path.Combine(install, "FENSAREN.Launcher.Core.dll")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Uninstall_RemovesTheFolderAndTheEntry_TheSettingsOnlyWhenAsked_AndKeepsDevForbid(bool removeSettings)
    {
        var install = Files("Programs/FENSAREN", ("FENSAREN.exe", "exe"), ("FENSAREN.Launcher.Core.dll", "core"), ("de/x.resources.dll", "de"));
        var state = Files("FENSAREN/Launcher", ("settings.json", "{}"), (Uninstaller.KeptStateFile, "forbid"));
        var desktop = Files("Desktop", ("FENSAREN.lnk", "not a shortcut FENSAREN can read here"));
        // A per-run key name under Software keeps test runs from touching one another's entry.
        var entry = new UninstallEntry(@"Software\FENSAREN.Tests." + Guid.NewGuid().ToString("N"));
        entry.Write(install, "0.1.0", 1234);

        // Without removeSettings the state folder is passed as null, and the lambda reports no
        // running launcher.
        var report = Uninstaller.Run(install, entry, removeSettings ? state : null, TimeSpan.FromSeconds(5),
            [desktop], expectedInstallFolder: install, runningFENSAREN: () => []);

        Assert.True(report.ProgramFolderRemoved && report.EntryRemoved);
        Assert.False(Directory.Exists(install));
        Assert.Null(entry.Read());
        // SettingsRemoved is null when no state folder was given, and true when it was removed.
        Assert.Equal(removeSettings ? true : (bool?)null, report.SettingsRemoved);
        Assert.Equal(!removeSettings, File.Exists(Path.Combine(state, "settings.json")));
        // The kept state file survives in both cases.
        Assert.True(File.Exists(Path.Combine(state, Uninstaller.KeptStateFile)));
        // A .lnk FENSAREN cannot read is left; under Mono the shell's COM object is missing (Windows boundary): reported, not fatal.
        Assert.Empty(report.ShortcutsRemoved);
        Assert.True(File.Exists(Path.Combine(desktop, "FENSAREN.lnk")));
        Assert.Equal(Type.GetType("Mono.Runtime") is null ? 0 : 1, report.Problems.Count(p => p.StartsWith("A shortcut could not be removed")));
    }

    /// <summary>A folder under the test's temp folder holding the given files.</summary>
    private string Files(string folder, params (string Name, string Text)[] files)
    {
        var path = Path.Combine(_temp, folder);
        Directory.CreateDirectory(path);
        foreach (var (name, text) in files)
        {
            // Creates the subfolder of a name that holds a path, such as de/x.resources.dll.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(path, name))!);
            File.WriteAllText(Path.Combine(path, name), text);
        }

        return Path.GetFullPath(path);
    }
}
