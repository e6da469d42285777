/*
 * Defines the release.json format for a signed launcher release. Parse enforces every field rule
 * and produces a LauncherRelease. Write serialises a release and re-parses its own output.
 * SignedBytes builds the exact byte sequence that signing and verification both cover: a fixed
 * prefix followed by the untouched manifest bytes. PeekSigningKeyId lets a verifier learn the key
 * id before the signature is checked. CheckSize is the shared size gate used by Parse, by the peek
 * and by the verifier.
 */
using System.Text.RegularExpressions;
using System.Text.Json;

using FENSAREN.Bundle.Crypto;
using FENSAREN.Bundle.Json;

namespace FENSAREN.Bundle.Release;

/// <summary>A signed launcher release: exactly one FENSAREN.exe, and where the launcher finds it.</summary>
public sealed record LauncherRelease(string SigningKeyId, string Channel, string Version,
    DateTimeOffset CreatedAtUtc, IReadOnlyList<LauncherReleaseFile> Files);

/// <summary>The single file a launcher release carries: FENSAREN.exe.</summary>
public sealed record LauncherReleaseFile(string Name, string Url, long SizeBytes, string Sha256);

public static partial class LauncherReleaseFormat
{
    public const string Format = "fensaren-launcher-release";
    public const int SchemaVersion = 1;
    /// <summary>Prepended to the manifest bytes before they are signed or verified.</summary>
    public const string SignaturePrefix = "FENSAREN-LAUNCHER-RELEASE-v1\n";
    /// <summary>
    /// 64 KiB, which is 65,536 bytes.
    /// </summary>
    public const int MaxManifestBytes = 64 * 1024;
    public const long MaxFileBytes = 256L * 1024 * 1024;
    public const int MaxSignatureBytes = 4096;
    public const string ExeName = "FENSAREN.exe";
    public const string StableChannel = "stable";
    public const string ManifestFileName = "release.json";
    public const string SignatureFileName = "release.sig";
    /// <summary>
    /// Label used in the empty and oversize messages and for the parsed document.
    /// </summary>
    private const string What = ManifestFileName;

