using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using FENSAREN.Launcher.Settings;

namespace FENSAREN.Launcher.Install;

/// <summary>
/// Optional one-click self-install. Pure install mechanics; nothing elevated, nothing
/// requires install: the launcher also runs as a plain folder copy.
///
/// The install is flat: the install folder holds the launcher's own exe, every launcher
/// helper that actually ships in the publish output, and nothing else.
/// </summary>
public static partial class SelfInstaller
{
    /// <summary>The Desktop/Start Menu shortcut name.</summary>
    public const string ShortcutName = "FENSAREN.lnk";

    /// <summary>The NTFS stream Windows writes for downloaded files. We delete it from every
    /// installed file, so FENSAREN never trips the SmartScreen/Zone.Identifier warning.</summary>
    public const string ZoneIdentifierStream = ":Zone.Identifier";

    /// <summary>Infix of the staged copy next to its destination during an atomic install
    /// (see <see cref="CopyAtomically"/>): <c>&lt;file&gt;.install-&lt;id&gt;.tmp</c>.</summary>
    public const string InstallTempInfix = ".install-";

    /// <summary>Name used when the canonical Desktop/Start Menu shortcut already points
    /// somewhere else; ours then gets this unique second name so the other target stays intact.</summary>
    public const string FallbackShortcutName = "FENSAREN Modern.lnk";

    private const string ShortcutDescription = "FENSAREN launcher: sign in and play on the FENSAREN realm";

    /// <summary>
    /// Whether the running copy is the installed one. <c>true</c> for the primary launcher exe
    /// and every copied companion, against the (overridable, for tests) install folder.
    /// </summary>
    public static bool IsInstalled(string processPath, string? installFolder = null)
    {
        // A null or empty process path never counts as installed.
        if (string.IsNullOrEmpty(processPath))
            return false;
        // GetDirectoryName returns no trailing separator, so the folder is trimmed to match. An
        // exe in a subfolder of the install folder does not count.
        var folder = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(installFolder ?? LauncherPaths.InstallFolder));
        return string.Equals(
            Path.GetDirectoryName(Path.GetFullPath(processPath)),
            folder,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Helper launcher exes the publish profile bundles with their metadata and
    /// runtime; copied into the install only where the profile produced the file.</summary>
    private static readonly string[] CompanionApps = ["fensaren-launcher.exe"];

    /// <summary>Non-code files copied next to the exe when they exist ("helpers") --
    /// best-effort.</summary>
    private static readonly string[] CompanionFiles = ["FENSAREN-Play.cmd"];

    /// <summary>
    /// The launcher's own files the running build actually ships, resolved from its publish
    /// output folder: <paramref name="exeName"/> itself, plus, for every launcher helper the
    /// profile actually bundles (its <c>.deps.json</c> sits next to it), exactly the exe, dll,
    /// deps.json, runtimeconfig.json, pdb and the assets its deps.json lists; plus the optional
    /// helper files that exist. Installing is copying exactly this set, nothing else.
    /// </summary>
    public static IReadOnlyList<string> LauncherFiles(string sourceFolder, string exeName)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourceFolder);
        ArgumentException.ThrowIfNullOrEmpty(exeName);
        var source = Path.GetFullPath(sourceFolder);
        // The exe must exist even for the single-file build. Everything else is optional.
        if (!File.Exists(Path.Combine(source, exeName)))
            throw new FileNotFoundException("The launcher exe is not in its folder.", Path.Combine(source, exeName));

