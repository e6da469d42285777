using System.Text;
using FENSAREN.Api.Lobby;
using Xunit;

namespace FENSAREN.Tests.Api;

public class ServerSignatureTests
{
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("test-api-key");
    private const string Nonce = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// The method is given in lower case and the path keeps its query, so the expected canonical
    /// text shows the method upper-cased and the query kept.
    /// </summary>
    private static string CanonicalFor(string body) => ServerSignature.Canonical(
        "post", "/servers/heartbeat?x=1", "1700000000", Nonce, ServerSignature.BodyHash(Encoding.UTF8.GetBytes(body)));

    [Fact]
    public void Signs_the_canonical_request_and_refuses_a_changed_body_or_malformed_signature()
    {
        var canonical = CanonicalFor("{\"ok\":true}");
        // Fields are joined by newlines in this order: method, path with query, time, nonce, then
        // the body hash as lower-case hex.
        Assert.Equal("POST\n/servers/heartbeat?x=1\n1700000000\n" + Nonce
            + "\n4062edaf750fb8074e7e83e0c9028c94e32468a8b6f1614774328ef045150f93", canonical);

        // Computed independently: python3 hmac.new(b"test-api-key", canonical, sha256).hexdigest()
        const string expected = "be67d6d809ca41c85ca94859b155a08beca730eb2054a7cb24c1d662649be404";
        // Compute returns raw bytes, so they are turned into lower-case hex before comparing with
        // the digest.
        Assert.Equal(expected, BitConverter.ToString(ServerSignature.Compute(Key, canonical)).Replace("-", "").ToLowerInvariant());
        Assert.True(ServerSignature.Matches(Key, canonical, expected));
        Assert.True(ServerSignature.Matches(Key, canonical, expected.ToUpperInvariant()));

        Assert.False(ServerSignature.Matches(Key, CanonicalFor("{\"ok\":false}"), expected));
        // A signature cut to 62 characters is refused and not compared as a prefix; "zz" is not
        // hex and is refused.
        Assert.False(ServerSignature.Matches(Key, canonical, expected.Substring(0, 62)));
        Assert.False(ServerSignature.Matches(Key, canonical, "zz" + expected.Substring(2)));
    }

    /// <summary>
    /// Only 1 to 12 plain ASCII digits are taken. Signs, spaces and digits from other scripts are
    /// refused, though general number parsing might accept some of them.
    /// </summary>
    [Theory]
    [InlineData("0", true)]
    [InlineData("999999999999", true)]
    [InlineData("1000000000000", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    [InlineData("-1", false)]
    [InlineData("+1", false)]
    [InlineData(" 1", false)]
    [InlineData("١٢", false)]
    public void TryParseTime_takes_only_1_to_12_ascii_digits(string? text, bool ok)
        => Assert.Equal(ok, ServerSignature.TryParseTime(text, out _));

    /// <summary>
    /// Exactly 32 hex characters, in either case.
    /// </summary>
    [Theory]
    [InlineData(Nonce, true)]
    [InlineData("0123456789ABCDEF0123456789ABCDEF", true)]
    [InlineData("0123456789abcdef0123456789abcde", false)]
    [InlineData("0123456789abcdef0123456789abcdeg", false)]
    [InlineData(null, false)]
    public void IsNonce_takes_exactly_32_hex(string? text, bool ok)
        => Assert.Equal(ok, ServerSignature.IsNonce(text));
}
