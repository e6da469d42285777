using FENSAREN.Bundle.Crypto;

namespace FENSAREN.Bundle.Release;

public static class LauncherReleaseVerifier
{
    /// <summary>Verifies the signature over the exact manifest bytes, then parses and checks them.</summary>
    public static LauncherRelease Verify(ReadOnlySpan<byte> manifest, string signatureText, TrustedKeyStore trust)
    {
        ArgumentNullException.ThrowIfNull(signatureText);
        ArgumentNullException.ThrowIfNull(trust);

        LauncherReleaseFormat.CheckSize(manifest);
        // The length of the signature text is bounded before it is handed to the signature check.
        if (signatureText.Length > LauncherReleaseFormat.MaxSignatureBytes)
            throw new BundleException(BundleErrorCode.LimitExceeded,
                $"{LauncherReleaseFormat.SignatureFileName} is {signatureText.Length} characters; the limit is {LauncherReleaseFormat.MaxSignatureBytes}.");

        // Key id first from the untrusted manifest, then the signature over the exact manifest bytes.
        var keyId = LauncherReleaseFormat.PeekSigningKeyId(manifest);
        // The key is picked by the id the manifest itself names, before the signature has been
        // checked.
        var key = trust.Get(keyId);
        try
        {
            // The signature covers the raw bytes, so reformatting the manifest invalidates it.
            BundleSignature.Verify(LauncherReleaseFormat.SignedBytes(manifest), signatureText, key, keyId);
        }
        catch (BundleException e) when (e.Code == BundleErrorCode.SignatureInvalid)
        {
            // Restate the failure in terms of the release files.
            throw new BundleException(BundleErrorCode.SignatureInvalid,
                $"{LauncherReleaseFormat.SignatureFileName} does not verify {LauncherReleaseFormat.ManifestFileName} with the trusted key \"{keyId}\" ({e.Message})", e);
        }

        // The full parse runs only after the bytes have been verified.
        var release = LauncherReleaseFormat.Parse(manifest);
        // The parsed key id must match the one peeked, so the key that was checked is the key the
        // release names.
        if (!string.Equals(release.SigningKeyId, keyId, StringComparison.Ordinal))
            throw new BundleException(BundleErrorCode.KeyIdMismatch,
                $"release.signingKeyId \"{release.SigningKeyId}\" differs from the verified key \"{keyId}\".");
        return release;
    }
}
