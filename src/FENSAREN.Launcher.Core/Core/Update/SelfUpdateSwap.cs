using FENSAREN.Launcher.Settings;

namespace FENSAREN.Launcher.Core.Update;

/// <summary>The two file names a completed update leaves in the install folder: the launcher that
/// replaced the running one, and the one it replaced.</summary>
/// <param name="InstalledExe"><c>FENSAREN.exe</c>, now the new launcher.</param>
/// <param name="OldExe">The previous launcher under its safety-net name.</param>
public sealed record SwapResult(string InstalledExe, string OldExe);

/// <summary>Puts a downloaded launcher in place of the one that is running.</summary>
/// <remarks>
/// Windows will not overwrite a file that a running program has open, but it will rename it. So
/// this module never writes <c>FENSAREN.exe</c> itself. It renames.
/// </remarks>
public static partial class SelfUpdateSwap
{
    /// <summary>Added to the name of the launcher being replaced, which stays beside the new one
    /// until it is cleaned up.</summary>
    public const string OldSuffix = ".old";

    /// <summary>The infix that a temporary download begins with, before its random part and its
    /// <see cref="TempSuffix"/>.</summary>
    public const string TempInfix = ".update-";

    /// <summary>Every download the updater writes ends with this, so a cleanup never reaches
    /// a file the launcher did not make.</summary>
    public const string TempSuffix = ".tmp";

    /// <summary>The installed launcher's name, fixed here because this module is the one place that
    /// knows which file it is responsible for.</summary>
    public const string ExeName = "FENSAREN.exe";

    /// <summary>How long the rollback waits between attempts at a move.</summary>
    public static readonly TimeSpan RollbackMoveDelay = TimeSpan.FromMilliseconds(200);

    /// <summary>How many times rollback tries each move before giving up.</summary>
    public const int RollbackMoveAttempts = 5;

    /// <summary>The name a launcher file has after it is moved aside.</summary>
    public static string OldPath(string installedExe)
    {
        ArgumentException.ThrowIfNullOrEmpty(installedExe);
        // For example, FENSAREN.exe becomes FENSAREN.exe.old.
        return Path.GetFullPath(installedExe) + OldSuffix;
    }

    /// <summary>The full path a downloaded launcher should be written to before
    /// <see cref="Apply"/>. A random middle part, so two runs at once cannot collide.</summary>
    /// <param name="installDir">The folder the update is made in, same as the installed
    /// launcher's folder, because the swap renames rather than copies.</param>
    public static string NewTempPath(string installDir)
    {
        ArgumentException.ThrowIfNullOrEmpty(installDir);
        // For example, FENSAREN.exe.update-{32 hex digits}.tmp. "N" formats the GUID without
        // hyphens. LeftoverTemps matches exactly this shape.
        return Path.Combine(Path.GetFullPath(installDir), ExeName + TempInfix + Guid.NewGuid().ToString("N") + TempSuffix);
    }

    /// <summary>Moves <paramref name="installedExe"/> aside to <c>.old</c> and puts
    /// <paramref name="newTempFile"/> in its place, using renames only.</summary>
    /// <remarks>
    /// A <c>.old</c> already there is deleted first; if a previous launcher still has it open, the
    /// update refuses.
    /// </remarks>
    /// <exception cref="LauncherRefusalException">
    /// Either file is missing or a link, the folders differ, the old launcher is still open, or a
    /// rename failed.
    /// </exception>
    public static SwapResult Apply(string installedExe, string newTempFile)
    {
        ArgumentException.ThrowIfNullOrEmpty(installedExe);
        ArgumentException.ThrowIfNullOrEmpty(newTempFile);

        var installed = Path.GetFullPath(installedExe);
        var temp = Path.GetFullPath(newTempFile);
        var old = installed + OldSuffix;

        RequirePlainFile(installed, "The installed launcher");
        RequirePlainFile(temp, "The downloaded update");
        // Compared ignoring case, as Windows paths are. The same folder is required so File.Move
        // is a rename, not a copy.
        if (string.Equals(installed, temp, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetDirectoryName(installed), Path.GetDirectoryName(temp), StringComparison.OrdinalIgnoreCase))
        {
            throw new LauncherRefusalException(RefusalCode.Update,
                $"The update {temp} must be another file in the folder of {installed}; nothing was changed.");
        }

        // A folder named .old would make File.Exists false and the move below fail, so it is
        // refused here. From this point every refusal also deletes the temp file.
        if (Directory.Exists(old))
        {
            TryDelete(temp);
            throw new LauncherRefusalException(RefusalCode.Update,
                $"{old} is a folder; the update was not applied.");
        }

        // The .old must be gone before the move, because File.Move does not overwrite an existing
        // target.
        if (File.Exists(old))
        {
            try
            {
                File.Delete(old);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                TryDelete(temp);
                throw new LauncherRefusalException(RefusalCode.Update,
                    $"The previous {Path.GetFileName(old)} is still in use ({ex.Message}); the update was not applied. " +
                    "Close every FENSAREN window and try again.", ex);
            }
        }

        try
        {
            // Renaming the running executable is allowed where overwriting it is not. This frees
            // the installed name for the new file.
            File.Move(installed, old);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(temp);
            throw new LauncherRefusalException(RefusalCode.Update,
                $"{installed} could not be renamed ({ex.Message}); the update was not applied.", ex);
        }

        try
        {
            // If this move fails, the previous launcher is moved back under the installed name.
            File.Move(temp, installed);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try
            {
                File.Move(old, installed);
            }
            catch (Exception restore) when (restore is IOException or UnauthorizedAccessException)
            {
                // Here the temp file is kept and the .old is left in place, so the message can
                // tell the user which file to rename by hand.
                throw new LauncherRefusalException(RefusalCode.Update,
                    $"The update could not be moved in ({ex.Message}) and the previous launcher could not be put back ({restore.Message}). " +
                    $"Rename {old} to {Path.GetFileName(installed)} by hand.",
                    new AggregateException(ex, restore));
            }

            TryDelete(temp);
            throw new LauncherRefusalException(RefusalCode.Update,
                $"The update could not be moved to {installed} ({ex.Message}); the previous launcher was put back.", ex);
        }

        // The .old stays until CleanupAfterUpdate, so Rollback can still use it.
        return new SwapResult(installed, old);
    }

