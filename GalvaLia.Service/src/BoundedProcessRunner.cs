/*
 * Runs an external program under a time limit and an optional stop file, holding it and the
 * processes it starts in a Windows job object so they can be ended together. Run creates a job
 * that ends its processes when its handle closes, starts the program suspended with the service's
 * own standard handles, puts it in the job, and only then resumes it. It then polls until the
 * program exits, the stop file appears or the limit passes; in the last two cases End terminates
 * the whole job. After a normal exit, any processes still counted in the job are terminated.
 * Native holds the kernel32 declarations and the struct layouts these calls need.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace GalvaLia.Service;

/// <summary>
/// Result of running an external process under a time limit.
/// </summary>
public enum BoundedRunOutcome
{
    /// <summary>
    /// Returned both when CreateProcessW fails and, through Failed with exit code 1, when the job
    /// could not be created, configured or joined.
    /// </summary>
    CouldNotStart,
    Exited,
    DeadlineReached,
    Stopped
}

/// <summary>
/// Unknown means presence could not be determined, distinct from NotInstalled.
/// </summary>
public enum DefenderPresence { Unknown, Running, NotRunning, NotInstalled }

/// <summary>
/// Runs a program inside a job object, so it and every process it starts can be ended together: at the
/// deadline (exit <see cref="DeadlineExitCode"/>), when the stop file appears (exit
/// <see cref="StoppedExitCode"/>), or, for whatever it left running, when it exits.
/// </summary>
/// <remarks>
/// The program is created suspended and joins the job before its first instruction, so nothing it starts
/// can escape the job by starting early.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class BoundedProcessRunner
{
    /// <summary>ERROR_TIMEOUT: the deadline ended the program.</summary>
    public const int DeadlineExitCode = 1460;

    /// <summary>The stop file ended the program.</summary>
    public const int StoppedExitCode = 1462;

    /// <summary>
    /// The stop file and deadline are checked only between waits, so either can be noticed up to
    /// about 200 ms late.
    /// </summary>
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(200);

    /// <param name="started">Called with the program's pid once it runs.</param>
    public static BoundedRunResult Run(string program, IReadOnlyList<string> arguments, TimeSpan limit,
        string? stopFile = null, Action<int>? started = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(program);
        ArgumentNullException.ThrowIfNull(arguments);
        var clock = Stopwatch.StartNew();
        // Disposed when Run returns; with kill-on-close set, closing the last handle to the job
        // ends whatever is still in it, even if Run exits by an exception.
        using var job = Native.CreateJobObjectW(0, null);
        if (job.IsInvalid)
            return Failed(clock, "no job object could be created: " + Native.LastError());
        // Only the kill-on-close flag is set, so every other limit in the struct stays zero and is
        // not applied.
        var limits = new Native.ExtendedLimitInformation { BasicLimitInformation = { LimitFlags = Native.KillOnJobClose } };
        if (!Native.SetInformationJobObject(job, Native.JobObjectExtendedLimitInformation, ref limits,
                Marshal.SizeOf<Native.ExtendedLimitInformation>()))
            return Failed(clock, "the job object could not be set to end its processes: " + Native.LastError());

        // A StringBuilder because CreateProcessW may write into the buffer. Example: program
        // C:\t\x.exe with arguments "a b" and "c" gives C:\t\x.exe "a b" c.
        var commandLine = new StringBuilder(string.Join(' ', new[] { program }.Concat(arguments).Select(Quote)));
        // StartfUseStdHandles together with inheritHandles=true below lets the child write to the
        // same console or pipes as this process.
        var startup = new Native.StartupInfo
        {
            cb = Marshal.SizeOf<Native.StartupInfo>(),
            dwFlags = Native.StartfUseStdHandles,
            hStdInput = Native.GetStdHandle(-10),
            hStdOutput = Native.GetStdHandle(-11),
            hStdError = Native.GetStdHandle(-12),
        };
        // The application name is null, so the first token of the command line picks the
        // executable; CreateSuspended keeps its first thread from running until ResumeThread.
        if (!Native.CreateProcessW(null, commandLine, 0, 0, true, Native.CreateSuspended, 0, null, ref startup, out var info))
        {
            // Read at once, before any other call can overwrite the thread's last error.
            var error = Marshal.GetLastWin32Error();
            return new BoundedRunResult(BoundedRunOutcome.CouldNotStart, error, clock.Elapsed,
                $"{program} could not be started: {new Win32Exception(error).Message}");
        }

        using var process = new SafeProcessHandle(info.hProcess, ownsHandle: true);
        try
        {
            // If joining fails, the still-suspended process is terminated with exit code 1, so it
            // never runs outside the job.
            if (!Native.AssignProcessToJobObject(job, process))
            {
                var why = Native.LastError();
                Native.TerminateProcess(process, 1);
                return Failed(clock, $"{program} could not be put in the job object ({why}), so it was ended before it ran");
            }
            // Resumed only after joining, so every process it starts is placed in the job too.
            Native.ResumeThread(info.hThread);
        }
        finally
        {
            // Runs on both the failure and success paths; the thread handle is not needed after
            // resuming, and closing it does not stop the thread.
            Native.CloseHandle(info.hThread);
        }
        // The callback gets the pid only once the program is running in the job.
        started?.Invoke(info.dwProcessId);

        // Zero means the process has exited; any other return value keeps the loop polling.
        while (Native.WaitForSingleObject(process, (uint)Poll.TotalMilliseconds) != 0)
        {
            // Checked before the deadline, so if both hold in the same pass the outcome is
            // Stopped.
            if (stopFile is not null && File.Exists(stopFile))
                return End(job, process, clock, BoundedRunOutcome.Stopped, StoppedExitCode,
                    $"{stopFile} appeared after {clock.Elapsed.TotalSeconds:F1} s; {program} and its children were ended");
            // Example: with a 30 s limit the check runs every 200 ms, so the job is ended at about
            // 30.0 to 30.2 s; a zero limit ends it after the first wait.
            if (clock.Elapsed >= limit)
                return End(job, process, clock, BoundedRunOutcome.DeadlineReached, DeadlineExitCode,
                    $"{program} was still running at the {limit.TotalSeconds:F0} s deadline; it and its children were ended");
        }

        // The unsigned exit code is cast unchecked, so codes above int.MaxValue are reported as
        // negative numbers.
        Native.GetExitCodeProcess(process, out var code);
        // ActiveProcesses counts what is still in the job after the program itself has exited; if
        // the query fails, left is 0 and those processes are only ended when the job handle is
        // disposed.
        var left = Native.QueryInformationJobObject(job, Native.JobObjectBasicAccountingInformation, out var accounting,
            Marshal.SizeOf<Native.BasicAccountingInformation>(), 0)
            ? accounting.ActiveProcesses
            : 0;
        if (left > 0)
            Native.TerminateJobObject(job, StoppedExitCode);
        return new BoundedRunResult(BoundedRunOutcome.Exited, unchecked((int)code), clock.Elapsed,
            $"{program} exited with {unchecked((int)code)} after {clock.Elapsed.TotalSeconds:F1} s" +
            (left > 0 ? $"; {left} process(es) it started were still running and were ended" : ""));
    }

    /// <summary>
    /// Terminates every process in the job with the outcome's exit code, then waits up to 10 s for
    /// the main process so the elapsed time includes its ending; the wait's result is not checked.
    /// </summary>
    private static BoundedRunResult End(Native.SafeJobHandle job, SafeProcessHandle process,
        Stopwatch clock, BoundedRunOutcome outcome, int exitCode, string detail)
    {
        Native.TerminateJobObject(job, (uint)exitCode);
        Native.WaitForSingleObject(process, 10_000);
        return new BoundedRunResult(outcome, exitCode, clock.Elapsed, detail);
    }

    private static BoundedRunResult Failed(Stopwatch clock, string detail) =>
        new(BoundedRunOutcome.CouldNotStart, 1, clock.Elapsed, detail);

    /// <summary>One argument as the C runtime's command-line parser reads it back.</summary>
    public static string Quote(string argument)
    {
        // Plain arguments pass through unchanged; an empty one falls through and becomes a pair of
        // quotes.
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0)
            return argument;
        var quoted = new StringBuilder("\"");
        var slashes = 0;
        foreach (var c in argument)
        {
            // Backslashes are counted and written only once the next character shows whether they
            // precede a quote.
            if (c == '\\') { slashes++; continue; }
            // Backslashes are literal except before a quote, where each must be doubled.
            quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
            slashes = 0;
        }
        // Trailing backslashes are doubled so the closing quote is not escaped. Example: a b\
        // becomes "a b\\", and x\"y becomes "x\\\"y".
        return quoted.Append('\\', slashes * 2).Append('"').ToString();
    }

    internal static class Native
    {
        /// <summary>
        /// Job-object and process-creation flag values passed straight to the Win32 calls below.
        /// </summary>
        public const uint KillOnJobClose = 0x2000, CreateSuspended = 0x4;
        public const int JobObjectBasicAccountingInformation = 1, JobObjectExtendedLimitInformation = 9, StartfUseStdHandles = 0x100;

        public static string LastError() =>
            new Win32Exception(Marshal.GetLastWin32Error()).Message;

        /// <summary>
        /// CreateJobObjectW returns null on failure, which this handle type reports through
        /// IsInvalid; release closes the job handle.
        /// </summary>
        public sealed class SafeJobHandle() : SafeHandleZeroOrMinusOneIsInvalid(true)
        {
            protected override bool ReleaseHandle() => CloseHandle(handle);
        }

        /// <summary>
        /// Field order and sizes must match the Win32 job structures, because Marshal.SizeOf of
        /// these structs is passed as the buffer length.
        /// </summary>
        public struct BasicLimitInformation
        {
            public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
            public uint LimitFlags;
            public nuint MinimumWorkingSetSize, MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public nuint Affinity;
            public uint PriorityClass, SchedulingClass;
        }

        public struct ExtendedLimitInformation
        {
            public BasicLimitInformation BasicLimitInformation;
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
            public nuint ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }

        public struct BasicAccountingInformation
        {
            public long TotalUserTime, TotalKernelTime, ThisPeriodTotalUserTime, ThisPeriodTotalKernelTime;
            public uint TotalPageFaultCount, TotalProcesses, ActiveProcesses, TotalTerminatedProcesses;
        }

        /// <summary>
        /// Unicode marshalling sends the string fields as wide-character pointers, as
        /// CreateProcessW expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct StartupInfo
        {
            public int cb;
            public string? lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public nint lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        public struct ProcessInformation
        {
            public nint hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeJobHandle CreateJobObjectW(nint attributes, string? name);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetInformationJobObject(SafeJobHandle job, int infoClass, ref ExtendedLimitInformation info, int length);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool QueryInformationJobObject(SafeJobHandle job, int infoClass, out BasicAccountingInformation info, int length, nint returned);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool AssignProcessToJobObject(SafeJobHandle job, SafeProcessHandle process);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool TerminateJobObject(SafeJobHandle job, uint exitCode);

        /// <summary>
        /// commandLine is a StringBuilder so it is marshalled as a writable buffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CreateProcessW(string? application, StringBuilder commandLine, nint processAttributes,
            nint threadAttributes, bool inheritHandles, uint flags, nint environment, string? directory,
            ref StartupInfo startup, out ProcessInformation information);

        [DllImport("kernel32.dll")]
        public static extern nint GetStdHandle(int which);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint ResumeThread(nint thread);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetExitCodeProcess(SafeProcessHandle handle, out uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool TerminateProcess(SafeProcessHandle handle, uint exitCode);

        /// <summary>
        /// Takes a raw handle, so it serves both for the thread handle from CreateProcessW and for
        /// releasing SafeJobHandle.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(nint handle);
    }
}
