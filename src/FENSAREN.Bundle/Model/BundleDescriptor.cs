namespace FENSAREN.Bundle.Model;

/// <summary>The small file that travels beside the artifact: <c>bundle.json</c> next to <c>bundle.zip</c>
/// in the signed bundle folder.</summary>
public sealed record BundleDescriptor(
    string    Format,            // "fensaren-bundle-descriptor"
    int       SchemaVersion,     // must be 2
    Guid      BundleId,
    Guid      LadderId,
    int       Revision,          // must equal the embedded manifest Revision
    string    SigningKeyId,      // must equal the embedded manifest SigningKeyId
    string    ManifestSha256,    // sha256 of the EXACT bytes of the embedded manifest.json
    string    ManifestSignature, // the manifest.sig text: ECDSA P-256 over the exact manifest.json bytes
    string    ArtifactFileName,  // must be "bundle.zip"
    string    ArtifactSha256,    // sha256 of the whole artifact
    long      ArtifactSizeBytes, // must equal the artifact's actual byte length
    DateTimeOffset CreatedAtUtc,
    int       FileCount,         // must equal manifest.Files.Count
    long      TotalSizeBytes);   // must equal the sum of the manifest file sizes
