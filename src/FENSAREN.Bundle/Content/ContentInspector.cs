using System.Text;

namespace FENSAREN.Bundle.Content;

/// <summary>
/// The never-ship check on a file's bytes rather than its name: a program renamed to look like
/// data, private key material, or a character save still never ships.
/// </summary>
public static class ContentInspector
{
    /// <summary>Bytes scanned of a file that does not need the whole file.</summary>
    public const int HeadBytes = 64 * 1024;

    /// <summary>Bytes scanned of a small text file (see <see cref="NeedsWholeFile"/>).</summary>
    public const int WholeFileBytes = 1024 * 1024;

    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".json", ".toml", ".ini", ".cfg", ".xml", ".yaml", ".yml", ".md", ".csv", ".tsv", ".lua",
    };

    /// <summary>The first bytes of a .d2s character save and of a stash.</summary>
    private static readonly byte[] SaveMagic = [0x55, 0xAA, 0x55, 0xAA];

    private static readonly byte[] PrivateKeyMarker = Encoding.ASCII.GetBytes("PRIVATE KEY-----");

    /// <summary>Whether the check reads the whole of a file (a small text file, up to
    /// <see cref="WholeFileBytes"/>) instead of its first <see cref="HeadBytes"/>.</summary>
    public static bool NeedsWholeFile(string modRelativePath)
    {
        ArgumentNullException.ThrowIfNull(modRelativePath);
        var dot = modRelativePath.LastIndexOf('.');
        return dot > modRelativePath.LastIndexOf('/') && TextExtensions.Contains(modRelativePath[dot..]);
    }

    /// <summary>Reads the part of <paramref name="content"/> the check needs, then inspects it.</summary>
    public static NeverShipHit? Inspect(string modRelativePath, Stream content, long sizeBytes)
    {
        ArgumentNullException.ThrowIfNull(content);
        var head = new byte[Math.Min(sizeBytes, NeedsWholeFile(modRelativePath) ? WholeFileBytes : HeadBytes)];
        var read = 0;
        int count;
        while (read < head.Length && (count = content.Read(head, read, head.Length - read)) > 0)
            read += count;
        return Inspect(modRelativePath, head.AsSpan(0, read), sizeBytes);
    }

    /// <summary>Why the bytes (the head of a file of <paramref name="sizeBytes"/>) never ship; <c>null</c> when they may.</summary>
    public static NeverShipHit? Inspect(string modRelativePath, ReadOnlySpan<byte> content, long sizeBytes)
    {
        ArgumentNullException.ThrowIfNull(modRelativePath);
        if (sizeBytes == 0 || content.IsEmpty)
            return null;

        if (content.StartsWith("MZ"u8) && !NeverShipList.IsPluginPath(modRelativePath))
            return new(NeverShipCategory.Executable, "the file is a Windows program (MZ header)");
        if (content.StartsWith(SaveMagic))
            return new(NeverShipCategory.Save, "the file is a character save or stash");
        if (content.IndexOf(PrivateKeyMarker) >= 0)
            return new(NeverShipCategory.Secret, "the file holds a private key");
        return null;
    }
}