    /// <summary>Puts a <c>.old</c> back in place of the installed launcher.</summary>
    /// <remarks>
    /// The installed launcher is first moved aside under a rollback name and removed once the
    /// <c>.old</c> is back; a removal that fails leaves it to the next sweep of temporaries.
    /// </remarks>
    /// <exception cref="LauncherRefusalException">The <c>.old</c> could not be put back.</exception>
    public static void Rollback(string installedExe)
    {
        ArgumentException.ThrowIfNullOrEmpty(installedExe);

        var installed = Path.GetFullPath(installedExe);
        var old = installed + OldSuffix;
        // With no .old there is nothing to put back, and the call returns without error.
        if (!File.Exists(old))
        {
            return;
        }

        string? movedAside = null;
        try
        {
            if (File.Exists(installed))
            {
                var dir = Path.GetDirectoryName(installed)!;
                // The name begins with the updater's temp infix and ends with TempSuffix.
                // LeftoverTemps therefore matches it, and a sweep removes it if the delete below
                // fails.
                var keep = Path.Combine(dir, Path.GetFileName(installed) + ".update-rollback-" + Guid.NewGuid().ToString("N") + TempSuffix);
                // The launcher is moved aside, not deleted, so it can be moved back if the .old
                // cannot take its place. movedAside is set only once this move succeeded.
                MoveWithRetry(installed, keep);
                movedAside = keep;
            }

            MoveWithRetry(old, installed);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The installed launcher was moved aside but the .old could not take its place: move it
            // back so the folder still has a launcher to start.
            if (movedAside is not null && !File.Exists(installed))
            {
                try
                {
                    MoveWithRetry(movedAside, installed);
                }
                catch (Exception restore) when (restore is IOException or UnauthorizedAccessException)
                {
                    // Best effort; the refusal below still surfaces the original failure.
                }
            }

            throw new LauncherRefusalException(RefusalCode.Update,
                $"The previous launcher {old} could not be put back ({ex.Message}).", ex);
        }

        // The launcher moved aside is no longer needed; a failed delete leaves it to the next sweep.
        if (movedAside is not null)
        {
            TryDelete(movedAside);
        }
    }

    /// <summary>
    /// Removes the <c>.old</c> and any leftover temporaries once an update has proved itself.
    /// </summary>
    /// <remarks>
    /// Failures stay silent: the next launch retries.
    /// </remarks>
    public static void CleanupAfterUpdate(string installedExe)
    {
        ArgumentException.ThrowIfNullOrEmpty(installedExe);

        var installed = Path.GetFullPath(installedExe);
        var dir = Path.GetDirectoryName(installed);
        if (dir is null || !Directory.Exists(dir))
        {
            return;
        }

        // The .old is deleted first; each delete fails silently and is tried again on a later
        // launch.
        TryDelete(installed + OldSuffix);
        SweepTemps(installed);
    }

