namespace GalvaLia.Collector.Filtering;

using GalvaLia.Common.Events;

public sealed partial class FrequencyFilter
{
    /// <summary>
    /// The bucket an event counts against: its category, the process that caused it (the parent
    /// for a process start) and what tells that process's activities apart (operation and target).
    /// </summary>
    public static string ComputeKey(EventEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        string detail = envelope.Payload switch
        {
            ProcessEventPayload p => $"{(p.Operation == "start" ? p.ParentProcessId : p.ProcessId)}|{p.Operation}",
            FileEventPayload f => $"{f.ProcessId}|{f.Operation}|{f.Path}",
            RegistryEventPayload r => $"{r.ProcessId}|{r.Operation}|{r.KeyPath}|{r.ValueName}",
            ImageEventPayload i => $"{i.ProcessId}|{i.ImagePath}",
            PowerShellEventPayload ps => $"{ps.ProcessId}|{ps.Operation}",
            SysmonEventPayload s => $"{s.ProcessId}|{s.SysmonEventId}|{SysmonDiscriminator(s)}",
            WfpFlowEventPayload w => $"{w.ProcessId}|{w.Direction}|{w.RemotePort}",
            InternalEventPayload n => n.Operation,
            null => string.Empty,
            _ => envelope.Payload.GetType().Name,
        };
        return $"{envelope.Source}|{envelope.Category}|{detail}";
    }
}
