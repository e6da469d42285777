namespace FENSAREN.Launcher;

/// <summary>
/// The launcher's refusal: a stable <see cref="RefusalCode"/> callers branch on, and a message
/// for the player that names what was refused (shown as <c>REFUSED (Code): message</c>).
/// </summary>
public sealed class LauncherRefusalException : Exception
{
    /// <summary>
    /// Both constructors set Code, so every refusal carries one. The inner exception may be null.
    /// </summary>
    public LauncherRefusalException(RefusalCode code, string message)
        : base(message)
    {
        Code = code;
    }

    public LauncherRefusalException(RefusalCode code, string message, Exception? inner)
        : base(message, inner)
    {
        Code = code;
    }

    /// <summary>Why the launcher refused.</summary>
    public RefusalCode Code { get; }
}
