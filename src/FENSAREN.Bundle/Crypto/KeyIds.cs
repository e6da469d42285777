namespace FENSAREN.Bundle.Crypto;

/// <summary>
/// The syntax of a signing-key id: 1-64 of A-Z a-z 0-9 . _ -, starting with a letter or digit.
/// The id is also the stem of a key's PEM file, so it is always a plain file name.
/// </summary>
public static class KeyIds
{
    /// <summary>
    /// Upper bound in chars. IsValid also requires every char to be below 0x80, because
    /// char.IsLetterOrDigit alone accepts letters and digits of other scripts.
    /// </summary>
    public const int MaxLength = 64;

    /// <summary>Whether <paramref name="keyId"/> is a well-formed key id.</summary>
    public static bool IsValid(string? keyId) =>
        keyId is { Length: > 0 and <= MaxLength }
        && char.IsLetterOrDigit(keyId[0]) && keyId.All(c => c < 0x80 && (char.IsLetterOrDigit(c) || c is '.' or '_' or '-'))
        && !keyId.Contains("..", StringComparison.Ordinal);

    /// <summary>Throws a <see cref="BundleException"/> with <paramref name="code"/> unless the id is well-formed.</summary>
    public static void Validate(string? keyId, BundleErrorCode code)
    {
        // Null fails IsValid, so a null id ends here with the given code rather than in a later
        // null check.
        if (!IsValid(keyId))
            throw new BundleException(code, $"The key id \"{keyId}\" must be 1-{MaxLength} of A-Z a-z 0-9 . _ -, starting with a letter or digit.");
    }
}
