// Stand-in for the Microsoft.Diagnostics.Tracing.TraceEvent package's TraceEventSession and
// ETWTraceEventSource, for builds where ETW cannot be consumed (Wine refuses OpenTrace). Only the
// members the Collector's EtwSession calls. With the kernel Process keyword enabled, Process() polls
// the real process list (Toolhelp32 snapshots) and raises ProcessStart for every process that
// appears after the provider was enabled and ProcessStop for every one that goes away. Nothing is
// raised for image loads, registry, file I/O or manifest providers: they cannot be seen without ETW.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace Microsoft.Diagnostics.Tracing.Session
{
    [Flags]
    public enum TraceEventSessionOptions
    {
        Create = 1,
        Attach = 2,
    }

    public sealed class TraceEventSession : IDisposable
    {
        private static readonly ConcurrentDictionary<string, TraceEventSession> Active = new(StringComparer.OrdinalIgnoreCase);

        public TraceEventSession(string sessionName, TraceEventSessionOptions options = TraceEventSessionOptions.Create)
        {
            SessionName = sessionName;
            // Attach joins a live session of the same name in this process, as ETW would.
            if ((options & TraceEventSessionOptions.Attach) != 0 && Active.TryGetValue(sessionName, out var live))
                Source = live.Source;
            else
                Source = new ETWTraceEventSource();
            Active[sessionName] = this;
        }

        public string SessionName { get; }
        public ETWTraceEventSource Source { get; }
        public int BufferSizeMB { get; set; } = 64;
        public int BufferQuantumKB { get; set; } = 64;
        public bool StopOnDispose { get; set; }

        /// <summary>The poller loses nothing to buffers.</summary>
        public int EventsLost => 0;

        public static TraceEventSession? GetActiveSession(string sessionName)
            => Active.TryGetValue(sessionName, out var session) ? session : null;

        /// <summary>Manifest providers are not visible here; the call is accepted and nothing arrives.</summary>
        public bool EnableProvider(string providerName, TraceEventLevel providerLevel = TraceEventLevel.Verbose,
            ulong matchAnyKeywords = ulong.MaxValue) => true;

        public bool EnableKernelProvider(KernelTraceEventParser.Keywords flags,
            KernelTraceEventParser.Keywords stackCapture = KernelTraceEventParser.Keywords.None)
        {
            if ((flags & KernelTraceEventParser.Keywords.Process) != 0)
                Source.WatchProcesses();
            return true;
        }

        /// <summary>Events are raised as they are polled; there is nothing buffered to flush.</summary>
        public void Flush() { }

        public bool Stop(bool noThrow = false)
        {
            Active.TryRemove(new KeyValuePair<string, TraceEventSession>(SessionName, this));
            Source.StopProcessing();
            return true;
        }

        public void Dispose()
        {
            if (StopOnDispose) Stop();
            else Active.TryRemove(new KeyValuePair<string, TraceEventSession>(SessionName, this));
        }
    }
}

namespace Microsoft.Diagnostics.Tracing
{
    public sealed class ETWTraceEventSource
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(10);
        private readonly ManualResetEventSlim _stopped = new(false);
        private Dictionary<int, ProcessTraceData>? _known;

        public KernelTraceEventParser Kernel { get; } = new();
        public DynamicTraceEventParser Dynamic { get; } = new();

        /// <summary>Takes the baseline: processes already running are not reported as started.</summary>
        internal void WatchProcesses() => _known ??= ProcessList.Snapshot();

        internal void StopProcessing() => _stopped.Set();

