namespace FENSAREN.Launcher.Core.Install;

/// <summary>Outcome of a precondition check: is this folder safe to set FENSAREN up in?</summary>
/// <param name="CanContinueAnyway">
/// Whether the window may let the user continue despite the refusal.
/// </param>
public sealed record SetupFolderResult(bool Ok, string Message, string? FoundVersion, bool CanContinueAnyway = false);
