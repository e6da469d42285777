namespace FENSAREN.Launcher.Safety;

/// <summary>What one journaled change did.</summary>
public enum FileWriteKind
{
    /// <summary>A file was written.</summary>
    File,

    /// <summary>A folder was created.</summary>
    Directory,

    /// <summary>A file was moved to <see cref="FileWrite.Target"/>.</summary>
    Moved,

    /// <summary>A secret file got its current-user ACL.</summary>
    Acl,

    /// <summary>A file was deleted.</summary>
    Deleted,
}

/// <summary>One change a <see cref="GuardedFileSystem"/> made.</summary>
/// <param name="Kind">What was done.</param>
/// <param name="RelativePath">The root-relative <c>/</c> path.</param>
/// <param name="FullPath">The absolute path.</param>
/// <param name="Target">For a move, the root-relative path it went to.</param>
public sealed record FileWrite(FileWriteKind Kind, string RelativePath, string FullPath, string? Target);
