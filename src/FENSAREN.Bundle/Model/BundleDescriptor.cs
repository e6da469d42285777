namespace FENSAREN.Bundle.Model;

/// <summary>The small file that travels beside the artifact. For a local bundle it is
/// <c>bundle.json</c> inside the ZIP; for an HTTP bundle it is the immutable release descriptor TTS serves
/// at <c>/bundles/{releaseId}/bundle.json</c> (A2a doc 06 § Local descriptor and HTTP descriptor).</summary>
public sealed record BundleDescriptor(
    string    Format,            // "fensaren-bundle-descriptor"
    int       SchemaVersion,     // must be 2
    Guid      BundleId,
    Guid      LadderId,
    int       Revision,          // must equal the embedded manifest Revision
    string    SigningKeyId,      // must equal the embedded manifest SigningKeyId
    string    ManifestSha256,    // sha256 of the EXACT bytes of the embedded manifest.json (name kept)
    string    ManifestSignature, // ed25519(bundleId \n ladderId \n decimal revision \n manifestSha256)
    string    ArtifactFileName,  // must be "bundle.zip"
    string    ArtifactSha256,    // sha256 of the whole artifact
    long      ArtifactSizeBytes, // must equal the artifact's actual byte length
    DateTimeOffset CreatedAtUtc,
    int       FileCount,         // must equal manifest.Files.Count
    long      TotalSizeBytes);   // must equal the sum of the manifest file sizes
