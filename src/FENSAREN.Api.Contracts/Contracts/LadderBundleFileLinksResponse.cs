namespace FENSAREN.Api.Contracts;

/// <summary>One link per requested file object.</summary>
public sealed record LadderBundleFileLinksResponse(IReadOnlyList<LadderBundleFileLink> Files);

/// <summary>Where the gzip-compressed object with this SHA-256 is downloaded (on the API origin).</summary>
public sealed record LadderBundleFileLink(string Sha256, string Url);
