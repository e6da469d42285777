using FENSAREN.Bundle.Release;
using Microsoft.Win32;

namespace FENSAREN.Launcher.Core.Install;

/// <summary>
/// The Control Panel uninstall entry, written below HKCU: this is a
/// single-user install. UpdateVersion on every self-update, Remove on
/// uninstall. DisplayIcon ends with the icon resource index ",0".
/// </summary>
public sealed class UninstallEntry
{
    public const string KeyName = "FENSAREN.Modern";

    public const string UninstallRoot =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    public const string DisplayName = "FENSAREN";

    public const string Publisher = "FENSAREN";

    public const string ExeName = "FENSAREN.exe";

    public UninstallEntry() : this(UninstallRoot + @"\" + KeyName)
    {
    }

    // A subkey BELOW HKCU\Software, by default UninstallRoot\KeyName.
    // Reads are per-call (snapshot): no in-memory cache.
    public UninstallEntry(string subKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(subKey);
        string[] parts = subKey.Split('\\');
        // Requires at least one segment after "Software" and rejects empty segments (leading,
        // trailing or doubled backslash), "." and "..", and segments with surrounding whitespace,
        // so the key always stays inside HKCU\Software.
        if (parts.Length < 2
            || !string.Equals(
                parts[0], "Software", StringComparison.OrdinalIgnoreCase)
            || parts.Any(
                p => p.Length == 0 || p is "." or ".." || p.Trim() != p))
        {
            throw new ArgumentException(
                @"The uninstall key must be a relative path below HKCU\Software.",
                nameof(subKey));
        }

        SubKey = subKey;
    }

    public string SubKey { get; }

    /// <summary>
    /// The uninstall command: Windows runs it as one string, the exe
    /// quoted, a single --uninstall behind it.
    /// </summary>
    public static string UninstallCommand(string installedExe)
    {
        // The quotes keep an exe path with spaces as one argument. Write rejects folders that
        // contain a quote, so this quoting cannot be cut short.
        return "\"" + installedExe + "\" --uninstall";
    }

    /// <summary>
    /// Creates or overwrites the visible entry for the install folder.
    /// The estimated size is written in KiB.
    /// </summary>
    public void Write(
        string installFolder, string version, long estimatedSizeBytes)
    {
        ArgumentException.ThrowIfNullOrEmpty(installFolder);
        // A quote inside the folder would end the quoted exe path in UninstallString early.
        if (!Path.IsPathFullyQualified(installFolder)
            || installFolder.Contains('"', StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The install folder must be a full path without quotes.",
                nameof(installFolder));
        }

        RequireVersion(version);
        ArgumentOutOfRangeException.ThrowIfNegative(estimatedSizeBytes);
        // InstallLocation is stored without a trailing separator, so "C:\Apps\FENSAREN\" is
        // written as "C:\Apps\FENSAREN".
        string folder = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(installFolder));
        string exe = Path.Combine(folder, ExeName);
        // Rounds up to whole KiB and caps at int.MaxValue so the result fits the DWORD. For
        // example, 0 bytes gives 0, 1 byte gives 1 and 1025 bytes give 2.
        int sizeKb = (int)Math.Min(
            int.MaxValue, (estimatedSizeBytes + 1023) / 1024);

        using RegistryKey key = Registry.CurrentUser.CreateSubKey(
            SubKey, writable: true) ?? throw new IOException(
                @"HKCU\" + SubKey + " could not be created.");
        // Value names come from the record's property names through nameof, so renaming a property
        // also renames the registry value that Read looks for.
        key.SetValue(nameof(UninstallEntryValues.DisplayName),
            DisplayName, RegistryValueKind.String);
        key.SetValue(nameof(UninstallEntryValues.DisplayVersion),
            version, RegistryValueKind.String);
        key.SetValue(nameof(UninstallEntryValues.Publisher),
            Publisher, RegistryValueKind.String);
        key.SetValue(nameof(UninstallEntryValues.DisplayIcon),
            exe + ",0", RegistryValueKind.String);
        key.SetValue(nameof(UninstallEntryValues.InstallLocation),
            folder, RegistryValueKind.String);
        // A literal name is needed here because the record property is called EstimatedSizeKb.
        // Read uses the same literal.
        key.SetValue("EstimatedSize",
            sizeKb, RegistryValueKind.DWord);
        key.SetValue(nameof(UninstallEntryValues.UninstallString),
            UninstallCommand(exe), RegistryValueKind.String);
        // A value of 1 hides the Modify and Repair actions in Control Panel, leaving only
        // uninstall.
        key.SetValue(nameof(UninstallEntryValues.NoModify),
            1, RegistryValueKind.DWord);
        key.SetValue(nameof(UninstallEntryValues.NoRepair),
            1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Replaces DisplayVersion alone. false = the entry is gone: an
    /// update never recreates it.
    /// </summary>
    public bool UpdateVersion(string version)
    {
        RequireVersion(version);
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
            SubKey, writable: true);
        if (key is null)
        {
            return false;
        }

        key.SetValue(nameof(UninstallEntryValues.DisplayVersion),
            version, RegistryValueKind.String);
        return true;
    }

    /// <summary>
    /// Puts DisplayVersion back to version and returns the label it
    /// replaced (empty if there was none); null if the key is gone or
    /// the label already matches.
    /// </summary>
    public string? RestoreVersion(string version)
    {
        RequireVersion(version);
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
            SubKey, writable: true);
        if (key is null)
        {
            return null;
        }

        // A value of a non-string kind counts as missing here, so it is overwritten and reported
        // as empty.
        string? previous = key.GetValue(
                nameof(UninstallEntryValues.DisplayVersion)) as string;
        // A missing label never equals a valid version, so in that case the label is always
        // written.
        if (string.Equals(previous, version, StringComparison.Ordinal))
        {
            return null;
        }

        key.SetValue(nameof(UninstallEntryValues.DisplayVersion),
            version, RegistryValueKind.String);
        // Empty rather than null, so callers can tell "there was no label" apart from "nothing
        // changed".
        return previous ?? string.Empty;
    }

    /// <summary>
    /// Removes the subkey with everything below.
    /// </summary>
    public bool Remove()
    {
        // The key is opened first only to report whether anything existed. The delete still
        // tolerates the key vanishing in between.
        using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(
            SubKey, writable: false))
        {
            if (key is null)
            {
                return false;
            }
        }

        Registry.CurrentUser.DeleteSubKeyTree(SubKey, throwOnMissingSubKey: false);
        return true;
    }