    /// <summary>Removes the staging files <see cref="SelfUpdateSwap.NewTempPath"/> names that an
    /// interrupted update left in the install folder. Returns how many were removed.</summary>
    /// <remarks>
    /// Only files named like the updater's temporaries, never the installed launcher.
    /// </remarks>
    public static int SweepTemps(string installedExe)
    {
        ArgumentException.ThrowIfNullOrEmpty(installedExe);
        var installed = Path.GetFullPath(installedExe);
        var dir = Path.GetDirectoryName(installed);
        if (dir is null || !Directory.Exists(dir))
        {
            return 0;
        }

        var removed = 0;
        foreach (var file in LeftoverTemps(dir, Path.GetFileName(installed)))
        {
            // Only files actually deleted are counted. A locked file is skipped.
            if (TryDelete(file))
            {
                removed++;
            }
        }

        return removed;
    }

    /// <summary>
    /// Deletes the <c>.old</c> beside <paramref name="installedExe"/>; returns whether it did.
    /// Never throws for a file that cannot be removed.
    /// </summary>
    public static bool DeleteStaleOld(string installedExe)
    {
        ArgumentException.ThrowIfNullOrEmpty(installedExe);
        return TryDelete(OldPath(installedExe));
    }

    /// <summary>Whether the launcher at <paramref name="installedExe"/> is the release
    /// <paramref name="failed"/> records, so its <c>.old</c> must not be deleted.</summary>
    /// <param name="failed">The recorded release whose <c>.old</c> is under repair, or
    /// <see langword="null"/>.</param>
    /// <param name="runningVersion">The running process's full version, or <see langword="null"/>
    /// when the assembly reports none.</param>
    /// <param name="runningSha256">Hashes the running launcher, or returns <see langword="null"/>
    /// when it cannot be read; called only when the version matches.</param>
    /// <returns>
    /// Only when the recorded version matches the running one and the running file does not
    /// disprove it. A record whose hash is not valid, or a running file that cannot be hashed,
    /// cannot be proved either way, so the version match carries it.
    /// </returns>
    public static bool KeepOldAfterFailedUpdate(FailedUpdate? failed, string? runningVersion, Func<string?> runningSha256)
    {
        ArgumentNullException.ThrowIfNull(runningSha256);
        // Without a record or a matching version the .old may be deleted.
        if (failed is null || string.IsNullOrEmpty(runningVersion) ||
            !string.Equals(failed.Version, runningVersion, StringComparison.Ordinal))
        {
            return false;
        }

        // An invalid recorded hash cannot disprove the version match, so the .old is kept.
        if (!Sha256Hex.IsValid(failed.Sha256))
        {
            return true;
        }

        // The hash is computed only here, after the version matched. A null hash keeps the .old.
        return runningSha256() is not { } ours || Sha256Hex.Same(failed.Sha256, ours);
    }

    /// <summary>The SHA-256 of the file at <paramref name="path"/>, or <see langword="null"/> when
    /// the file cannot be read.</summary>
    public static string? TrySha256(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        try
        {
            return Sha256Hex.OfFile(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The temporaries <see cref="SelfUpdateSwap.NewTempPath"/> names that are left in
    /// <paramref name="folder"/>, in no particular order.
    /// </summary>
    internal static IReadOnlyList<string> LeftoverTemps(string folder, string exeName = ExeName)
    {
        var prefix = exeName + TempInfix;
        try
        {
            // ToArray runs the enumeration inside the try. A lazy sequence would throw its
            // IOException later, outside this catch.
            return Directory.EnumerateFiles(folder, prefix + "*", SearchOption.TopDirectoryOnly)
                .Where(file =>
                {
                    var name = Path.GetFileName(file);
                    // The infix, then a non-empty middle part, then the suffix.
                    return name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                           && name.EndsWith(TempSuffix, StringComparison.OrdinalIgnoreCase)
                           && name.Length > prefix.Length + TempSuffix.Length;
                })
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Deletes a file when it can, reporting whether it did.</summary>
    internal static bool TryDelete(string path)
    {
        try
        {
            // A missing file returns false without error.
            if (File.Exists(path))
            {
                File.Delete(path);
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The next clean start tries again.
        }

        return false;
    }

    private static void RequirePlainFile(string path, string what)
    {
        var file = new FileInfo(path);
        // FileInfo.Exists is false for a folder, so a folder at this path is reported as missing.
        if (!file.Exists)
        {
            throw new LauncherRefusalException(RefusalCode.Update,
                $"{what} {path} does not exist; nothing was changed.");
        }

        // A link at either path is refused, so the renames act only on plain files.
        if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new LauncherRefusalException(RefusalCode.Update, $"{what} {path} is a link; nothing was changed.");
        }
    }
}
