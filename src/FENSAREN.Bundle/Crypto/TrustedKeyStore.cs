using System.Security.Cryptography;

namespace FENSAREN.Bundle.Crypto;

/// <summary>The public keys a verifier trusts, by key id. Owns and disposes the keys.</summary>
public sealed class TrustedKeyStore : IDisposable
{
    /// <summary>
    /// Ordinal comparison makes ids case-sensitive, so "Key1" and "key1" are two different keys.
    /// </summary>
    private readonly Dictionary<string, ECDsa> _keys = new(StringComparer.Ordinal);

    /// <summary>A store that trusts exactly one key.</summary>
    public static TrustedKeyStore Single(string keyId, string publicPem)
    {
        var store = new TrustedKeyStore();
        try
        {
            store.Add(keyId, publicPem);
            return store;
        }
        catch
        {
            // On failure the caller never receives the store, so it is disposed here.
            store.Dispose();
            throw;
        }
    }

    /// <summary>The ids of the trusted keys.</summary>
    public IReadOnlyCollection<string> KeyIds => _keys.Keys;

    /// <summary>Trusts the P-256 public key in <paramref name="publicPem"/> as <paramref name="keyId"/>.
    /// Throws <see cref="BundleErrorCode.KeyInvalid"/> for a bad id, a bad PEM (another curve included) or an id already held.</summary>
    public void Add(string keyId, string publicPem)
    {
        ArgumentNullException.ThrowIfNull(publicPem);
        // Validate also refuses null, which ContainsKey would otherwise throw on.
        Crypto.KeyIds.Validate(keyId, BundleErrorCode.KeyInvalid);
        // A repeated id is refused, not overwritten, so a key already trusted is never replaced.
        if (_keys.ContainsKey(keyId))
            throw new BundleException(BundleErrorCode.KeyInvalid, $"The key \"{keyId}\" is already trusted.");

        ECDsa key;
        try
        {
            key = BundleSignature.ImportPublicPem(publicPem);
        }
        catch (CryptographicException ex)
        {
            throw new BundleException(BundleErrorCode.KeyInvalid, $"The key \"{keyId}\" is not a P-256 public key PEM: {ex.Message}", ex);
        }
        _keys.Add(keyId, key);
    }

    /// <summary>The trusted key <paramref name="keyId"/>; <see cref="BundleErrorCode.UnknownKey"/> when it is not trusted.</summary>
    public ECDsa Get(string keyId) =>
        _keys.TryGetValue(keyId, out var key)
            ? key
            : throw new BundleException(BundleErrorCode.UnknownKey, $"The signing key \"{keyId}\" is not trusted here.");

    public void Dispose()
    {
        foreach (var key in _keys.Values)
            key.Dispose();
        // The dictionary is cleared so a second Dispose does not dispose the keys again, and Get
        // afterwards throws UnknownKey.
        _keys.Clear();
    }
}
