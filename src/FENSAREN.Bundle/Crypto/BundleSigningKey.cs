using System.Security.Cryptography;

namespace FENSAREN.Bundle.Crypto;

/// <summary>The producer's private ECDSA P-256 key with the id its signatures are verified under.</summary>
public sealed class BundleSigningKey
{
    private readonly BcECDsa _key;

    private BundleSigningKey(string keyId, BcECDsa key)
    {
        KeyId = keyId;
        _key = key;
    }

    public string KeyId { get; }

    public ECDsa Key => _key;

    /// <summary>A new random key.</summary>
    public static BundleSigningKey Generate(string keyId)
    {
        // A malformed id is reported as Usage here, while TrustedKeyStore.Add reports the same
        // fault as KeyInvalid.
        KeyIds.Validate(keyId, BundleErrorCode.Usage);
        return new BundleSigningKey(keyId, BcECDsa.Generate());
    }

    /// <summary>The private key in a PEM file ("PRIVATE KEY" or "EC PRIVATE KEY", P-256).
    /// <see cref="BundleErrorCode.KeyFile"/> when the file cannot be read, <see cref="BundleErrorCode.KeyInvalid"/>
    /// when it holds no P-256 private key.</summary>
    public static BundleSigningKey FromPemFile(string keyId, string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        KeyIds.Validate(keyId, BundleErrorCode.Usage);
        string pem;
        try
        {
            pem = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new BundleException(BundleErrorCode.KeyFile, $"The key file {path} cannot be read: {ex.Message}", ex);
        }

        BcECDsa key;
        try
        {
            key = BcECDsa.FromPem(pem);
        }
        catch (Exception ex)
        {
            throw new BundleException(BundleErrorCode.KeyInvalid, $"{path} is not a P-256 private key PEM: {ex.Message}", ex);
        }
        // A PEM that parsed may still lack the private half, so this is checked here rather than
        // at the first signature. The key is disposed because it is never handed out.
        if (!key.HasPrivateKey)
        {
            key.Dispose();
            throw new BundleException(BundleErrorCode.KeyInvalid, $"{path} holds a public key; signing needs the private key.");
        }
        return new BundleSigningKey(keyId, key);
    }

    /// <summary>The public half as a "PUBLIC KEY" (SPKI) PEM, for a <see cref="TrustedKeyStore"/>.</summary>
    public string ExportPublicPem() => _key.ExportSubjectPublicKeyInfoPem();
}
