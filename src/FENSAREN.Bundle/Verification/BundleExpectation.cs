/*
 * Collects the values a caller pins before verifying a bundle, either copied from a bundle.json
 * descriptor or set directly. Two sets of pins combine through Merge, one field at a time via
 * Pick. A field set on only one side is taken from that side, and a field set on both sides must
 * agree or the merge throws a DescriptorMismatch BundleException. Hash fields are compared
 * ignoring case, while the signing key id and signature must match exactly.
 */
using FENSAREN.Bundle.Model;

namespace FENSAREN.Bundle.Verification;

/// <summary>What the caller pins before verifying. Every field that is set must match the bundle.</summary>
public sealed record BundleExpectation
{
    public string? SigningKeyId { get; init; }
    public string? ManifestSignature { get; init; }
    public string? ManifestSha256 { get; init; }
    public Guid? BundleId { get; init; }
    public Guid? LadderId { get; init; }
    public int? Revision { get; init; }
    public string? ArtifactSha256 { get; init; }
    public long? ArtifactSizeBytes { get; init; }

    /// <summary>Everything a bundle.json pins.</summary>
    public static BundleExpectation FromDescriptor(BundleDescriptor descriptor)
    {
        // A null descriptor throws before any field is read.
        ArgumentNullException.ThrowIfNull(descriptor);
        return new()
        {
            SigningKeyId = descriptor.SigningKeyId,
            ManifestSignature = descriptor.ManifestSignature,
            ManifestSha256 = descriptor.ManifestSha256,
            BundleId = descriptor.BundleId,
            LadderId = descriptor.LadderId,
            Revision = descriptor.Revision,
            ArtifactSha256 = descriptor.ArtifactSha256,
            ArtifactSizeBytes = descriptor.ArtifactSizeBytes,
        };
    }

    /// <summary>Both sets of pins; <see cref="BundleErrorCode.DescriptorMismatch"/> when the two pin a field differently.</summary>
    public BundleExpectation Merge(BundleExpectation other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Fields are picked in declaration order, and the first conflict throws, so a partly
        // merged expectation is never returned.
        return new()
        {
            SigningKeyId = Pick(SigningKeyId, other.SigningKeyId, "signing key id", StringComparison.Ordinal),
            ManifestSignature = Pick(ManifestSignature, other.ManifestSignature, "manifest signature", StringComparison.Ordinal),
            ManifestSha256 = Pick(ManifestSha256, other.ManifestSha256, "manifest SHA-256", StringComparison.OrdinalIgnoreCase),
            BundleId = Pick(BundleId, other.BundleId, "bundle id"),
            LadderId = Pick(LadderId, other.LadderId, "ladder id"),
            Revision = Pick(Revision, other.Revision, "revision"),
            ArtifactSha256 = Pick(ArtifactSha256, other.ArtifactSha256, "bundle zip SHA-256", StringComparison.OrdinalIgnoreCase),
            ArtifactSizeBytes = Pick(ArtifactSizeBytes, other.ArtifactSizeBytes, "bundle zip size"),
        };
    }

    /// <summary>
    /// For example, mine "AB12" and theirs "ab12" under OrdinalIgnoreCase do not conflict and
    /// return "AB12", keeping this side's casing. When mine is null, theirs is returned, and when
    /// both are null the result is null.
    /// </summary>
    private static string? Pick(string? mine, string? theirs, string what, StringComparison comparison) =>
        mine is not null && theirs is not null && !string.Equals(mine, theirs, comparison) ? throw Conflict(what) : mine ?? theirs;

    /// <summary>
    /// For example, a Revision of 3 against 4 throws, while 3 against null returns 3.
    /// </summary>
    private static T? Pick<T>(T? mine, T? theirs, string what) where T : struct =>
        mine is { } a && theirs is { } b && !EqualityComparer<T>.Default.Equals(a, b) ? throw Conflict(what) : mine ?? theirs;

    /// <summary>
    /// The message names the conflicting field using the label passed by Merge.
    /// </summary>
    private static BundleException Conflict(string what) =>
        new(BundleErrorCode.DescriptorMismatch, $"The expected {what} differs from the one bundle.json pins.");
}
