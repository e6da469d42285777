// net48 stand-ins for .NET Core-only APIs used by FENSAREN.Bundle (C# 14 extension members).
using System.Text;

static class Net48Shims
{
    extension(string s)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            var sb = new StringBuilder(); int at = 0, hit;
            // Matches oldValue under the given comparison. Search resumes after each match, so
            // replaced text is never searched again.
            while ((hit = s.IndexOf(oldValue, at, comparison)) >= 0) { sb.Append(s, at, hit - at).Append(newValue); at = hit + oldValue.Length; }
            return sb.Append(s, at, s.Length - at).ToString();
        }
    }

    extension(FileAttributes)
    {
        // Lets Scan write FileAttributes.None in EnumerationOptions to skip no files.
        public static FileAttributes None => 0;
    }
}
