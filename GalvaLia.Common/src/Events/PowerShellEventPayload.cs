/*
 * Process id, operation and script summary, written to JSON as pid, op and script.
 */
using System.Text.Json.Serialization;

namespace GalvaLia.Common.Events;

public sealed record PowerShellEventPayload(
    [property: JsonPropertyName("pid")] int ProcessId,
    [property: JsonPropertyName("op")] string Operation,
    [property: JsonPropertyName("script")] string ScriptBlockSummary) : EventPayload;