    /// <summary>
    /// One snapshot of the entry's values, or null if the key is gone.
    /// </summary>
    public UninstallEntryValues? Read()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(SubKey, writable: false);
        if (key is null)
        {
            return null;
        }

        string? Text(string name) => key.GetValue(name) as string;
        // Only DWORD values come back as int, so a value of any other kind reads as null.
        int? Number(string name) => key.GetValue(name) is int value ? value : null;
        return new UninstallEntryValues(
            DisplayName: Text(nameof(UninstallEntryValues.DisplayName)),
            DisplayVersion: Text(nameof(UninstallEntryValues.DisplayVersion)),
            Publisher: Text(nameof(UninstallEntryValues.Publisher)),
            DisplayIcon: Text(nameof(UninstallEntryValues.DisplayIcon)),
            InstallLocation: Text(nameof(UninstallEntryValues.InstallLocation)),
            EstimatedSizeKb: Number("EstimatedSize"),
            UninstallString: Text(nameof(UninstallEntryValues.UninstallString)),
            NoModify: Number(nameof(UninstallEntryValues.NoModify)),
            NoRepair: Number(nameof(UninstallEntryValues.NoRepair)));
    }

    private static void RequireVersion(string version)
    {
        // This runs before any registry access, so a bad version leaves the entry untouched.
        if (!LauncherReleaseFormat.IsVersionCore(version))
        {
            throw new ArgumentException(
                "The version must be MAJOR.MINOR.PATCH.",
                nameof(version));
        }
    }
}

/// <summary>
/// One snapshot of the visible uninstall entry's values.
/// </summary>
public sealed record UninstallEntryValues(
    string? DisplayName,
    string? DisplayVersion,
    string? Publisher,
    string? DisplayIcon,
    string? InstallLocation,
    int? EstimatedSizeKb,
    string? UninstallString,
    int? NoModify,
    int? NoRepair);
