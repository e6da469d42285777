namespace FENSAREN.Api.Contracts;

/// <summary>Body of POST {filesPath}: the SHA-256s whose file objects are wanted.</summary>
public sealed record LadderBundleFileLinksRequest(IReadOnlyList<string> Sha256);
