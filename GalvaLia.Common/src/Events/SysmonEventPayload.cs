using System.Text.Json.Serialization;

using GalvaLia.Common.Events;

namespace GalvaLia.Common.Events;

/// <summary>
/// Normalized Sysmon event payload (Event ID 1-30). The translator converts each Sysmon
/// EventRecord's named fields into a uniform <see cref="Data"/> dictionary keyed by the exact
/// EvtRenderEventXml <c>&lt;Data Name="..."&gt;</c> attribute value (e.g. "Image",
/// "CommandLine", "IntegrityLevel"), so downstream code never depends on ETW categories we
/// did not subscribe to and the dictionary carries every documented Sysmon field as-is.
/// </summary>
public sealed record SysmonEventPayload(
    [property: JsonPropertyName("eid")] int SysmonEventId,
    [property: JsonPropertyName("pid")] int? ProcessId,
    [property: JsonPropertyName("data")] System.Collections.Generic.SortedDictionary<string, string> Data) : EventPayload;
