namespace FENSAREN.Launcher.Settings;

/// <summary>A self-update that failed to start and was rolled back, kept for the back-off
/// (<see cref="Core.Update.UpdateBackoff"/>).</summary>
/// <param name="Version">The release that failed.</param>
/// <param name="Sha256">Its executable's SHA-256, upper case.</param>
/// <param name="LastAttempt">When it last failed.</param>
/// <param name="Count">How often it failed in a row.</param>
public sealed record FailedUpdate(string Version, string Sha256, DateTimeOffset LastAttempt, int Count);
