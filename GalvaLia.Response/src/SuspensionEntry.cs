using System.Text.Json.Serialization;

namespace GalvaLia.Response;

/// <summary>
/// One suspension the product made, as the register (suspended.jsonl) keeps it. A later line with
/// the same id (an adoption) replaces the earlier one.
/// </summary>
public sealed record SuspensionEntry
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("pid")] public int ProcessId { get; init; }
    [JsonPropertyName("image")] public string ImagePath { get; init; } = "";

    /// <summary>When the process started, so a reused pid is never taken for it.</summary>
    [JsonPropertyName("process_started")] public DateTimeOffset? ProcessStarted { get; init; }

    /// <summary>When it was suspended.</summary>
    [JsonPropertyName("at")] public DateTimeOffset At { get; init; }

    [JsonPropertyName("actor")] public ResponseActor Actor { get; init; }
    [JsonPropertyName("detection_id")] public string DetectionId { get; init; } = "";
    [JsonPropertyName("severity")] public string Severity { get; init; } = "";
    [JsonPropertyName("rule")] public string RuleName { get; init; } = "";
    [JsonPropertyName("author")] public string RuleAuthor { get; init; } = "";
    [JsonPropertyName("reason")] public string Reason { get; init; } = "";
}

/// <summary>A register line that ends a suspension: it was resumed, or its process ended.</summary>
public sealed record SuspensionRelease
{
    [JsonPropertyName("release")] public string Id { get; init; } = "";

    /// <summary>"resume" or "end".</summary>
    [JsonPropertyName("action")] public string Action { get; init; } = "";

    [JsonPropertyName("at")] public DateTimeOffset At { get; init; }
}
