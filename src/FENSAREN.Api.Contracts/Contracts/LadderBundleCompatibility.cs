namespace FENSAREN.Api.Contracts;

/// <summary>The API's copy of the signed manifest's compatibility block.</summary>
public sealed record LadderBundleCompatibility(
    string MinimumLauncherVersion,
    string RequiredD2RLoaderVersion,
    string RequiredD2RLoaderSha256,
    string RequiredD2RCoreSha256,
    string RequiredModVersion,
    string SupportedGameVersion);
