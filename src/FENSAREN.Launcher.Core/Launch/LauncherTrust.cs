using System.Reflection;
using System.Text;
using FENSAREN.Bundle;
using FENSAREN.Bundle.Crypto;
using FENSAREN.Launcher.Api;

namespace FENSAREN.Launcher.Launch;

/// <summary>Builder of the launcher trust: compiled-in release keys. The launcher reads only
/// the public embedded key — CheckPublicKey rejects a private key as NoReleaseKey instead of
/// switching into a producer role.</summary>
public static class LauncherTrust
{
    public const string ResourcePrefix = "FENSAREN.Launcher.Keys.";

    /// <summary>Key files are <c>*.pem</c> embedded resources under <see cref="ResourcePrefix"/>;
    /// the file stem is the key id. Only this one pattern is loaded.</summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Embedded = new(LoadEmbedded);

    public static IReadOnlyDictionary<string, string> ProductionKeys => Embedded.Value;

    /// <summary>Stable ordinal-sorted list for diagnostics; no PEM material is exposed here.</summary>
    public static IReadOnlyList<string> ProductionKeyIds =>
        ProductionKeys.Keys.Order(StringComparer.Ordinal).ToList().AsReadOnly();

    /// <summary>The live run's builder (keys = compiled-in keys): <c>Create(null, defaultApi, Live)</c>
    /// when keys were compiled in; an empty set is the NoReleaseKey refusal — the launcher never
    /// ships a key of its own.</summary>
    public static TrustedKeyStore CreateLive()
    {
        if (ProductionKeys.Count == 0)
            throw new LauncherRefusalException(RefusalCode.NoReleaseKey,
                "This launcher has no release key compiled in, so it cannot verify the FENSAREN download. Use a launcher built with the realm's key (launcher\\keys\\<keyId>.pem).");
        return Create(null, LauncherInfo.DefaultApiBase, RunMode.Live);
    }

    /// <summary>Builds the trust store: the compiled-in release keys; extra injected keys
    /// are a dry-run affordance and allowed only when api is loopback + a dry-run mode:
    /// anything else → Usage. The live mode (<c>Create(null, DefaultApiBase, Live)</c>) is
    /// the compiled-in keys only.</summary>
    public static TrustedKeyStore Create(
        IReadOnlyDictionary<string, string>? extraKeys, Uri apiBase, RunMode mode)
    {
        ArgumentNullException.ThrowIfNull(apiBase);
        ArgumentNullException.ThrowIfNull(mode);
        var store = new TrustedKeyStore();
        try
        {
            foreach (var (keyId, pem) in ProductionKeys)
                store.Add(keyId, pem);
            if (extraKeys is { Count: > 0 })
            {
                if (!mode.IsDryRun || !LauncherApiClient.IsLoopback(apiBase))
                    throw new LauncherRefusalException(RefusalCode.Usage,
                        "Extra trusted keys are only accepted in a dry run against a loopback API.");
                foreach (var (keyId, pem) in extraKeys)
                    store.Add(keyId, pem);
            }
            return store;
        }
        catch
        {
            store.Dispose();
            throw;
        }
    }

    /// <summary>One function that loads and checks the embedded keys — no per-consumer
    /// variants. Any problem (invalid EC PEM, non-P-256 curve) is NoReleaseKey with the cause.</summary>
    internal static IReadOnlyDictionary<string, string> LoadEmbedded()
    {
        var assembly = typeof(LauncherTrust).Assembly;
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var resourceName in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                                 && n.EndsWith(".pem", StringComparison.OrdinalIgnoreCase)))
        {
            var keyId = resourceName[ResourcePrefix.Length..^".pem".Length];
            using var stream = assembly.GetManifestResourceStream(resourceName)!;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            keys[keyId] = CheckPublicKey(keyId, reader.ReadToEnd());
        }
        return keys;
    }

    /// <summary>Keyring hygiene: without this check a PRIVATE PEM (…"BEGIN PRIVATE KEY"…) in the
    /// keyring would simply work as a key and let the launcher verify/forge anything, i.e. it
    /// would be silently promoted to a producer. The launcher has no such role; a private key
    /// path must be NoReleaseKey, not a successful boot.</summary>
    internal static string CheckPublicKey(string keyId, string pem)
    {
        try
        {
            KeyIds.Validate(keyId, BundleErrorCode.InvalidPath);
            if (!pem.Contains("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal))
                throw new LauncherRefusalException(RefusalCode.NoReleaseKey,
                    "The compiled-in key " + keyId + " is not a PUBLIC KEY (SPKI) PEM.");
            using var key = BundleSignature.ImportPublicPem(pem);
            BundleSignature.EnsureP256(key);
            return pem;
        }
        catch (Exception ex) when (ex is BundleException or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            throw new LauncherRefusalException(RefusalCode.NoReleaseKey,
                "The compiled-in key " + keyId + " is not a P-256 public key: " + ex.Message, ex);
        }
    }
}
