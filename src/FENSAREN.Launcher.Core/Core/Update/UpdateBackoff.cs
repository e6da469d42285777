using FENSAREN.Launcher.Settings;

namespace FENSAREN.Launcher.Core.Update;

/// <summary>The back-off before a release that failed to update is offered again.</summary>
public static class UpdateBackoff
{
    /// <summary>The back-off after the first failure of a release.</summary>
    public static readonly TimeSpan First = TimeSpan.FromDays(1);

    /// <summary>The longest back-off, so even a runaway retry count never strands a fix for a verified
    /// release.</summary>
    public static readonly TimeSpan Cap = TimeSpan.FromDays(7);

    /// <summary>How long to wait after this attempt before offering the release again.</summary>
    public static TimeSpan Delay(int count)
    {
        // Zero and negative counts get the first back-off.
        if (count <= 1)
        {
            return First;
        }

        // Capping the exponent at 30 keeps the power finite before the day cap applies. For
        // example, count 3 gives 1 × 2² = 4 days, and count 4 gives 8 days, which is cut to 7.
        var days = First.TotalDays * Math.Pow(2, Math.Min(count, 30) - 1);
        return TimeSpan.FromDays(Math.Min(Cap.TotalDays, days));
    }

    /// <summary>Whether <paramref name="failed"/> names the release the candidate would be, which
    /// decides whether its failure count carries over or starts a new streak.</summary>
    /// <remarks>
    /// The fingerprint comparison is case-insensitive (see <see cref="Sha256Hex"/>), so a record
    /// rewritten in an uppercase digest does not read as a different release.
    /// </remarks>
    public static bool IsSameRelease(FailedUpdate? failed, string? version, string? sha256) =>
        failed is not null && version is not null
        && string.Equals(failed.Version, version, StringComparison.Ordinal)
        && Sha256Hex.Same(failed.Sha256, sha256);

    /// <summary>When the release may be offered again, or <see langword="null"/> when it may be
    /// offered now.</summary>
    public static DateTimeOffset? RetryAt(FailedUpdate? failed, string? version, string? sha256, DateTimeOffset now)
    {
        if (!IsSameRelease(failed, version, sha256))
        {
            return null;
        }

        // Clamping first means a future LastAttempt waits at most one Delay from now. The
        // null-forgiving operators rest on IsSameRelease having returned true.
        var retryAt = ClampToNow(failed!, now)!.LastAttempt + Delay(failed!.Count);
        // A retry time equal to now counts as ready.
        return retryAt > now ? retryAt : null;
    }

    /// <summary>Keeps a backwards system clock from turning a back-off into a permanent deadline.</summary>
    /// <remarks>
    /// A future <c>LastAttempt</c> left by a wrong clock would otherwise hold a verified release
    /// back indefinitely. The record is trusted up to now and no further.
    /// </remarks>
    public static FailedUpdate? ClampToNow(FailedUpdate? failed, DateTimeOffset now)
    {
        if (failed is null || failed.LastAttempt <= now)
        {
            return failed;
        }

        return failed with { LastAttempt = now };
    }

    /// <summary>The record after one more failure of the release it names.</summary>
    /// <remarks>
    /// The count continues while the release stays the same and starts over when it does not. The
    /// count is capped well above where the back-off saturates, so it cannot grow without bound.
    /// </remarks>
    public static FailedUpdate Record(FailedUpdate? previous, string version, string sha256, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrEmpty(version);
        ArgumentException.ThrowIfNullOrEmpty(sha256);
        // The previous count is capped at 1000 before adding one, so a stored count never exceeds
        // 1001. A different release, or no previous record, starts again at 1.
        var count = IsSameRelease(previous, version, sha256) ? Math.Min(previous!.Count, 1000) + 1 : 1;
        // The digest is stored in uppercase, and comparisons ignore case anyway.
        return new FailedUpdate(version, sha256.ToUpperInvariant(), now, count);
    }
}
