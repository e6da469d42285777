namespace FENSAREN.Bundle.Model;

/// <summary>
/// The <c>compatibility</c> block of manifest.json (also the standalone compatibility file): what a
/// build needs around it. Checked by <see cref="Verification.ManifestRules.ValidateCompatibility"/>.
/// </summary>
/// <param name="MinimumLauncherVersion">Oldest launcher that may install the build, like 1.2.3.</param>
/// <param name="RequiredD2RLoaderVersion">The pinned D2RLoader version.</param>
/// <param name="RequiredD2RLoaderSha256">SHA-256 of the pinned D2RLoader.exe, upper-case hex.</param>
/// <param name="RequiredD2RCoreSha256">SHA-256 of the pinned D2RCore.dll, upper-case hex.</param>
/// <param name="RequiredModVersion">Version of the mod the build carries.</param>
/// <param name="SupportedGameVersion">D2R.exe file-version prefix, like 3.4.95032.</param>
public sealed record BundleCompatibility(string MinimumLauncherVersion, string RequiredD2RLoaderVersion, string RequiredD2RLoaderSha256, string RequiredD2RCoreSha256, string RequiredModVersion, string SupportedGameVersion);