    /// <summary>
    /// Each part is 0 or one to nine digits with no leading zero, so "0.2.0" passes and "1.02.0"
    /// fails. Nine digits at most keeps every part at or below 999,999,999, which still fits the
    /// int fields that Version.Parse uses in CompareVersions. Using \z rather than $ also rejects a
    /// trailing newline.
    /// </summary>
    [GeneratedRegex(@"^(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\z", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();

    /// <summary>
    /// A lowercase letter, then up to 31 more of a-z, 0-9 or '-', for 1 to 32 characters in all.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9-]{0,31}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ChannelPattern();

    /// <summary>A plain file name: 5 to 128 of A-Z a-z 0-9 . _ -.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9._-]{5,128}\z", RegexOptions.CultureInvariant)]
    private static partial Regex PlainFileName();

    /// <summary>
    /// Lower-case hex is refused, so each hash has only one accepted spelling.
    /// </summary>
    [GeneratedRegex(@"^[0-9A-F]{64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex UpperSha256();

    /// <summary>The exact bytes the signature covers: the manifest file, prefixed.</summary>
    public static byte[] SignedBytes(ReadOnlySpan<byte> manifest)
    {
        // The prefix is 29 ASCII bytes, so a 100-byte manifest yields a 129-byte signed buffer.
        // The manifest is copied verbatim with no re-serialisation, so the signature covers the
        // file's own bytes.
        var prefix = System.Text.Encoding.UTF8.GetBytes(SignaturePrefix);
        var signed = new byte[prefix.Length + manifest.Length];
        prefix.CopyTo(signed, 0);
        manifest.CopyTo(signed.AsSpan(prefix.Length));
        return signed;
    }

    /// <summary>Parses a release.json, enforcing every constraint. Throws <see cref="BundleException"/>.</summary>
    public static LauncherRelease Parse(ReadOnlySpan<byte> manifest)
    {
        // The size is checked before ToArray, so an empty or oversized input is rejected without
        // being copied.
        CheckSize(manifest);
        using var doc = StrictJsonObject.Parse(manifest.ToArray(), What, BundleErrorCode.ManifestInvalid);
        var o = new StrictJsonObject(doc.RootElement, "release", BundleErrorCode.ManifestInvalid);

        var format = o.String("format");
        // The comparison is ordinal and exact, so a differently cased format string is refused.
        if (!string.Equals(format, Format, StringComparison.Ordinal))
            throw o.Fail($"release.format is \"{format}\", not \"{Format}\".");
        var schema = o.Int32("schemaVersion");
        if (schema != SchemaVersion)
            throw o.Fail($"release.schemaVersion is {schema}; only {SchemaVersion} is supported.");

        var keyId = o.String("signingKeyId");
        if (!KeyIds.IsValid(keyId))
            throw o.Fail($"release.signingKeyId \"{keyId}\" is not a valid signing key id.");
        var channel = o.String("channel");
        if (!ChannelPattern().IsMatch(channel))
            throw o.Fail("release.channel must be 1-32 of a-z 0-9 -, starting with a letter (e.g. \"stable\").");
        var version = o.String("version");
        if (!IsVersionCore(version))
            throw o.Fail($"release.version \"{version}\" is not a semver core MAJOR.MINOR.PATCH (e.g. 0.2.0).");
        var createdAt = o.Utc("createdAtUtc");

        var files = o.Array("files", 16);
        // The signed format carries only the executable. Both zero entries and several entries are
        // rejected.
        if (files.Count != 1)
            throw o.Fail($"release.files must hold exactly one entry ({ExeName}); it has {files.Count}.");
        var f = new StrictJsonObject(files[0], "release.files[0]", BundleErrorCode.ManifestInvalid);
        var name = f.String("name");
        var url = f.String("url");
        var size = f.Int64("sizeBytes");
        var sha = f.String("sha256");
        // Unknown keys in the file entry are rejected before its values are checked. The root
        // object gets the same check further down, after all its fields have been read.
        f.EnsureNoUnknown();
        if (!string.Equals(name, ExeName, StringComparison.Ordinal))
            throw f.Fail($"release.files[0].name is \"{name}\", not \"{ExeName}\".");
        if (!IsPlainExeFileName(url))
            throw f.Fail("release.files[0].url must be a plain file name (A-Z a-z 0-9 . _ -, no '..', at most 128 characters) ending in .exe.");
        // The two ends of the range map to different codes: 0 or a negative size gives EmptyFile,
        // and anything above 268,435,456 bytes gives LimitExceeded.
        if (size is < 1 or > MaxFileBytes)
            throw new BundleException(size < 1 ? BundleErrorCode.EmptyFile : BundleErrorCode.LimitExceeded,
                $"release.files[0].sizeBytes is {size}; it must be 1 to {MaxFileBytes}.");
        if (!UpperSha256().IsMatch(sha))
            throw f.Fail("release.files[0].sha256 must be 64 upper-case hex characters.");
        o.EnsureNoUnknown();

        return new LauncherRelease(keyId, channel, version, createdAt,
            [new LauncherReleaseFile(name, url, size, sha)]);
    }

    /// <summary>Canonical UTF-8 bytes (no BOM). The result is re-checked with
    /// <see cref="Parse"/>, so this never produces a file that parsing would refuse.</summary>
    public static byte[] Write(LauncherRelease release)
    {
        ArgumentNullException.ThrowIfNull(release);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, JsonText.WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteString("format", Format);
            writer.WriteNumber("schemaVersion", SchemaVersion);
            writer.WriteString("signingKeyId", release.SigningKeyId);
            writer.WriteString("channel", release.Channel);
            writer.WriteString("version", release.Version);
            writer.WriteString("createdAtUtc", JsonText.FormatUtc(release.CreatedAtUtc));
            writer.WriteStartArray("files");
            foreach (var f in release.Files)
            {
                writer.WriteStartObject();
                writer.WriteString("name", f.Name);
                writer.WriteString("url", f.Url);
                writer.WriteNumber("sizeBytes", f.SizeBytes);
                writer.WriteString("sha256", f.Sha256);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        var bytes = stream.ToArray();
        // The parsed result is discarded. The call exists only to throw if the written bytes break
        // a rule, for example two entries in Files or a lower-case sha256.
        Parse(bytes);
        return bytes;
    }

    /// <summary>True for a plain MAJOR.MINOR.PATCH with no leading zeros.</summary>
    public static bool IsVersionCore(string? version) => version is not null && VersionPattern().IsMatch(version);

    /// <summary>Compares two versions. Throws if either is not <see cref="IsVersionCore"/>.</summary>
    public static int CompareVersions(string left, string right)
    {
        if (!IsVersionCore(left)) throw new ArgumentException($"\"{left}\" is not a MAJOR.MINOR.PATCH version.", nameof(left));
        if (!IsVersionCore(right)) throw new ArgumentException($"\"{right}\" is not a MAJOR.MINOR.PATCH version.", nameof(right));
        // Version compares the parts numerically, so "0.10.0" ranks above "0.9.0", where an
        // ordinal string comparison would rank it below. The two checks above guarantee exactly
        // three in-range parts, so Parse cannot fail here.
        return Version.Parse(left).CompareTo(Version.Parse(right));
    }

    /// <summary>True when the name is 5-128 of A-Z a-z 0-9 . _ -, does not start with '.', holds no '..',
    /// and ends in .exe.</summary>
    public static bool IsPlainExeFileName(string? url)
        => url is not null && PlainFileName().IsMatch(url) && !url.StartsWith('.')
           && !url.Contains("..", StringComparison.Ordinal) && url.EndsWith(".exe", StringComparison.Ordinal);

    internal static void CheckSize(ReadOnlySpan<byte> manifest)
    {
        // An empty manifest is reported as invalid, while one over the limit is reported as
        // LimitExceeded.
        if (manifest.Length == 0) throw new BundleException(BundleErrorCode.ManifestInvalid, $"{What} is empty.");
        if (manifest.Length > MaxManifestBytes)
            throw new BundleException(BundleErrorCode.LimitExceeded,
                $"{What} is {manifest.Length} bytes; the limit is {MaxManifestBytes}.");
    }

    /// <summary>The signingKeyId of an otherwise untrusted manifest, read strictly but never verified.</summary>
    internal static string PeekSigningKeyId(ReadOnlySpan<byte> manifest)
    {
        CheckSize(manifest);
        using var doc = StrictJsonObject.Parse(manifest.ToArray(), What, BundleErrorCode.ManifestInvalid);
        // The key id is read before any signature check, so the manifest is still unverified text
        // at this point. Only the root's shape and this single property are examined.
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            throw new BundleException(BundleErrorCode.ManifestInvalid, $"{What} must be a JSON object.");
        string? keyId = null;
        var found = 0;
        // Every property is enumerated and every occurrence counted, so a duplicated signingKeyId
        // is rejected rather than one copy being silently chosen.
        foreach (var p in doc.RootElement.EnumerateObject())
            if (p.NameEquals("signingKeyId"))
            {
                found++;
                // A non-string value leaves keyId null, which the check below turns into a
                // ManifestInvalid error.
                keyId = p.Value.ValueKind == JsonValueKind.String ? StrictJsonObject.TryGetText(p.Value) : null;
            }
        if (found != 1 || keyId is null)
            throw new BundleException(BundleErrorCode.ManifestInvalid, "release.signingKeyId must appear exactly once, as a string.");
        return keyId;
    }
}
