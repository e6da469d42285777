// ECDSA P-256 for Mono (whose ECDsa.Create(ECCurve) throws NotImplementedException):
// a System.Security.Cryptography.ECDsa backed by BouncyCastle, with SPKI / PKCS#8 PEM import and SPKI export.
// Signatures are IEEE P1363 (r||s, 64 bytes), the .NET default for ECDsa.SignData.
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

/// <summary>
/// Every key this type holds is a P-256 key, enforced by Generate and FromPem, and SignData and
/// VerifyData from the ECDsa base class reach BouncyCastle through the overrides below.
/// </summary>
internal sealed class BcECDsa : ECDsa
{
    /// <summary>
    /// Named domain parameters keep the curve's OID with the parameters, and FromPem compares
    /// curves against this value.
    /// </summary>
    static readonly ECDomainParameters P256 = new ECNamedDomainParameters(NistNamedCurves.GetOid("P-256"), NistNamedCurves.GetByName("P-256"));
    readonly ECPrivateKeyParameters? _private;
    readonly ECPublicKeyParameters _public;

    /// <summary>
    /// Setting KeySizeValue and LegalKeySizesValue makes the inherited KeySize and LegalKeySizes
    /// report 256 bits only.
    /// </summary>
    BcECDsa(ECPublicKeyParameters pub, ECPrivateKeyParameters? priv) { _public = pub; _private = priv; KeySizeValue = 256; LegalKeySizesValue = [new KeySizes(256, 256, 0)]; }

    public static BcECDsa Generate()
    {
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        return new BcECDsa((ECPublicKeyParameters)pair.Public, (ECPrivateKeyParameters)pair.Private);
    }

    /// <summary>"PUBLIC KEY" (SPKI), "PRIVATE KEY" (PKCS#8) or "EC PRIVATE KEY" (SEC1) PEM, P-256 only.</summary>
    public static BcECDsa FromPem(string pem)
    {
        object o = new PemReader(new StringReader(pem)).ReadObject();
        // An SPKI PEM yields a verify-only key, and a bare private key gets its public point
        // derived as G multiplied by d. A key pair supplies both halves, and any other PEM object
        // throws.
        var (pub, priv) = o switch
        {
            ECPublicKeyParameters p => (p, null),
            ECPrivateKeyParameters d => (new ECPublicKeyParameters(d.Parameters.G.Multiply(d.D).Normalize(), d.Parameters), d),
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair kp => ((ECPublicKeyParameters)kp.Public, (ECPrivateKeyParameters)kp.Private),
            _ => throw new CryptographicException("Not an EC key PEM."),
        };
        // Only the curve is compared, so a key on any other curve is refused even when the PEM
        // parses.
        if (!pub.Parameters.Curve.Equals(P256.Curve)) throw new CryptographicException("Only P-256 keys are supported.");
        return new BcECDsa(pub, priv);
    }

    /// <summary>Whether the key holds its private half (a signing key).</summary>
    public bool HasPrivateKey => _private is not null;

    public string ExportSubjectPublicKeyInfoPem() => Pem(_public);

    static string Pem(object o) { var w = new StringWriter(); var pw = new PemWriter(w); pw.WriteObject(o); pw.Writer.Flush(); return w.ToString(); }

    public override byte[] SignHash(byte[] hash)
    {
        // Deterministic k means the same key and hash always produce the same 64 signature bytes.
        var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));   // RFC 6979 deterministic k
        signer.Init(true, _private ?? throw new CryptographicException("No private key."));
        var rs = signer.GenerateSignature(hash);
        var sig = new byte[64];
        // ToByteArrayUnsigned drops leading zero bytes, so each value is right-aligned in its
        // 32-byte half. For example, an r of 31 bytes is copied from offset 1, which leaves sig[0]
        // zero.
        rs[0].ToByteArrayUnsigned().CopyTo(sig, 32 - rs[0].ToByteArrayUnsigned().Length);
        rs[1].ToByteArrayUnsigned().CopyTo(sig, 64 - rs[1].ToByteArrayUnsigned().Length);
        return sig;
    }

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        // A signature of the wrong length returns false instead of throwing, so callers see it as
        // an ordinary mismatch.
        if (signature.Length != 64) return false;
        var signer = new ECDsaSigner();
        signer.Init(false, _public);
        // The first 32 bytes are read as unsigned r and the last 32 bytes as unsigned s, matching
        // the layout SignHash writes.
        return signer.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
    }

    /// <summary>
    /// SignData and VerifyData hash through this override, so any algorithm other than SHA-256
    /// throws before signing or verifying.
    /// </summary>
    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName algorithm)
    { using var h = Hash(algorithm); return h.ComputeHash(data, offset, count); }

    protected override byte[] HashData(Stream data, HashAlgorithmName algorithm)
    { using var h = Hash(algorithm); return h.ComputeHash(data); }

    static HashAlgorithm Hash(HashAlgorithmName a) =>
        a == HashAlgorithmName.SHA256 ? SHA256.Create() : throw new CryptographicException($"Unsupported hash {a.Name}.");
}
