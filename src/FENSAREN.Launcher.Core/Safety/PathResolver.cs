using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace FENSAREN.Launcher.Safety;

/// <summary>Full paths and containment, as the path guard compares them.</summary>
public static class PathResolver
{
    /// <summary>
    /// The full path of <paramref name="path"/> with links resolved: the deepest part that exists
    /// is asked for its final path (Windows), the rest is appended as written. Where the final
    /// path cannot be asked for, the full path.
    /// </summary>
    public static string Resolve(string path)
    {
        // An empty path throws here rather than resolving to the current folder.
        ArgumentException.ThrowIfNullOrEmpty(path);
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var existing = full;
        var rest = new List<string>();
        // Walks up to the deepest part that exists. For C:\a\b\c where only C:\a exists, rest
        // becomes [b, c] and only C:\a is asked for its final path.
        while (!Directory.Exists(existing) && !File.Exists(existing))
        {
            var parent = Path.GetDirectoryName(existing);
            // A path whose topmost part does not exist either, such as a missing drive, has no
            // parent. It is returned as the plain full path.
            if (parent is null)
            {
                return full;
            }

            rest.Insert(0, Path.GetFileName(existing));
            existing = parent;
        }

        // Where no final path can be had, the existing part is used as written, so links in it
        // stay unresolved.
        var final = FinalPath(existing) ?? existing;
        return Path.TrimEndingDirectorySeparator(rest.Count == 0 ? final : Path.Combine([final, .. rest]));
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="root"/> or inside it, compared
    /// whole component by component and ignoring case.</summary>
    public static bool IsAtOrUnder(string path, string root)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentException.ThrowIfNullOrEmpty(root);
        // Paths are compared as text after GetFullPath only, with no link resolving. Callers pass
        // Resolve output where links matter.
        var p = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var r = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (string.Equals(p, r, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The separator keeps C:\Games2 from counting as under C:\Games. A drive root such as C:\
        // already ends in one, so none is added twice.
        var prefix = r.EndsWith(Path.DirectorySeparatorChar) ? r : r + Path.DirectorySeparatorChar;
        return p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>GetFinalPathNameByHandle of an existing file or folder; null where kernel32 is not there.</summary>
    private static string? FinalPath(string existing)
    {
        try
        {
            // A file or folder that cannot be opened gives null, and Resolve then falls back to
            // the unresolved path.
            using var handle = CreateFileW(existing, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                return null;
            }

            var buffer = new StringBuilder(1024);
            var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
            // A result as long as the buffer or longer means the path did not fit. Null is
            // returned rather than a cut-off path.
            if (length == 0 || length >= buffer.Capacity)
            {
                return null;
            }

            var text = buffer.ToString();
            // Drops the \\?\ prefix so results compare with GetFullPath output.
            // \\?\UNC\server\share becomes \\server\share, where text[8..] skips the 8 prefix
            // characters.
            return text.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + text[8..]
                : text.StartsWith(@"\\?\", StringComparison.Ordinal) ? text[4..]
                : text;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string fileName, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder path, uint size, uint flags);
}
