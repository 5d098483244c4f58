using System.Text.Json.Serialization;

namespace GalvaLia.Common.Events;

/// <summary>Outer record for every observation. Authentication metadata travels separately.</summary>
public sealed record EventEnvelope(
	[property: JsonPropertyName("seq")] long Sequence,
	[property: JsonPropertyName("ts")] DateTimeOffset Timestamp,
	[property: JsonPropertyName("kind")] EventSourceKind Source,
	[property: JsonPropertyName("cat")] EventCategory Category,
	[property: JsonPropertyName("sev")] EventSeverity Severity,
	[property: JsonPropertyName("host")] string HostName,
	[property: JsonPropertyName("payload")] EventPayload Payload);
