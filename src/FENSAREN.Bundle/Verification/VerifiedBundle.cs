using FENSAREN.Bundle.Model;

namespace FENSAREN.Bundle.Verification;

/// <summary>
/// The only thing that turns a bundle into something packaging or the apply
/// pipeline will touch: the manifest inside it has been verified against the
/// signing pin, the format limits, the product rules and the content policy.
/// </summary>
/// <remarks>
/// Signature and per-file checks are two different levels of assurance and the
/// names separate them deliberately: <c>ManifestSha256</c>, <c>Signature</c>,
/// <c>ArtifactSha256</c> and <c>ArtifactSizeBytes</c> come from the bytes that
/// were checked and were matched to the descriptor wherever it pinned them;
/// the artifact digests are only ever present when the whole artifact was checked. A
/// parsed manifest without them is an authenticated manifest, not an accepted
/// bundle.
/// </remarks>
public sealed record VerifiedBundle(BundleManifest Manifest, byte[] ManifestBytes, string ManifestSha256, string Signature, string? ArtifactSha256, long? ArtifactSizeBytes)
{
}
