using FENSAREN.Launcher.Api;
using Microsoft.Win32;

namespace FENSAREN.Launcher.Settings;

/// <summary>What the launcher uses, derived from the command line, the settings and the disk.</summary>
public static class LauncherChoices
{
    /// <summary>The D2R folder's name as Battle.net and Steam install it.</summary>
    private const string GameFolderName = "Diablo II Resurrected";

    /// <summary>
    /// The realm's API address: the command line's, else the saved one, else
    /// <see cref="LauncherInfo.DefaultApiBase"/>; normalized (https, plain http only on loopback).
    /// A value that is not such an address is refused (<see cref="RefusalCode.Usage"/>).
    /// </summary>
    public static Uri ApiBase(string? commandLine, LauncherSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A command-line value wins even when one is saved. A blank command line counts as absent.
        var text = string.IsNullOrWhiteSpace(commandLine) ? settings.ApiBase : commandLine;
        if (string.IsNullOrWhiteSpace(text))
        {
            // The default goes through the same normalizing as any given address.
            return LauncherApiClient.NormalizeBase(LauncherInfo.DefaultApiBase);
        }

        // The text is parsed trimmed, but the message shows it as given.
        if (!Uri.TryCreate(text!.Trim(), UriKind.Absolute, out var address))
        {
            throw new LauncherRefusalException(RefusalCode.Usage, $"The API address \"{text}\" is not an absolute URL.");
        }

        return LauncherApiClient.NormalizeBase(address);
    }

    /// <summary>Null when <paramref name="folder"/> is a D2R folder (a full path of a folder with
    /// D2R.exe); otherwise what is wrong with it, for the player.</summary>
    public static string? CheckD2RFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return "Choose your Diablo II: Resurrected folder (the folder with D2R.exe).";
        }

        try
        {
            // Checked before Directory.Exists, so a relative path is never looked up against the
            // current directory.
            if (!Path.IsPathFullyQualified(folder!))
            {
                return folder + " is not a full folder path. Choose your Diablo II: Resurrected folder (the folder with D2R.exe).";
            }

            if (!Directory.Exists(folder))
            {
                return folder + " does not exist. Choose your Diablo II: Resurrected folder (the folder with D2R.exe).";
            }

            return File.Exists(Path.Combine(folder, "D2R.exe"))
                ? null
                : folder + " has no D2R.exe. Choose your Diablo II: Resurrected folder (the folder with D2R.exe).";
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            // Bad characters or access errors come back as a message for the player instead of an
            // exception.
            return folder + " is not a usable folder path: " + ex.Message;
        }
    }

    /// <summary>The saved D2R folder while it still is one; otherwise null.</summary>
    public static string? SavedD2RRoot(LauncherSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // CheckD2RFolder returns null only for a non-null folder, so D2RRoot is set here.
        // GetFullPath normalizes forms such as a\..\b.
        return CheckD2RFolder(settings.D2RRoot) is null ? Path.GetFullPath(settings.D2RRoot!) : null;
    }

    /// <summary>
    /// The D2R folder to offer: the saved one, else the one Battle.net or Steam installed, else the
    /// usual install folder; null when none of them is a D2R folder.
    /// </summary>
    public static string? SuggestD2RRoot(LauncherSettings settings)
    {
        if (SavedD2RRoot(settings) is { } saved)
        {
            return saved;
        }

        // List order is the priority: the 32-bit uninstall view, then the 64-bit view, then Steam,
        // then Program Files (x86). Null entries fail the check and are skipped.
        var candidates = new List<string?>
        {
            RegistryValue(RegistryHive.LocalMachine, RegistryView.Registry32,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + GameFolderName, "InstallLocation"),
            RegistryValue(RegistryHive.LocalMachine, RegistryView.Registry64,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + GameFolderName, "InstallLocation"),
        };
        // The Steam folder is added only when Steam's path is in the registry.
        if (RegistryValue(RegistryHive.CurrentUser, RegistryView.Default, @"Software\Valve\Steam", "SteamPath") is { } steam)
        {
            candidates.Add(Path.Combine(steam, "steamapps", "common", GameFolderName));
        }

        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), GameFolderName));
        return candidates.FirstOrDefault(c => CheckD2RFolder(c) is null) is { } found ? Path.GetFullPath(found) : null;
    }

    /// <summary>The pinned D2RLoader files (<see cref="LauncherInfo.PinnedLoaderFiles"/>) that are not
    /// in <paramref name="d2rRoot"/>.</summary>
    public static IReadOnlyList<string> MissingLoaderFiles(string d2rRoot)
    {
        ArgumentException.ThrowIfNullOrEmpty(d2rRoot);
        // Names are relative to d2rRoot. Only their existence is checked, not their contents.
        return LauncherInfo.PinnedLoaderFiles.Where(f => !File.Exists(Path.Combine(d2rRoot, f))).ToList();
    }

    /// <summary>The player's note for missing D2RLoader files.</summary>
    public static string MissingLoaderMessage(string d2rRoot, IReadOnlyList<string> missing)
    {
        ArgumentNullException.ThrowIfNull(missing);
        return $"D2RLoader is not installed in {d2rRoot} ({string.Join(", ", missing)} missing). Play downloads the "
            + "official D2RLoader the realm pins and checks it; or pick the official D2RLoader zip with \"Pick D2RLoader zip...\".";
    }

    /// <summary>A registry string, or null when it is not there or cannot be read.</summary>
    private static string? RegistryValue(RegistryHive hive, RegistryView view, string key, string name)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var sub = root.OpenSubKey(key);
            // An empty string and a value that is not a string both give null.
            return sub?.GetValue(name) as string is { Length: > 0 } value ? value : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An unreadable key counts as absent.
            return null;
        }
    }
}