        /// <summary>Delivers events on the calling thread until the session is stopped.</summary>
        public bool Process()
        {
            while (!_stopped.Wait(PollInterval))
            {
                if (_known is null) continue;
                var now = ProcessList.Snapshot();
                // A handle on each new process, taken at once, keeps a short-lived one's process object
                // (and so its image path) there until its start has been delivered, as ETW's would be.
                var held = now.Keys.Where(pid => !_known.ContainsKey(pid))
                    .Select(pid => ProcessList.Hold(pid)).ToList();
                foreach (var seen in now.Values.ToList())
                {
                    if (_known.TryGetValue(seen.ProcessID, out var old) && old.ImageFileName == seen.ImageFileName)
                    {
                        now[seen.ProcessID] = old;
                        continue;
                    }
                    if (old is not null) Kernel.RaiseProcessStop(old);
                    var started = ProcessList.WithDetails(seen);
                    now[seen.ProcessID] = started;
                    Kernel.RaiseProcessStart(started);
                }
                foreach (var (pid, gone) in _known)
                    if (!now.ContainsKey(pid))
                        Kernel.RaiseProcessStop(new ProcessTraceData
                        {
                            ProcessID = gone.ProcessID, ParentID = gone.ParentID, ImageFileName = gone.ImageFileName,
                            SessionID = gone.SessionID, ProviderName = gone.ProviderName, TimeStamp = DateTime.Now,
                        });
                _known = now;
                foreach (var handle in held) ProcessList.Release(handle);
            }
            return true;
        }
    }

    /// <summary>The process list through Toolhelp32, with command line and session read per process.</summary>
    internal static class ProcessList
    {
        public static Dictionary<int, ProcessTraceData> Snapshot()
        {
            var result = new Dictionary<int, ProcessTraceData>();
            nint snap = CreateToolhelp32Snapshot(SnapProcess, 0);
            if (snap == -1) return result;
            try
            {
                var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
                for (bool ok = Process32FirstW(snap, ref entry); ok; ok = Process32NextW(snap, ref entry))
                {
                    // A process still being created has no name yet; it is taken on the next poll.
                    if (string.IsNullOrEmpty(entry.ExeFile)) continue;
                    var data = new ProcessTraceData
                    {
                        ProcessID = (int)entry.ProcessId,
                        ParentID = (int)entry.ParentProcessId,
                        ImageFileName = entry.ExeFile,
                        ProviderName = "MSNT_SystemTrace",
                        TimeStamp = DateTime.Now,
                    };
                    result[data.ProcessID] = data;
                }
            }
            finally { CloseHandle(snap); }
            return result;
        }

        public static nint Hold(int pid) => OpenProcess(QueryLimitedInformation, false, (uint)pid);

        public static void Release(nint handle)
        {
            if (handle != 0) CloseHandle(handle);
        }

        public static ProcessTraceData WithDetails(ProcessTraceData data) => new()
        {
            ProcessID = data.ProcessID,
            ParentID = data.ParentID,
            ImageFileName = data.ImageFileName,
            ProviderName = data.ProviderName,
            TimeStamp = data.TimeStamp,
            CommandLine = CommandLineOf(data.ProcessID),
            SessionID = ProcessIdToSessionId((uint)data.ProcessID, out uint session) ? (int)session : 0,
        };

        /// <summary>The command line from the process's PEB (RTL_USER_PROCESS_PARAMETERS.CommandLine, x64 layout).</summary>
        private static string? CommandLineOf(int pid)
        {
            nint process = OpenProcess(QueryInformation | VmRead, false, (uint)pid);
            if (process == 0) return null;
            try
            {
                var basic = new byte[48];
                if (NtQueryInformationProcess(process, ProcessBasicInformation, basic, basic.Length, out _) != 0)
                    return null;
                nint peb = (nint)BitConverter.ToInt64(basic, 8);
                var parameters = Read(process, peb + 0x20, 8);
                if (parameters is null) return null;
                var commandLine = Read(process, (nint)BitConverter.ToInt64(parameters) + 0x70, 16);
                if (commandLine is null) return null;
                int length = BitConverter.ToUInt16(commandLine, 0);
                var text = length == 0 ? null : Read(process, (nint)BitConverter.ToInt64(commandLine, 8), length);
                return text is null ? null : System.Text.Encoding.Unicode.GetString(text);
            }
            finally { CloseHandle(process); }
        }

        private static byte[]? Read(nint process, nint address, int length)
        {
            var buffer = new byte[length];
            return ReadProcessMemory(process, address, buffer, length, out nint read) && read == length ? buffer : null;
        }

        private const uint SnapProcess = 0x2;
        private const uint QueryInformation = 0x400, VmRead = 0x10, QueryLimitedInformation = 0x1000;
        private const int ProcessBasicInformation = 0;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessEntry32
        {
            public uint Size;
            public uint Usage;
            public uint ProcessId;
            public nint DefaultHeapId;
            public uint ModuleId;
            public uint Threads;
            public uint ParentProcessId;
            public int PriorityClassBase;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32FirstW(nint snapshot, ref ProcessEntry32 entry);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32NextW(nint snapshot, ref ProcessEntry32 entry);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(nint handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(nint process, nint address, byte[] buffer, nint size, out nint read);

        [DllImport("kernel32.dll")]
        private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(nint process, int infoClass, byte[] info, int length, out int returned);
    }
}
