namespace FENSAREN.Launcher.DryRun;

/// <summary>
/// Test configuration for the install dry-run. It is one <c>record</c>, so a run can swap
/// any setting (a different ladder, fake root or key) at its single composition site without
/// touching the machinery.
/// </summary>
public sealed record DryRunOptions
{
    /// <summary>
    /// The API base. It is a required property, so every composition names it.
    /// </summary>
    public required Uri ApiBase { get; init; }

    /// <summary>
    /// The Windows fake root. It is a disposable stand-in for the Battle.net
    /// Diablo II: Resurrected tree that the dry-run reads the game location from.
    /// </summary>
    public required string FakeRoot { get; init; }

    /// <summary>
    /// The ladder the bundle is published on (ladder identity travels only as a ladderId query, no
    /// path segment). <c>null</c> picks the single live ladder of the schedule.
    /// </summary>
    public Guid? LadderId { get; init; }

    /// <summary>
    /// The mod name. It defaults to <c>FENSARENLadder</c>, the local dev-seed ladder.
    /// </summary>
    public string ModName { get; init; } = "FENSARENLadder";

    /// <summary>The region ids reported to the Ladder. Empty by default.</summary>
    public IReadOnlyList<string> RegionIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Whether to fetch the whole signed bundle zip instead of the per-file objects. Default off.
    /// </summary>
    public bool PreferArchive { get; init; }

    /// <summary>
    /// Extra trusted ECDSA P-256 public keys (PEM). Empty by default.
    /// </summary>
    public IReadOnlyDictionary<string, string> ExtraTrustedKeys { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// How long the dry-run waits for the loopback login callback.
    /// Defaults to 2 minutes.
    /// </summary>
    public TimeSpan LoginTimeout { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Whether to revoke the handed-off game token after the run.
    /// Default true.
    /// </summary>
    public bool RevokeGameTokenAfter { get; init; } = true;
}

/// <summary>
/// One written file, for the dry-run's before/after directory tree. It holds the root-relative
/// forward-slash path the client-files manifest addresses, the absolute path the file was written to,
/// and the file's SHA-256 and size now on disk. <paramref name="Role"/> tells a signed bundle file
/// from the session secrets, the sign-in, parked, settings and managed files.
/// </summary>
/// <param name="RelativePath">The realm-side target path, root-relative to the install root, forward-slash.</param>
/// <param name="FullPath">The absolute, normalised path the file was written to on the disk.</param>
/// <param name="SizeBytes">The on-disk byte length.</param>
/// <param name="Sha256">The on-disk lowercase-hex SHA-256.</param>
/// <param name="Role">The file's role in the run.</param>
public sealed record WrittenFile(string RelativePath, string FullPath, long SizeBytes, string Sha256, string Role);
