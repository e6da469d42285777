namespace FENSAREN.Launcher.Launch;

/// <summary>The exact command line the launcher uses — no shell, program directly:
/// D2RLoader.exe -mod &lt;modName&gt; -txt, cwd the game folder. The launcher passes the one core query
/// argument (-txt), never -mpq.</summary>
public sealed record LaunchLine(string Executable, IReadOnlyList<string> Arguments, string WorkingDirectory)
{
    public static LaunchLine Client(string d2rRoot, string modName)
    {
        LauncherInfo.ValidateInstallModName(modName);
        return new LaunchLine(Path.Combine(d2rRoot, "D2RLoader.exe"), ["-mod", modName, "-txt"], d2rRoot);
    }

    /// <summary>Canonical display form: the program is shown by its simple name.</summary>
    public string Short => "D2RLoader.exe " + string.Join(' ', Arguments);

    /// <summary>Command line for display: the program quoted, arguments with spaces quoted.</summary>
    public string CommandLine
        => "\"" + Executable + "\"" + string.Concat(Arguments.Select(a => " " + (a.Contains(' ', StringComparison.Ordinal) ? "\"" + a + "\"" : a)));
}
