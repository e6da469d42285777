namespace FENSAREN.Launcher.Install;

/// <summary>The extension section of an install or a change, for the log to say out loud: what will load, what is set aside because it is not approved, what is parked because it was not ticked, and what stays on the machine outside the launcher's control.</summary>
public sealed record ExtensionOutcome(
    IReadOnlyList<string> Approved,
    IReadOnlyList<string> ParkedUnapproved,
    IReadOnlyList<string> ParkedUnselected,
    IReadOnlyList<string> GlobalExtensionsIgnored);
