using FENSAREN.Api.Ladders;
using FENSAREN.Launcher.Install;
using FENSAREN.Launcher.Safety;
using FENSAREN.Launcher.Settings;

namespace FENSAREN.Launcher.Core.Install;

/// <summary>
/// The one-time folder check. Three verdicts: the chosen folder is a
/// D2R root, it is not a test folder, and D2R.exe's FileVersion matches
/// the expected build.
/// </summary>
public static class SetupFolderCheck
{
    /// <summary>
    /// The full first-run check: most refusals carry their own text.
    /// On the version the player may "Continue anyway": Play still
    /// checks the realm's version before every game.
    /// </summary>
    public static SetupFolderResult Check(string folder)
    {
        // The launcher's own values: the build it expects, the shipped forbid file and the real
        // version reader. The overload below takes each one as an argument so it can be swapped.
        return Check(
            folder,
            "3.4.95032",
            RootedPathGuard.DevForbidFile,
            ReadExeVersion);
    }

    /// <summary>
    /// The checks run in a fixed order and the first failure wins. Every refusal returns Ok false,
    /// and only a version mismatch also returns the found version and allows "Continue anyway".
    /// </summary>
    public static SetupFolderResult Check(
        string folder,
        string expectedVersion,
        string devForbidFile,
        Func<string, GameBuild?> readVersion)
    {
        ArgumentException.ThrowIfNullOrEmpty(expectedVersion);
        ArgumentNullException.ThrowIfNull(readVersion);

        // Plain folder refusals come before any path is resolved, so a malformed choice never
        // reaches the rooted join.
        if (LauncherChoices.CheckD2RFolder(folder) is { } refusal)
        {
            return new SetupFolderResult(false, refusal, null, false);
        }

        // The folder really is a D2R root: its exe is read with the
        // same rooted join every launcher path uses. A test folder is
        // not a game and must not be accepted as one.
        string root;
        try
        {
            root = RootedPathGuard.ForD2RRoot(
                Path.GetFullPath(folder), RunMode.Live, devForbidFile).Root;
        }
        catch (LauncherRefusalException e)
        {
            return new SetupFolderResult(false, e.Message, null, false);
        }

        // The marker is looked for before the exe is read. A test folder that also holds a D2R.exe
        // is therefore refused for being a test folder, never for its version.
        if (File.Exists(Path.Combine(root, GameBuildProbe.FakeMarkerFile)))
        {
            return new SetupFolderResult(
                false,
                root + " is a test folder (fensaren-fake-d2r.json), " +
                    "not a real Diablo II: Resurrected install.",
                null,
                false);
        }

        string exe = Path.Combine(root, "D2R.exe");
        GameBuild? found;
        try
        {
            // Only IO and access errors become a refusal here; any other exception from
            // readVersion propagates. FileNotFoundException is an IOException, so a missing
            // D2R.exe ends up as "could not be read".
            found = readVersion(exe);
        }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException)
        {
            return new SetupFolderResult(
                false,
                "D2R.exe in " + root +
                    " could not be read: " + e.Message,
                null,
                false);
        }

        // A readable exe without a version resource is refused outright; there is no version to
        // offer "Continue anyway" for.
        if (found is null)
        {
            return new SetupFolderResult(
                false,
                "D2R.exe in " + root +
                    " has no version. Choose the folder of your real " +
                    "Diablo II: Resurrected install.",
                null,
                false);
        }

        // This is the only refusal that may be overridden. Its result carries the found version so
        // KeepContinueAnyway can tell whether a later check still concerns the same build.
        if (!D2RBuildGate.Matches(expectedVersion, found.FileVersion))
        {
            return new SetupFolderResult(
                false,
                "D2R " + found.FileVersion + " found; FENSAREN needs " +
                    expectedVersion +
                    ". Update Diablo II: Resurrected (Battle.net or Steam), " +
                    "then press Check again. If the realm has already " +
                    "moved to this build, you can tick \"Continue anyway\" " +
                    "below: Play checks the realm's D2R version before " +
                    "every game.",
                found.FileVersion,
                CanContinueAnyway: true);
        }

        return new SetupFolderResult(
            true,
            "D2R " + found.FileVersion + " found.",
            found.FileVersion,
            false);
    }

    /// <summary>
    /// The "Continue anyway" confirmation lasts while the click still
    /// applies: the same folder and the exact version it was made
    /// for. Pure; the page only passes what it knows.
    /// </summary>
    public static bool KeepContinueAnyway(
        SetupFolderResult? previous,
        SetupFolderResult next,
        bool sameFolder)
    {
        ArgumentNullException.ThrowIfNull(next);
        // All conditions must hold: same folder, both results offering "Continue anyway", and an
        // ordinal match on the found version. A new build, or a later check that passes, drops the
        // confirmation.
        return sameFolder
            && previous is not null && previous.CanContinueAnyway
            && next is not null && !next.Ok && next.CanContinueAnyway
            && string.Equals(
                previous.FoundVersion, next.FoundVersion, StringComparison.Ordinal);
    }

    /// <summary>
    /// The executable's version resource as Windows stamps it.
    /// </summary>
    public static GameBuild? ReadExeVersion(string exe)
    {
        // Checked here so that a missing file surfaces as FileNotFoundException, which the
        // caller's IOException filter turns into a refusal.
        if (!File.Exists(exe))
        {
            throw new FileNotFoundException("The file does not exist.", exe);
        }

        var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
        return GameBuildProbe.FromVersionResource(
            info.FileVersion,
            info.FileMajorPart,
            info.FileMinorPart,
            info.FileBuildPart,
            info.FilePrivatePart);
    }
}
