using FENSAREN.Api.Data.Entities;

namespace FENSAREN.Api.Contracts;

/// <summary>The ladder's active bundle as the API describes it; the launcher cross-checks it with the signed manifest.</summary>
public sealed record LadderBundleResponse(
    Guid Id,
    Guid LadderId,
    int Revision,
    int SchemaVersion,
    BundleStatus Status,
    DateTimeOffset? RevokedAtUtc,
    string SigningKeyId,
    string ManifestSha256,
    string ManifestSignature,
    string DownloadPath,
    string? FilesPath,
    string ArtifactSha256,
    long ArtifactSizeBytes,
    LadderBundleCompatibility Compatibility,
    IReadOnlyList<LadderBundleFileResponse> Files);
