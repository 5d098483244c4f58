// Stand-in for the Microsoft.Diagnostics.Tracing.TraceEvent package's kernel and dynamic parsers
// (KernelTraceEventParser, DynamicTraceEventParser and the kernel event classes), for builds where
// ETW cannot be consumed (Wine). Only the members the Collector's EtwSession calls. Process start
// and stop are raised from the real process list (see TraceEventSession); image, registry, file and
// dynamic events cannot be seen without ETW and are never raised.
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace Microsoft.Diagnostics.Tracing.Parsers
{
    public sealed class KernelTraceEventParser
    {
        [Flags]
        public enum Keywords : long
        {
            None = 0,
            Process = 0x00000001,
            ImageLoad = 0x00000004,
            FileIOInit = 0x04000000,
            Registry = 0x00020000,
        }

        public event Action<ProcessTraceData>? ProcessStart;
        public event Action<ProcessTraceData>? ProcessStop;
        public event Action<ImageLoadTraceData>? ImageLoad;
        public event Action<RegistryTraceData>? RegistrySetValue;
        public event Action<RegistryTraceData>? RegistryCreate;
        public event Action<RegistryTraceData>? RegistryDelete;
        public event Action<FileIOCreateTraceData>? FileIOCreate;

        internal void RaiseProcessStart(ProcessTraceData data) => ProcessStart?.Invoke(data);
        internal void RaiseProcessStop(ProcessTraceData data) => ProcessStop?.Invoke(data);
    }

    public sealed class DynamicTraceEventParser
    {
        /// <summary>Every event a manifest provider decodes; none reach the stand-in.</summary>
        public event Action<TraceEvent>? All;
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers.Kernel
{
    public sealed class ProcessTraceData : TraceEvent
    {
        public int ParentID { get; init; }
        public string? ImageFileName { get; init; }
        public string? CommandLine { get; init; }
        public int SessionID { get; init; }
    }

    public sealed class ImageLoadTraceData : TraceEvent
    {
        public string? FileName { get; init; }
        public ulong ImageBase { get; init; }
        public int ImageSize { get; init; }
    }

    public sealed class RegistryTraceData : TraceEvent
    {
        public string? KeyName { get; init; }
        public string? ValueName { get; init; }
    }

    public enum CreateDisposition : uint
    {
        Supersede = 0,
        Open = 1,
        Create = 2,
        OpenIf = 3,
        Overwrite = 4,
        OverwriteIf = 5,
    }

    public sealed class FileIOCreateTraceData : TraceEvent
    {
        public string? FileName { get; init; }
        public CreateDisposition CreateDisposition { get; init; }
    }
}
