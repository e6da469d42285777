namespace FENSAREN.Bundle.Content;

/// <summary>
/// One allow rule of a <see cref="ContentPolicy"/>: a mod-relative glob (<c>{mod}</c>, <c>**</c>,
/// <c>*</c>, <c>?</c>) and, when not empty, the extensions (<c>.txt</c>) a matching path must end in.
/// </summary>
public sealed record AllowRule(string Path, IReadOnlyList<string> Extensions);
