/*
 * Builds the shared five-event test stream, one second apart from a fixed start time. The envelope
 * source and category follow the payload type: WFP flows are network from the callout, file
 * payloads are file, and everything else is process from kernel ETW. The offset shifts every pid,
 * so a second chain can run alongside without joining the first one's process tree.
 */
using GalvaLia.Common.Events;
using GalvaLia.Reasoning.Schema;
using GalvaLia.Reasoning.Windowizing;

namespace GalvaLia.Tests.Reasoning;

/// <summary>A small attack-shaped event stream: explorer → cmd → powershell, which connects out and writes a file.</summary>
internal static class Telemetry
{
    public static readonly DateTimeOffset T0 = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    public static WindowProvenance Provenance => ReasoningWindowizer.MakeProvenance("live", "telemetry_live", "none");

    public static EventEnvelope Env(long seq, double seconds, EventPayload payload) => new(
        seq, T0.AddSeconds(seconds),
        payload is WfpFlowEventPayload ? EventSourceKind.WfpCallout : EventSourceKind.EtwKernelProcess,
        payload switch { WfpFlowEventPayload => EventCategory.Network, FileEventPayload => EventCategory.File, _ => EventCategory.Process },
        EventSeverity.Info, "HOST1", payload);

    public static ProcessEventPayload Start(int pid, int ppid, string image, string cmd) =>
        new(pid, ppid, "start", image, cmd, @"HOST1\op", 1);

    /// <summary>
    /// Sequences are always 1 to 5, so callers that need two chains re-sequence the copy
    /// themselves; the cmd line carries a password for redaction tests to remove.
    /// </summary>
    public static List<EventEnvelope> Chain(int offset = 0) =>
    [
        Env(1, 0, Start(100 + offset, 4, "explorer.exe", @"C:\Windows\explorer.exe")),
        Env(2, 1, Start(200 + offset, 100 + offset, "cmd.exe", @"cmd.exe /c net use \\srv\c$ /user:admin --password hunter2")),
        Env(3, 2, Start(300 + offset, 200 + offset, "powershell.exe", @"powershell.exe -w hidden -enc SQBFAFgA")),
        Env(4, 3, new WfpFlowEventPayload(300 + offset, 3, 0, 4, 0, 6, 50123, 443, [10, 0, 0, 5], [203, 0, 113, 7], 1, 1)),
        Env(5, 4, new FileEventPayload(300 + offset, "create", @"\Device\HarddiskVolume3\Users\op\AppData\Roaming\x.dll")),
    ];
}
