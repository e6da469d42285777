using FENSAREN.Bundle.Release;

namespace FENSAREN.Launcher.Core.Update;

/// <summary>A planned offer to update the FENSAREN launcher.</summary>
public sealed record UpdateOffer(string CurrentVersion, string NewVersion, LauncherReleaseFile File, Uri DownloadUri);
