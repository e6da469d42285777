namespace FENSAREN.Bundle;

/// <summary>
/// The one exception of every pack, verify, read or extract refusal: a stable <see cref="Code"/>
/// plus a message naming the exact path, slot or hash that failed.
/// </summary>
public sealed class BundleException : Exception
{
    public BundleException(BundleErrorCode code, string message)
        : base(message)
    {
        Code = code;
        Details = Array.Empty<string>();
    }

    public BundleException(BundleErrorCode code, string message, Exception inner)
        : base(message, inner)
    {
        Code = code;
        Details = Array.Empty<string>();
    }

    /// <summary>A refusal of several items: the message names the first, <see cref="Details"/> holds them all.</summary>
    public BundleException(BundleErrorCode code, string message, IReadOnlyList<string> details)
        : base(message)
    {
        ArgumentNullException.ThrowIfNull(details);
        Code = code;
        Details = details;
    }

    /// <summary>Why the operation was refused; scripts branch on this, never on the message.</summary>
    public BundleErrorCode Code { get; }

    /// <summary>Every offending item, when the refusal covers more than one.</summary>
    public IReadOnlyList<string> Details { get; }
}