        // Without a deps.json next to the exe this is the single-file build: the exe alone
        // (no library pair, no helper, no PDB).
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase) { exeName };
        // The deps.json is named after the assembly, not the file. A renamed FENSAREN-Setup.exe
        // whose assembly is FENSAREN is looked up as FENSAREN.deps.json.
        if (!File.Exists(Path.Combine(source, Stem(source, exeName) + ".deps.json")))
            return [exeName];
        // The main exe comes first, then each helper. A helper missing its exe or its deps.json
        // contributes nothing.
        foreach (var app in CompanionApps.Prepend(exeName))
        {
            var stem = Stem(source, app);
            var depsName = stem + ".deps.json";
            if (!File.Exists(Path.Combine(source, app)) || !File.Exists(Path.Combine(source, depsName)))
                continue;                              // this build publishes no such helper
            names.Add(app);
            names.Add(stem + ".dll");
            names.Add(depsName);
            names.Add(stem + ".runtimeconfig.json");
            // The .pdb names are speculative, and so is the .pdb per library below. The final
            // filter drops any that do not exist.
            names.Add(stem + ".pdb");
            // The helper's own deps.json lists the assemblies the profile bundles next to it,
            // and each of those files can have its own .pdb beside it.
            foreach (var library in DepsAssets(Path.Combine(source, depsName)))
            {
                names.Add(library);
                names.Add(Path.ChangeExtension(library, ".pdb"));
            }
        }
        foreach (var file in CompanionFiles)
            names.Add(file);
        // The case-insensitive set removes duplicates across helpers and keeps the order stable.
        // Only files present in the source folder are returned.
        return names.Where(name => File.Exists(Path.Combine(source, name))).ToList();
    }

    /// <summary>
    /// The <c>runtime</c> assets and the localized <c>resources</c> assets a helper's
    /// <c>.deps.json</c> lists: runtime assets as flat file names, resources under their
    /// locale folder.
    /// </summary>
    private static IEnumerable<string> DepsAssets(string depsJson)
    {
        // Refusing to parse an absurd file is a hang guard: the deps.json sits in a folder the
        // operator pointed the installer at, so it is untrusted, local input.
        var file = new FileInfo(depsJson);
        if (file.Length > 4 * 1024 * 1024)
            throw new LauncherRefusalException(
                RefusalCode.Install, $"{depsJson} is too large to be the launcher's own deps.json.");
        // DepsAssets is an iterator, so this size check and the parse run only when the caller
        // enumerates it, not when it is called. A refusal therefore surfaces inside LauncherFiles'
        // foreach.
        using var document = JsonDocument.Parse(File.ReadAllBytes(depsJson));
        var root = document.RootElement;
        // A deps.json without an object "targets" adds no assets, so only the fixed per-helper
        // names remain.
        if (!root.TryGetProperty("targets", out var targets) || targets.ValueKind != JsonValueKind.Object)
            yield break;
        foreach (var target in targets.EnumerateObject())
        {
            if (target.Value.ValueKind != JsonValueKind.Object)
                continue;
            foreach (var library in target.Value.EnumerateObject())
            {
                if (library.Value.ValueKind != JsonValueKind.Object)
                    continue;
                if (library.Value.TryGetProperty("runtime", out var runtime) &&
                    runtime.ValueKind == JsonValueKind.Object)
                    foreach (var path in runtime.EnumerateObject())
                    {
                        // Runtime keys such as "lib/net8.0/Foo.dll" are cut to "Foo.dll", because
                        // the install is flat.
                        var fileName = Path.GetFileName(path.Name.Replace('/', Path.DirectorySeparatorChar));
                        if (IsPlainName(fileName))
                            yield return fileName;
                    }
                if (library.Value.TryGetProperty("resources", out var resources) &&
                    resources.ValueKind == JsonValueKind.Object)
                    foreach (var path in resources.EnumerateObject())
                    {
                        var fileName = Path.GetFileName(path.Name.Replace('/', Path.DirectorySeparatorChar));
                        // Example: key "lib/net8.0/de/Foo.resources.dll" with locale "de" yields
                        // "de/Foo.resources.dll", with the platform separator. A resource without
                        // a string locale is dropped.
                        var locale = path.Value.ValueKind == JsonValueKind.Object &&
                            path.Value.TryGetProperty("locale", out var loc)
                            ? loc.GetString()
                            : null;
                        // A locale must also be a plain name. That keeps values such as ".." or
                        // ones with separators from putting a resource outside the source and
                        // install folders.
                        if (IsPlainName(fileName) && locale is not null && IsPlainName(locale))
                            yield return Path.Combine(locale, fileName);
                    }
            }
        }
    }

    /// <summary>The name an exe's deps.json, dll and pdb carry: its assembly's name, which a net48 exe keeps when the
    /// file is renamed (FENSAREN-Setup.exe is still FENSAREN); the file name when it is no assembly.</summary>
    private static string Stem(string folder, string exe)
    {
        try
        {
            // A native exe throws BadImageFormatException here and falls back to its file name.
            return AssemblyName.GetAssemblyName(Path.Combine(folder, exe)).Name;
        }
        catch (Exception ex) when (ex is IOException or BadImageFormatException or ArgumentException)
        {
            return Path.GetFileNameWithoutExtension(exe);
        }
    }

    /// <summary>Whether <paramref name="name"/> is a plain file or directory name, with no path
    /// separators, root markers, or other surprise.</summary>
    private static bool IsPlainName(string name) =>
        !string.IsNullOrEmpty(name) && name != "." && name != ".." &&
        name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>
    /// Copies the running launcher's own files into <paramref name="installFolder"/>, into
    /// the same flat layout: this copy's own files keep their names, and nothing else in the
    /// folder is touched. Other files there stay (non-destructive), and older launcher
    /// versions are simply replaced. Each file lands atomically (<see cref="CopyAtomically"/>)
    /// and has its zone stream stripped, so a crash mid-install never leaves the launcher on a
    /// half-written exe. Returns the installed <paramref name="targetExeName"/> path;
    /// <paramref name="targetExeName"/> defaults to <paramref name="exeName"/>. Only the
    /// single-file build may be installed under another name.
    /// </summary>
    public static string CopyTo(
        string sourceFolder, string exeName, string installFolder, string? targetExeName = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourceFolder);
        ArgumentException.ThrowIfNullOrEmpty(exeName);
        var installedName = targetExeName ?? exeName;
        // The installed name is checked before anything is copied.
        if (!IsPlainName(installedName) || !installedName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "The installed exe name must be a plain .exe file name.", nameof(targetExeName));
        var source = Path.GetFullPath(sourceFolder);
        var destination = Path.GetFullPath(installFolder);
        var isRename = !string.Equals(exeName, installedName, StringComparison.OrdinalIgnoreCase);
        // Same folder and same name means the files are already in place. Same folder with a
        // rename still copies the exe under its new name.
        if (SameFolder(source, destination) && !isRename)
            return Path.Combine(destination, installedName);

        // The exact set this build owns: one exe for the single-file build, the exe,
        // the library pair and the helpers for the framework-dependent build (LauncherFiles).
        var files = LauncherFiles(source, exeName);
        // A rename is refused only when the build has more than one file and the exe's assembly
        // name equals its file name. A single-file build, or an exe whose assembly name already
        // differs from its file name, passes.
        if (isRename && files.Count != 1 && Stem(source, exeName) == Path.GetFileNameWithoutExtension(exeName))
        {
            // A source with extra loadable assemblies would need those files renamed too,
            // so refuse it up front.
            throw new LauncherRefusalException(
                RefusalCode.Install,
                $"Only the single-file FENSAREN can install itself as {installedName}; " +
                $"{exeName} in {source} is a framework-dependent build.");
        }

        foreach (var file in files)
        {
            // Every file keeps its own name except the exe itself, which takes the installed name.
            var target = Path.Combine(destination,
                string.Equals(file, exeName, StringComparison.OrdinalIgnoreCase) ? installedName : file);
            // Resource assets live under a locale subfolder, which may not exist yet in the
            // install folder.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            CopyAtomically(Path.Combine(source, file), target);
            // The mark is stripped from the final file after the move, not from the staging copy.
            RemoveMarkOfTheWeb(target);
        }
        return Path.Combine(destination, installedName);
    }

    /// <summary>
    /// Deletes a file's <c>:Zone.Identifier</c> NTFS stream -- the zone-of-origin
    /// marker Windows writes on everything downloaded from the internet, which is
    /// what makes SmartScreen/MotW prompt before an app may run. Best-effort and
    /// idempotent: a missing stream is the common case (local copies), and failure to
    /// remove it must never fail an install. Returns <c>true</c> only when a stream was
    /// there and is now gone.
    /// </summary>
    public static bool RemoveMarkOfTheWeb(string file)
    {
        ArgumentException.ThrowIfNullOrEmpty(file);
        // Example: "C:\x\a.exe" becomes "C:\x\a.exe:Zone.Identifier", the alternate stream of the
        // same file.
        var stream = Path.GetFullPath(file) + ZoneIdentifierStream;
        try
        {
            if (!File.Exists(stream))
                return false;
            File.Delete(stream);
            // Returns true only if the stream is confirmed gone after the delete.
            return !File.Exists(stream);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            return false;                          // best effort; see above
        }
    }

    /// <summary>
    /// The file version an executable reports for itself (<c>FileVersionInfo</c>), or
    /// <c>null</c> when the file is absent or unreadable; never throws for an unreadable file.
    /// </summary>
    public static string? FileVersionOf(string exe)
    {
        ArgumentException.ThrowIfNullOrEmpty(exe);
        try
        {
            return File.Exists(exe) ? System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion : null;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;                          // a locked or unreadable exe reports no version
        }
    }

    /// <summary>
    /// Copies <paramref name="source"/> over <paramref name="destination"/> so that either the
    /// old file is still whole, or the new one is, never a write in progress (with a plain
    /// <c>File.Copy(overwrite: true)</c> a power cut mid-write leaves a partial exe). The
    /// content is first written to its own file in the same folder (same volume, so the final
    /// rename needs no byte copying), then <see cref="File.Move(string,string,bool)"/> swaps it
    /// over the destination. A failed copy removes its staging file.
    /// </summary>
    public static void CopyAtomically(string source, string destination)
    {
        ArgumentException.ThrowIfNullOrEmpty(source);
        ArgumentException.ThrowIfNullOrEmpty(destination);
        // The staging file sits next to the destination so the move stays on one volume. Example:
        // "FENSAREN.exe.install-<32 hex digits>.tmp", since the "N" format has no hyphens.
        var scratch = destination + InstallTempInfix + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Copying with overwrite off means an existing file that happens to have the scratch
            // name is never reused.
            File.Copy(source, scratch, overwrite: false);
            File.Move(scratch, destination, overwrite: true);
        }
        catch
        {
            // File.Delete on a scratch file that was never created does not throw. Cleanup errors
            // are swallowed so the original exception is the one rethrown.
            try { File.Delete(scratch); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// Whether the running launcher's own files differ from what is installed at
    /// <paramref name="installFolder"/>, the test for an outdated installed copy, over the
    /// same set <see cref="CopyTo"/> copies: the exact <see cref="LauncherFiles"/> set,
    /// name-paired by file size and SHA-256. <c>false</c> when source and install are the same
    /// folder or nothing is installed there.
    /// </summary>
    public static bool NeedsUpdate(string sourceFolder, string exeName, string installFolder)
    {
        var source = Path.GetFullPath(sourceFolder);
        var destination = Path.GetFullPath(installFolder);
        // Without the installed exe nothing counts as installed, whatever other files are there.
        if (SameFolder(source, destination) || !File.Exists(Path.Combine(destination, exeName)))
        {
            return false;
        }

        // Only the source's set is compared. Extra files in the install folder never trigger an
        // update.
        foreach (var file in LauncherFiles(source, exeName))
        {
            var current = new FileInfo(Path.Combine(source, file));
            var installed = new FileInfo(Path.Combine(destination, file));
            // The length check runs first, so files of different sizes are never hashed.
            if (!installed.Exists ||
                installed.Length != current.Length ||
                !Sha256(current.FullName).SequenceEqual(Sha256(installed.FullName)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The SHA-256 of a file's content, opened read-only while allowing other readers
    /// and writers.</summary>
    private static byte[] Sha256(string path)
    {
        // The sharing flags let the hash open files that another process, such as the running
        // launcher, holds open.
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        return System.Security.Cryptography.SHA256.HashData(stream);
    }

    /// <summary>
    /// This is a plain string comparison. Callers pass GetFullPath results so relative forms match.
    /// </summary>
    private static bool SameFolder(string a, string b) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(a),
            Path.TrimEndingDirectorySeparator(b),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>The two canonical shortcut locations: Desktop, and the Start Menu's
    /// user Programs folder.</summary>
    public static IReadOnlyList<string> ShortcutPaths() =>
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName),
    ];

    /// <summary>
    /// Native <c>IShellLinkW</c> (ShlObj.h), declared by hand as the shell's public contract.
    /// Only a few members are called; the vtable slots of the others must still be declared,
    /// in their documented order, for the slots we do call to line up.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        /// <summary>
        /// This is vtable slot 3, right after IUnknown's three methods.
        /// </summary>
        void GetPath(
            [Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder file,
            int maxPath, nint findData, uint flags);
        void GetIDList(out nint idList);                                          // vtable slot 4
        void SetIDList(nint idList);                                              // 5
        void GetDescription([Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName); // 6
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);       // 7
        void GetWorkingDirectory(
            [Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath); // 8
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);   // 9
        void GetArguments(
            [Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath); // 10
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);         // 11
        void GetHotkey(out short hotkey);                                         // 12
        void SetHotkey(short hotkey);                                             // 13
        void GetShowCmd(out int showCmd);                                         // 14
        void SetShowCmd(int showCmd);                                             // 15
        void GetIconLocation(
            [Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath,
            int maxIconPath, out int iconIndex);                                  // 16
        void SetIconLocation(
            [MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);    // 17
        void SetRelativePath(
            [MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved); // 18
        void Resolve(nint window, uint flags);                                    // 19
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);              // 20
    }

    /// <summary>
    /// Creates/overwrites one <c>.lnk</c> at <paramref name="shortcutPath"/> pointing at
    /// <paramref name="targetExe"/>; working directory set to the exe's folder so the launcher
    /// finds its sibling files, icon taken from the exe. Replacing an existing shortcut is the
    /// caller's choice: the caller decides which path to pass. Throws like any COM failure
    /// otherwise (<see cref="COMException"/>).
    /// </summary>
    public static void CreateShortcut(string shortcutPath, string targetExe, string description)
    {
        ArgumentException.ThrowIfNullOrEmpty(shortcutPath);
        ArgumentException.ThrowIfNullOrEmpty(targetExe);
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        // Creating ShellLink instantiates the shell's COM object. The cast queries it for
        // IShellLinkW.
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(targetExe);
            link.SetWorkingDirectory(Path.GetDirectoryName(targetExe)!);
            link.SetDescription(description);
            // Index 0 uses the first icon in the exe.
            link.SetIconLocation(targetExe, 0);
            ((global::System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(shortcutPath, fRemember: true);
        }
        finally
        {
            // The COM object is released now rather than at finalization, on success and on
            // failure alike.
            Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>
    /// One-click install: copies the launcher into <paramref name="installFolder"/> and points
    /// our shortcuts at the installed exe. Returns the installed exe path and which shortcut
    /// locations were (re)created.
    /// </summary>
    public static (string InstalledExe, IReadOnlyList<string> Shortcuts) Install(
        string sourceFolder,
        string exeName,
        string? installFolder = null,
        IReadOnlyList<string>? shortcuts = null,
        string? targetExeName = null)
    {
        var installed = CopyTo(
            sourceFolder, exeName, installFolder ?? LauncherPaths.InstallFolder, targetExeName);
        // Shortcuts are made only after the copy succeeds. A strict shortcut failure then throws,
        // with the files already installed.
        return (installed, MakeShortcuts(installed, shortcuts));
    }

    /// <summary>
    /// Points shortcuts at the installed exe, STRICT: throws on the first location that
    /// cannot be created (<see cref="MakeShortcutsBestEffort"/> tolerates failures).
    /// </summary>
    public static IReadOnlyList<string> MakeShortcuts(
        string exe, IReadOnlyList<string>? shortcuts = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(exe);
        List<string> done = [];
        // With no list given, this means the Desktop and Start Menu locations.
        foreach (var wanted in shortcuts ?? ShortcutPaths())
        {
            var path = ShortcutPathFor(wanted, exe);
            CreateShortcut(path, exe, ShortcutDescription);
            done.Add(path);
        }
        return done;
    }

    /// <summary>
    /// <see cref="MakeShortcuts"/> for the user-facing install: a shortcut that cannot
    /// be created (locked, restricted folder) is tolerated and reported instead of
    /// discarding the whole launcher copy, which is already in place.
    /// </summary>
    public static ShortcutResult MakeShortcutsBestEffort(
        string exe, IReadOnlyList<string>? shortcuts = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(exe);
        List<string> made = [];
        List<ShortcutFailure> failed = [];
        foreach (var wanted in shortcuts ?? ShortcutPaths())
        {
            // Starting from the requested path means a failure inside ShortcutPathFor is reported
            // under that path.
            var path = wanted;
            try
            {
                path = ShortcutPathFor(wanted, exe);
                CreateShortcut(path, exe, ShortcutDescription);
                made.Add(path);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException
                or COMException or ArgumentException or NotSupportedException or DllNotFoundException)
            {
                failed.Add(new ShortcutFailure(path, ex.Message));
            }
        }
        return new ShortcutResult(made, failed);
    }

    /// <summary>
    /// The path a shortcut targeting <paramref name="exe"/> should live at, given that
    /// <paramref name="wanted"/> may already hold someone else's shortcut: a shortcut at the
    /// canonical path that points elsewhere falls back to a unique second name instead of
    /// being rewritten.
    /// </summary>
    private static string ShortcutPathFor(string wanted, string exe)
    {
        if (!File.Exists(wanted))
        {
            return wanted;
        }

        var target = ShortcutTarget(wanted);
        // Only a readable target that differs leads to the fallback name. An unreadable shortcut
        // is overwritten at the canonical path. The fallback path itself is written without this
        // check.
        return target is not null &&
               !string.Equals(Path.GetFullPath(target), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(Path.GetDirectoryName(wanted)!, FallbackShortcutName)
            : wanted;
    }

    /// <summary>
    /// The path a <c>.lnk</c> resolves to, read through the same <c>IShellLinkW</c> the
    /// installer writes shortcuts with, or <c>null</c> when it cannot be read. Used to tell
    /// whether a canonical shortcut is ours before anything replaces it.
    /// </summary>
    public static string? ShortcutTarget(string shortcutPath)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            ((global::System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(shortcutPath, 0);
            // The buffer capacity is passed as the maximum path length GetPath may write.
            var target = new StringBuilder(1024);
            link.GetPath(target, target.Capacity, nint.Zero, 0);
            // An empty path counts as unreadable.
            return target.Length == 0 ? null : target.ToString();
        }
        catch (COMException)
        {
            // Only COM failures map to null. Any other exception propagates to the caller.
            return null;
        }
        finally
        {
            Marshal.FinalReleaseComObject(link);
        }
    }
}

/// <summary>
/// One shortcut that could not be (re)created: its (resolved) path and why. The install
/// continues without it; the launcher installation itself is already in place.
/// </summary>
public sealed record ShortcutFailure(string Shortcut, string Reason);

/// <summary>
/// The outcome of shortcut (re)creation in best-effort mode: the shortcuts pointed at
/// the installed exe (<paramref name="Made"/>), and the ones that could not be and why
/// (<paramref name="Failed"/>).
/// </summary>
public sealed record ShortcutResult(
    IReadOnlyList<string> Made,
    IReadOnlyList<ShortcutFailure> Failed);
