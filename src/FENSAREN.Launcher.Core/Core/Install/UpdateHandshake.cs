using System.Text.RegularExpressions;

namespace FENSAREN.Launcher.Core.Install;

/// <summary>The handshake an update hands between the launcher that is running and its replacement.</summary>
/// <remarks>
/// The old launcher creates an event and waits until the new one signals that its window is up,
/// giving up when the new process exits or the timeout passes.
/// </remarks>
public static partial class UpdateHandshake
{
    /// <summary>How long the old launcher waits for its replacement to show its window.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    /// <summary>A fresh token for one relaunch.</summary>
    public static string NewToken() => "FENSAREN.Update." + Guid.NewGuid().ToString("N");

    /// <summary>Whether <paramref name="token"/> has the shape <see cref="NewToken"/> produces. A
    /// shape test only, not a secret.</summary>
    public static bool IsValidToken(string? token) => token is not null && TokenPattern().IsMatch(token);

    /// <summary>
    /// Anchored at both ends with 32 lowercase hex digits, the exact output of NewToken. The Local\
    /// prefix is added only after this check passes.
    /// </summary>
    [GeneratedRegex("\\AFENSAREN\\.Update\\.[0-9a-f]{32}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex TokenPattern();

    /// <summary>The event object name for a valid <paramref name="token"/>, in the session-local
    /// namespace.</summary>
    public static string EventName(string token) =>
        IsValidToken(token) ? @"Local\" + token : throw new ArgumentException("Not a FENSAREN update handshake token.", nameof(token));

    /// <summary>The event the old launcher waits on; the new one opens it and signals once its window is visible.</summary>
    public static EventWaitHandle Create(string token)
    {
        // Manual reset keeps the event set once signalled, so a late WaitOne(0) in Wait or
        // Confirmed still sees it.
        var handle = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(token), out var created);
        if (!created)
        {
            // A fresh random token should never already exist; refuse rather than wait on an
            // event someone else made.
            handle.Dispose();
            throw new LauncherRefusalException(RefusalCode.Update, "The update handshake event already exists.");
        }

        return handle;
    }

    /// <summary>Signals the event <paramref name="token"/> names; <see langword="false"/> when nothing created it.</summary>
    public static bool Signal(string token)
    {
        // Returns false when no event with that name exists, for example when the old launcher has
        // already closed its handle.
        if (!EventWaitHandle.TryOpenExisting(EventName(token), out var handle))
        {
            return false;
        }

        using (handle)
        {
            return handle.Set();
        }
    }

    /// <summary>
    /// Waits for <paramref name="handle"/> to be signaled, but gives up as soon as
    /// <paramref name="hasExited"/> reports the process that should have signaled it is gone: a
    /// crash mid-start then costs one poll interval, not the whole
    /// <paramref name="timeout"/>.
    /// </summary>
    /// <returns><see langword="true"/> when the signal was observed, also when it was set just
    /// before the process exited.</returns>
    public static bool Wait(WaitHandle handle, Func<bool> hasExited, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(handle);
        ArgumentNullException.ThrowIfNull(hasExited);

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Waits in 100 ms slices so that the process exit is noticed between them.
        while (stopwatch.Elapsed < timeout)
        {
            if (handle.WaitOne(TimeSpan.FromMilliseconds(100)))
            {
                return true;
            }

            if (hasExited())
            {
                // One last look, in case the process signaled just before it exited.
                return handle.WaitOne(0);
            }
        }

        // A final look after the timeout, so a signal set in the last moment still counts.
        return handle.WaitOne(0);
    }

    /// <summary>Whether the wait succeeded, or <paramref name="handle"/> has been signaled since.</summary>
    public static bool Confirmed(bool waited, WaitHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        // Counts a signal that arrived after Wait gave up. This works because the event is
        // manual-reset and stays set.
        return waited || handle.WaitOne(0);
    }

    /// <summary>The message for a relaunched launcher that did not start in time, or that
    /// <paramref name="exited"/> before it signaled.</summary>
    public static string FailureMessage(string newVersion, bool exited, int? exitCode) =>
        !exited
            ? FormattableString.Invariant($"FENSAREN {newVersion} did not start within {Timeout.TotalSeconds:0} s.")
            : exitCode is { } code
                ? FormattableString.Invariant($"FENSAREN {newVersion} closed before it finished starting (exit code {code}).")
                : "FENSAREN " + newVersion + " closed before it finished starting.";
}
