using FENSAREN.Bundle.Release;

namespace FENSAREN.Launcher.Core.Update;

/// <summary>A planned offer to update the FENSAREN launcher (docs/design-830-game-updates-r3.md D3).</summary>
public sealed record UpdateOffer(string CurrentVersion, string NewVersion, LauncherReleaseFile File, Uri DownloadUri);
