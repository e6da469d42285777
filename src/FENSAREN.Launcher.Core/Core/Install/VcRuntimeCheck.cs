namespace FENSAREN.Launcher.Core.Install;

/// <summary>
/// Does the machine have the Microsoft Visual C++ 2015-2022
/// Redistributable? The check is file based: it looks for the
/// redistributable's own DLLs in the system folder.
/// </summary>
public static class VcRuntimeCheck
{
    /// <summary>
    /// The official VC++ 2015-2022 Redistributable, x64.
    /// </summary>
    public const string DownloadUrl =
        "https://aka.ms/vs/17/release/vc_redist.x64.exe";

    /// <summary>
    /// The folder the check reads: the Windows folder's System32.
    /// </summary>
    public static string DefaultSystemFolder =>
        Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.Windows), "System32");

    /// <summary>
    /// The system32 files the redistributable brings: the three base
    /// runtime DLLs plus the C++ atomic-wait library.
    /// </summary>
    public static IReadOnlyList<string> RequiredFiles { get; } =
    [
        "msvcp140.dll",
        "vcruntime140.dll",
        "vcruntime140_1.dll",
        "msvcp140_atomic_wait.dll",
    ];

    /// <summary>
    /// The required files not present in systemFolder (default: the
    /// machine's own). Empty result = redistributable found.
    /// </summary>
    public static IReadOnlyList<string> Missing(string? systemFolder = null)
    {
        // Null selects the machine's own System32. A caller can pass any other folder instead.
        string folder = systemFolder ?? DefaultSystemFolder;
        var missing = new List<string>();
        // The result keeps the order of RequiredFiles and holds bare file names, not paths. Every
        // call checks the disk again because nothing is cached.
        missing.AddRange(RequiredFiles.Where(
            name => !File.Exists(Path.Combine(folder, name))));
        return missing.AsReadOnly();
    }
}
