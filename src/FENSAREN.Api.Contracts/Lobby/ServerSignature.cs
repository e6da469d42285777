using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace FENSAREN.Api.Lobby;

/// <summary>
/// Server-token <b>request</b> signing: a server's API-key calls carry a keyed
/// HMAC over a canonical form of the request.
/// <para>
/// Canonical string (UTF-8, one \n between fields, no trailing \n):
/// <c>UPPER(method) \n path?query \n timeUnixSec \n nonceHex32 \n hex(sha256(body))</c>,
/// MAC = HMAC-SHA256 over that string's UTF-8 bytes with the API key. It covers
/// the request BODY through its hash.
/// </para>
/// </summary>
public static class ServerSignature
{
    public const string ServerHeader = "X-FENSAREN-Server";
    public const string TimeHeader = "X-FENSAREN-Time";
    public const string NonceHeader = "X-FENSAREN-Nonce";
    public const string SignatureHeader = "X-FENSAREN-Sig";

    /// <summary>
    /// Lowercase hex; an empty body still yields a 64-character hash.
    /// </summary>
    public static string BodyHash(ReadOnlySpan<byte> body)
        => Convert.ToHexStringLower(SHA256.HashData(body));

    /// <summary>
    /// Only the method is normalized, so path and query must match byte-for-byte.
    /// </summary>
    public static string Canonical(string method, string pathAndQuery, string time, string nonce, string bodyHash)
        => string.Join('\n', method.ToUpperInvariant(), pathAndQuery, time, nonce, bodyHash);

    public static byte[] Compute(ReadOnlySpan<byte> key, string canonical)
        => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(canonical));

    public static bool Matches(ReadOnlySpan<byte> key, string canonical, string signatureHex)
    {
        // 64 hex chars is 32 bytes, the HMAC-SHA256 length; checking first keeps FromHexString
        // from throwing.
        if (signatureHex.Length != 64 || !IsHex(signatureHex))
        {
            return false;
        }

        var expected = Compute(key, canonical);
        var presented = Convert.FromHexString(signatureHex);
        // Comparison time does not depend on how many leading bytes match.
        return CryptographicOperations.FixedTimeEquals(expected, presented);
    }

    /// <summary>Strict fields: ASCII digits for unix seconds, 32 hex for a nonce.</summary>
    public static bool TryParseTime(string? text, out long seconds)
    {
        seconds = 0;
        // At most 12 digits, so the value fits a long; signs and spaces fail.
        return text is { Length: >= 1 and <= 12 }
            && text.All(char.IsAsciiDigit)
            && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out seconds);
    }

    /// <summary>
    /// Either letter case passes.
    /// </summary>
    public static bool IsNonce(string? text) => text is { Length: 32 } && IsHex(text);

    /// <summary>
    /// An empty string returns true, so callers check length first.
    /// </summary>
    public static bool IsHex(string text)
    {
        foreach (var ch in text)
        {
            if (!char.IsAsciiHexDigit(ch))
            {
                return false;
            }
        }

        return true;
    }
}
