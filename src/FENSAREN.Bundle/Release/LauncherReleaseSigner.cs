using FENSAREN.Bundle.Crypto;

namespace FENSAREN.Bundle.Release;

public static class LauncherReleaseSigner
{
    /// <summary>Signs a release.json and checks the result, exactly as the client will.</summary>
    public static string Sign(ReadOnlySpan<byte> manifest, BundleSigningKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Parsing first means a manifest that clients would refuse is never signed.
        var parsed = LauncherReleaseFormat.Parse(manifest);
        // The manifest must name the signing key, because the verifier selects the key by this id.
        if (!string.Equals(parsed.SigningKeyId, key.KeyId, StringComparison.Ordinal))
            throw new BundleException(BundleErrorCode.KeyIdMismatch,
                $"release.json names signing key \"{parsed.SigningKeyId}\", but the key is \"{key.KeyId}\".");

        var signature = BundleSignature.Sign(LauncherReleaseFormat.SignedBytes(manifest), key.Key);

        // Verify the new signature against the key's exported public key, as a client would.
        using var trust = TrustedKeyStore.Single(key.KeyId, key.ExportPublicPem());
        // A round trip through the exported public key makes sure the signature verifies exactly
        // as a client would check it.
        LauncherReleaseVerifier.Verify(manifest, signature, trust);
        return signature;
    }
}
