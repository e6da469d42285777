using System.Collections.Generic;
using FENSAREN.Launcher.Install;

namespace FENSAREN.Launcher.Play;

/// <summary>
/// Outcome of a repair run: what was installed, written and checked, and any problems found.
/// </summary>
public sealed record RepairReport(
    string Root,
    string SignedInAs,
    string LadderName,
    int BundleRevision,
    string LoaderVersion,
    IReadOnlyList<string> LoaderFilesInstalled,
    int FilesWritten,
    int FilesChecked,
    IReadOnlyList<string> Problems,
    WidescreenToggleState Widescreen)
{
    /// <summary>
    /// The run counts as successful only when no problems were recorded; file counts and installed
    /// loader files are ignored.
    /// </summary>
    public bool Ok => Problems.Count == 0;
}
