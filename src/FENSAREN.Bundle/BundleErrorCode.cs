namespace FENSAREN.Bundle;

/// <summary>
/// Stable, machine-readable reasons a pack, verify, read or extract is refused.  Scripts branch on
/// these, never on message text: the messages name the exact path, slot or hash that failed and
/// *will* be reworded.
///
/// <para>Only ever appended to - a value keeps its meaning for the life of the format.</para>
/// </summary>
public enum BundleErrorCode
{
    /// <summary>A manifest path or archive descriptor is not the exact safe relative POSIX form.</summary>
    InvalidPath,

    /// <summary>The never-ship list (<see cref="Content.NeverShipList"/>) refuses this file unconditionally.</summary>
    NeverShip,

    /// <summary>
    /// Content the copy policy does not let reach a client, such as a file that is not under the
    /// allow-list.
    /// </summary>
    NotAllowed,

    /// <summary>Manifest JSON is oversized, ambiguous, incomplete or not canonical.</summary>
    ManifestInvalid,

    /// <summary>A signature does not match its manifest bytes.</summary>
    SignatureInvalid,

    /// <summary>The signing key or its paired public key is not present in the local trust store.</summary>
    UnknownKey,

    /// <summary>A signature's recorded identity disagrees with the key material that allegedly made it.</summary>
    KeyIdMismatch,

    /// <summary>A signing key file does not contain exactly the expected seed or public encoding.</summary>
    KeyInvalid,

    /// <summary>The separate secret key store cannot be created or read with an owner-only ACL.</summary>
    KeyFile,

    /// <summary>A manifest entry does not reference a unique sanitized object.</summary>
    UndeclaredEntry,

    /// <summary>A sanitized object declared by the manifest is absent from its bundle face.</summary>
    MissingEntry,

    /// <summary>Two live entries, descriptors or source paths collapse onto the same identity.</summary>
    DuplicateEntry,

    /// <summary>An entry's payload length differs from its manifest size or descriptor length.</summary>
    SizeMismatch,

    /// <summary>An entry's portable Unix SHA-256 differs from its manifest or descriptor.</summary>
    HashMismatch,

    /// <summary>A count, path length, file size, total-size or time is outside its specified limit.</summary>
    LimitExceeded,

    /// <summary>The bundle archive is truncated, uses an unsupported ZIP feature or declares an impossible shape.</summary>
    ArchiveInvalid,

    /// <summary>A safe object is missing from the local object store.</summary>
    ObjectMissing,

    /// <summary>A local object file is corrupt: oversized, wrong hash, or wrong recorded path.</summary>
    ObjectCorrupt,

    /// <summary>An archive extension descriptor is duplicated, malformed or in a reserved namespace.</summary>
    DescriptorMismatch,

    /// <summary>A source file is malformed enough that it cannot be sanitized into a preview record.</summary>
    SourceInvalid,

    /// <summary>The output already exists and <c>--force</c> was not supplied.</summary>
    OutputExists,

    /// <summary>Invalid command-line usage.</summary>
    Usage,

    /// <summary>A file that must hold bytes is empty.</summary>
    EmptyFile,
}
