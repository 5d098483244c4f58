using System.Text.Json.Serialization;

namespace GalvaLia.Common.Events;

/// <summary>
/// Operational event payload emitted by GalvaLia itself (e.g. heartbeat) to prove end-to-end
/// chain work from ETW through normalization, canonicalization, signing, chaining, and local
/// JSONL append. This proves pipeline I/O, not detection.
/// </summary>
public sealed record InternalEventPayload(
    [property: JsonPropertyName("op")] string Operation,
    [property: JsonPropertyName("msg")] string Message) : EventPayload;
