namespace FENSAREN.Launcher.Core.Install;

/// <summary>
/// The uninstall verdict: which shortcut files went, whether the
/// program folder went, whether the uninstall entry went, optionally
/// whether settings went, and every friendly note.
/// </summary>
public sealed record UninstallReport(
    IReadOnlyList<string> ShortcutsRemoved,
    bool ProgramFolderRemoved,
    bool EntryRemoved,
    bool? SettingsRemoved,
    IReadOnlyList<string> Problems);
