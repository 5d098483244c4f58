using System.Text.Json.Serialization;

using GalvaLia.Common.Events;

namespace GalvaLia.Common.Events;

/// <summary>
/// Normalized WFP connection-flow event payload produced by the kernel callout driver.
/// Port and address values are in host byte order; the driver reads WFP's network-byte-order
/// inFixedValues and converts before writing shared memory.
/// </summary>
public sealed record WfpFlowEventPayload(
    [property: JsonPropertyName("pid")] int ProcessId,
    [property: JsonPropertyName("reason")] int Reason,
    [property: JsonPropertyName("layer")] int LayerId,
    [property: JsonPropertyName("ipv")] int IpVersion,
    [property: JsonPropertyName("dir")] int Direction,
    [property: JsonPropertyName("proto")] int Protocol,
    [property: JsonPropertyName("lport")] int LocalPort,
    [property: JsonPropertyName("rport")] int RemotePort,
    [property: JsonPropertyName("laddr")] byte[] LocalAddress,
    [property: JsonPropertyName("raddr")] byte[] RemoteAddress,
    [property: JsonPropertyName("flow")] ulong FlowHandle,
    [property: JsonPropertyName("qpc")] ulong TimestampQpc) : EventPayload;
