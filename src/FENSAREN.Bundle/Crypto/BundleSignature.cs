using System.Security.Cryptography;

namespace FENSAREN.Bundle.Crypto;

/// <summary>
/// ECDSA P-256 with SHA-256 over the exact bytes given. A signature travels as text
/// (manifest.sig, release.sig): the Base64 of the 64-byte r||s value.
/// </summary>
public static class BundleSignature
{
    /// <summary>Signs <paramref name="data"/> and returns the signature text.</summary>
    public static string Sign(byte[] data, ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(key);
        // SignData gives the IEEE P1363 form, r||s, which for P-256 is the 64 bytes Verify
        // demands. A DER-encoded signature would not pass there.
        return Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256));
    }

    /// <summary>Throws <see cref="BundleErrorCode.SignatureInvalid"/> unless <paramref name="signature"/>
    /// is a signature of <paramref name="data"/> by <paramref name="key"/> (the key <paramref name="keyId"/>).</summary>
    public static void Verify(byte[] data, string signature, ECDsa key, string keyId)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(signature);
        ArgumentNullException.ThrowIfNull(key);
        byte[] raw;
        try
        {
            // Surrounding whitespace, such as the newline a .sig file ends with, is dropped before
            // decoding.
            raw = Convert.FromBase64String(signature.Trim());
        }
        catch (FormatException ex)
        {
            throw new BundleException(BundleErrorCode.SignatureInvalid, "The signature is not Base64 text.", ex);
        }
        // The length check runs first, so text that decodes to anything but 64 bytes is refused
        // without a verification attempt.
        if (raw.Length != 64 || !key.VerifyData(data, raw, HashAlgorithmName.SHA256))
            throw new BundleException(BundleErrorCode.SignatureInvalid, $"The signature does not match the signed bytes under key \"{keyId}\".");
    }

    /// <summary>SHA-256 of <paramref name="data"/> as 64 upper-case hex digits.</summary>
    public static string Sha256Hex(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(data));
    }

    /// <summary>The public key of a PEM ("PUBLIC KEY", SPKI). Throws <see cref="CryptographicException"/> on anything else.</summary>
    public static ECDsa ImportPublicPem(string pem)
    {
        ArgumentNullException.ThrowIfNull(pem);
        try
        {
            return BcECDsa.FromPem(pem);
        }
        catch (Exception ex) when (ex is not CryptographicException)
        {
            throw new CryptographicException("The PEM text is not a readable EC key: " + ex.Message, ex);
        }
    }

    /// <summary>Throws <see cref="BundleErrorCode.KeyInvalid"/> unless <paramref name="key"/> is a P-256 key.</summary>
    public static void EnsureP256(ECDsa key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.KeySize != 256)
            throw new BundleException(BundleErrorCode.KeyInvalid, $"The key is {key.KeySize}-bit; only ECDSA P-256 keys are accepted.");
    }
}
