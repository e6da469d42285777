using System.Security.Cryptography;

namespace FENSAREN.Launcher;

/// <summary>SHA-256 digests as hex text (written lower case, compared in any case).</summary>
public static class Sha256Hex
{
    /// <summary>True for 64 hex digits.</summary>
    public static bool IsValid(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>Whether two digests are the same, ignoring case; false when either is missing.</summary>
    public static bool Same(string? a, string? b) =>
        a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The digest of <paramref name="data"/>.</summary>
    public static string Of(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        using var sha = SHA256.Create();
        // ToHexString writes upper case, so the digest is lowered here. IsValid and Same accept
        // either case.
        return Convert.ToHexString(sha.ComputeHash(data)).ToLowerInvariant();
    }

    /// <summary>The digest of the file at <paramref name="path"/>, read as a stream.</summary>
    public static string OfFile(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // FileShare.Read lets others read the file, but not write it, while it is hashed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }
}
