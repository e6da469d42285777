// net48 stand-ins for .NET Core-only APIs used by this part (C# 14 extension members; from shared/platform/Net48Shims.cs).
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
