using System.Text.Json.Serialization;

namespace GalvaLia.Common.Events;

/// <summary>
/// Internal is pinned to 99 so new producer kinds can be added below it without renumbering.
/// </summary>
public enum EventSourceKind
{
    Unknown = 0,
    EtwKernelProcess,
    EtwKernelFile,
    EtwKernelRegistry,
    EtwKernelImage,
    EtwPowerShell,
    Sysmon, // Event ID 1-30 via EvtSubscribe
    WfpCallout,
    Wmi,
    Internal = 99, // GalvaLia's own operational events (heartbeat, etc.)
}
