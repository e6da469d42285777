using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace FENSAREN.Launcher.Launch;

/// <summary>
/// Starts the game directly (no shell) and, when it could be used, puts it in a Win32
/// breakaway-allowed Job Object.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LiveGameStarter : ILiveGameStarter
{
    /// <summary>Testing/diagnostics only: with this variable set to "1" the game is never
    /// put in a Job Object, and the end of the game is found by watching the folder.</summary>
    public const string NoJobEnvironmentVariable = "FENSAREN_LAUNCHER_NO_JOB";

    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Consecutive polls with no D2R in the folder before the close-on-exit
    /// fallback declares the game over (debounces single contact-window gaps).</summary>
    public int EmptyPollsToEnd { get; init; } = 3;

    /// <summary>
    /// Whether to try the Job Object at all. The escape hatch for testing forces the
    /// watching fallback (the only close-on-exit mechanism when a Job cannot be built).
    /// </summary>
    public bool UseJob { get; init; } = Environment.GetEnvironmentVariable(NoJobEnvironmentVariable) != "1";

    public void Start(LaunchLine line)
    {
        using var running = Launch(line);
        // No wait here — WaitForExitAsync lives on IRunningGame.
    }

    public IRunningGame Launch(LaunchLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        if (!Path.IsPathFullyQualified(line.Executable) || !File.Exists(line.Executable))
            throw new FileNotFoundException("The program to start does not exist.", line.Executable);
        var folder = Path.GetDirectoryName(line.Executable);

        SafeJobHandle? job = null;
        var watching = $"no job ({NoJobEnvironmentVariable}=1); watching D2R.exe/D2RLoader.exe in the folder";
        if (UseJob)
        {
            try
            {
                job = CreateGameJob();
                watching = "in a job (breakaway allowed)";
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Job Objects are optional tightening; the launcher's shutdown does
                // not depend on the mechanism being in place.
                watching = $"no job ({ex.Message}, error {ex.NativeErrorCode}); watching D2R.exe/D2RLoader.exe in the folder";
            }
        }

        var startSuspended = job is not null;
        try
        {
            var startup = new GameNative.StartupInfo { Cb = Marshal.SizeOf<GameNative.StartupInfo>() };
            var command = (Quote(line.Executable) + " " + string.Join(' ', line.Arguments.Select(Quote)) + "\0").ToCharArray();

            if (!GameNative.CreateProcess(
                    line.Executable, command, IntPtr.Zero, IntPtr.Zero, false,
                    startSuspended ? GameNative.CREATE_SUSPENDED : 0,
                    IntPtr.Zero, line.WorkingDirectory, ref startup, out var information))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Starting " + line.Executable + " failed.");
            }

            var process = new SafeProcessHandle(information.Process, ownsHandle: true);
            try
            {
                if (job is not null && !GameNative.AssignProcessToJobObject(job, process))
                {
                    var code = Marshal.GetLastWin32Error();
                    job.Dispose();
                    job = null;
                    watching = $"no job (AssignProcessToJobObject failed, error {code}); watching D2R.exe/D2RLoader.exe in the folder";
                }
                if (startSuspended && GameNative.ResumeThread(information.Thread) == 0xFFFFFFFF)
                {
                    // A game that cannot run cannot prove it is alive: start is a refusal.
                    var error = Marshal.GetLastWin32Error();
                    GameNative.TerminateProcess(process, 1);
                    throw new System.ComponentModel.Win32Exception(error, "ResumeThread failed.");
                }
            }
            catch
            {
                process.Dispose();
                throw;
            }
            finally
            {
                // The thread handle is never needed by the launcher; waiting on the
                // handle belongs with the process.
                GameNative.CloseHandle(information.Thread);
            }

            return new RunningGame(information.ProcessId, process, job, folder!, PollInterval,
                Math.Max(1, EmptyPollsToEnd), watching);
        }
        catch
        {
            job?.Dispose();
            throw;
        }
    }

    private static SafeJobHandle CreateGameJob()
    {
        var job = GameNative.CreateJobObject(IntPtr.Zero, null);
        if (job.IsInvalid)
        {
            var code = Marshal.GetLastWin32Error();
            job.Dispose();
            throw new System.ComponentModel.Win32Exception(code, "CreateJobObject failed.");
        }

        var limits = new GameNative.JobObjectExtendedLimitInformation();
        limits.BasicLimitInformation.LimitFlags = GameNative.JOB_OBJECT_LIMIT_BREAKAWAY_OK;
        if (!GameNative.SetJobLimits(job, GameNative.JOBOBJECT_EXTENDED_LIMIT_INFORMATION, ref limits,
                Marshal.SizeOf<GameNative.JobObjectExtendedLimitInformation>()))
        {
            var code = Marshal.GetLastWin32Error();
            job.Dispose();
            throw new System.ComponentModel.Win32Exception(code, "SetInformationJobObject (breakaway allowed) failed.");
        }
        return job;
    }

    /// <summary>Test/diagnostic support only: the live limit flags of a game Job,
    /// proving the Job the launcher puts the game in allows children to break away.</summary>
    internal static uint JobLimitFlags(SafeJobHandle job)
    {
        if (!GameNative.QueryJobLimits(job, GameNative.JOBOBJECT_EXTENDED_LIMIT_INFORMATION, out var limits,
                Marshal.SizeOf<GameNative.JobObjectExtendedLimitInformation>(), out _))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "QueryInformationJobObject failed.");
        return limits.BasicLimitInformation.LimitFlags;
    }

    /// <summary>Test/diagnostic support only: prove on this Windows that the exact
    /// limits flags the launcher uses for the game Job are legal — the only creation
    /// step that, if rejected, would silently lose the Job Object.</summary>
    internal static uint ProbeJobLimitFlags()
    {
        using var job = CreateGameJob();
        return JobLimitFlags(job);
    }

    /// <summary>True while D2R.exe or D2RLoader.exe runs from this Diablo II: Resurrected
    /// folder — the close-on-exit evidence when the Job Object is not in use. Processes
    /// that vanish mid-enumeration are skipped silently.</summary>
    public bool IsGameRunning(string d2rRoot) => FindGameProcesses(d2rRoot).Count > 0;

    /// <summary>The PIDs of running D2R.exe/D2RLoader.exe from the exact Diablo II: Resurrected
    /// folder, ignoring anything that cannot be ruled a match. Shared by the close-on-exit
    /// fallback above and by the running game's exit watch — one matching rule for both, so
    /// the watch never misses a child process the launcher lost track of.</summary>
    public static IReadOnlyList<int> FindGameProcesses(string d2rRoot)
    {
        ArgumentException.ThrowIfNullOrEmpty(d2rRoot);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(d2rRoot));
        var pids = new List<int>();
        foreach (var name in GameProcessNames)
        {
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(name))
            {
                using (process)
                {
                    var image = ImagePath(process.Id);
                    if (image is not null && string.Equals(Path.GetDirectoryName(image), root, StringComparison.OrdinalIgnoreCase))
                        pids.Add(process.Id);
                }
            }
        }
        return pids;
    }

    internal static string? ImagePath(int pid)
    {
        // PID reuse reads as "process gone": refusing to guess is the safe side.
        using var handle = GameNative.OpenProcess(GameNative.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle.IsInvalid)
            return null;
        var buffer = new char[1024];
        var length = buffer.Length;
        return GameNative.QueryFullProcessImageName(handle, 0, buffer, ref length)
            ? new string(buffer, 0, length)
            : null;
    }

    private static readonly string[] GameProcessNames = ["D2R", "D2RLoader"];

    /// <summary>The Windows command-line quoting rules (what CreateProcess reparses):
    /// runs of backslashes are doubled only when followed by a quote or the end.</summary>
    internal static string Quote(string arg)
    {
        if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0)
            return arg;
        var output = new System.Text.StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in arg)
        {
            if (c == '\\') { backslashes++; continue; }
            output.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        return output.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>The started game: completes when neither the started process, nor a process
    /// in its Job, nor D2R.exe/D2RLoader.exe from the folder has been seen for several
    /// consecutive polls (the player closed the game, even minimized to the taskbar).
    /// Dispose stops watching; the game keeps running.</summary>
    private sealed class RunningGame(
        int pid, SafeProcessHandle process, SafeJobHandle? job, string root, TimeSpan poll, int emptyPolls, string watching)
        : IRunningGame
    {
        public int Pid { get; } = pid;

        public string Watching { get; } = watching;

        public async Task WaitForExitAsync(CancellationToken ct)
        {
            using var timer = new PeriodicTimer(poll);
            var empty = 0;
            while (true)
            {
                empty = !OwnProcessRunning() && ActiveProcesses() == 0 && FindGameProcesses(root).Count == 0
                    ? empty + 1 : 0;
                if (empty >= emptyPolls)
                    return;
                await timer.WaitForNextTickAsync(ct);
            }
        }

        /// <summary>True while the literal direct child has not exited yet.</summary>
        private bool OwnProcessRunning()
            => GameNative.WaitForSingleObject(process, 0) == GameNative.WAIT_TIMEOUT;

        /// <summary>Live processes in the game Job (0 without a Job or when the query fails).</summary>
        private uint ActiveProcesses()
        {
            if (job is null)
                return 0;
            return GameNative.QueryJobAccounting(job, GameNative.JOBOBJECT_BASIC_ACCOUNTING_INFORMATION,
                out var accounting, Marshal.SizeOf<GameNative.JobObjectBasicAccountingInformation>(), out _)
                ? accounting.ActiveProcesses
                : 0;
        }

        public void Dispose()
        {
            job?.Dispose();
            process.Dispose();
        }
    }
}
