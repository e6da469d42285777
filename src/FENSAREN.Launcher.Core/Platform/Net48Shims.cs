// net48 stand-ins for .NET Core-only APIs used by FENSAREN.Launcher.Core (C# 14 extension members + a few types).
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

static class Net48Shims
{
    extension(Environment)
    {
        /// <summary>The launcher's own exe (Polyfill's version names the mono binary under Mono).</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;

        public static int ProcessId
        {
            get
            {
                // The Process object is disposed as soon as its Id is read.
                using var process = Process.GetCurrentProcess();
                return process.Id;
            }
        }
    }

    extension(Path)
    {
        // && binds tighter than ||. "C:\x", "\\srv\x" and "//srv/x" qualify; "C:x" and "\x" do
        // not. A leading "/" counts only where the separator is '/'.
        public static bool IsPathFullyQualified(string path) =>
            path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/')
            || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)
            || Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);
    }

    extension(string)
    {
        public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
    }

    extension(StringBuilder sb)
    {
        public StringBuilder AppendLine(IFormatProvider? provider, FormattableString text) => sb.AppendLine(text.ToString(provider));
    }

    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(Stream stream)
    {
        /// <summary>For `await using (stream.ConfigureAwait(false))`: net48 streams are not IAsyncDisposable.</summary>
        public ConfiguredAsyncDisposable ConfigureAwait(bool continueOnCapturedContext) =>
            new AsyncDisposer(stream).ConfigureAwait(continueOnCapturedContext);
    }

    sealed class AsyncDisposer(IDisposable inner) : IAsyncDisposable
    {
        /// <summary>
        /// Disposes synchronously and returns an already completed ValueTask.
        /// </summary>
        public ValueTask DisposeAsync() { inner.Dispose(); return default; }
    }
}

/// <summary>SocketsHttpHandler (.NET Core 2.1+) as HttpClientHandler; ConnectTimeout is not enforced.</summary>
sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan ConnectTimeout { get; set; } = Timeout.InfiniteTimeSpan;
}

/// <summary>System.Threading.PeriodicTimer (.NET 6+) on Task.Delay (ticks are not drift-corrected).</summary>
sealed class PeriodicTimer(TimeSpan period) : IDisposable
{
    readonly CancellationTokenSource _stop = new();
    public async ValueTask<bool> WaitForNextTickAsync(CancellationToken ct = default)
    {
        using var both = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        // The caller's own cancellation still throws. Only Dispose, with the caller's token not
        // cancelled, turns into false, which ends a tick loop.
        try { await Task.Delay(period, both.Token).ConfigureAwait(false); return true; }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested && !ct.IsCancellationRequested) { return false; }
    }
    /// <summary>
    /// Cancels any pending wait. Later waits see the cancelled token and return false at once.
    /// </summary>
    public void Dispose() => _stop.Cancel();
}
