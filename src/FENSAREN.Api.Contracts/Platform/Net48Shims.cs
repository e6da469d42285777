// net48 stand-ins for .NET Core-only APIs used by FENSAREN.Api.Contracts (C# 14 extension members).
using System.Security.Cryptography;

static class Net48Shims
{
    extension(HMACSHA256)
    {
        public static byte[] HashData(ReadOnlySpan<byte> key, ReadOnlySpan<byte> source)
        {
            using var h = new HMACSHA256(key.ToArray());
            return h.ComputeHash(source.ToArray());
        }
    }
}
