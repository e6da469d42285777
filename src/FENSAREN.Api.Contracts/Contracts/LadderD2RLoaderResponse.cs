namespace FENSAREN.Api.Contracts;

/// <summary>
/// The ladder's pin of the official D2RLoader release: version, release zip (name, size, SHA-256,
/// download address) and the two pinned files, D2RLoader.exe and D2RCore.dll.
/// </summary>
/// <param name="DownloadUrl">The release zip's download address, an absolute address.</param>
public sealed record LadderD2RLoaderResponse(
    string Version,
    string FileName,
    long SizeBytes,
    string Sha256,
    string DownloadUrl,
    IReadOnlyList<LadderD2RLoaderFileResponse> Files);

/// <summary>One pinned loader file: path relative to the D2R folder, size, SHA-256.</summary>
public sealed record LadderD2RLoaderFileResponse(string Path, long SizeBytes, string Sha256);
