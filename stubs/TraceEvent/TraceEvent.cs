// Stand-in for the Microsoft.Diagnostics.Tracing.TraceEvent package (TraceEvent, TraceEventLevel,
// the dynamic parser), for builds where ETW cannot be consumed (Wine). Only the members the
// Collector's EtwSession calls. Built when UseTraceEventStandIn=true (the default); a Windows build
// with -p:UseTraceEventStandIn=false uses the real package instead.
namespace Microsoft.Diagnostics.Tracing;

public enum TraceEventLevel
{
    Always = 0,
    Critical = 1,
    Error = 2,
    Warning = 3,
    Informational = 4,
    Verbose = 5,
}

public enum TraceEventID : ushort
{
    Illegal = 0xFFFF,
}

/// <summary>One decoded event. The stand-in fills what its poller knows.</summary>
public class TraceEvent
{
    public DateTime TimeStamp { get; init; } = DateTime.Now;
    public int ProcessID { get; init; }
    public string ProviderName { get; init; } = string.Empty;
    public TraceEventID ID { get; init; } = TraceEventID.Illegal;

    /// <summary>Named payload fields; the stand-in raises no dynamic events, so there are none.</summary>
    public virtual object? PayloadByName(string propertyName) => null;
}
