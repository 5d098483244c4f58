using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvaLia.Engine.Contract;
/// One reasoned detection with its triage assessment and deep-routing outcome.
public sealed record ReasoningRouteEntry
{
    /// <summary>
    /// String properties default to "" instead of null, so an absent field reads as empty text.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("title")] public string Title { get; init; } = "";
    [JsonPropertyName("severity")] public string Severity { get; init; } = "";
    [JsonPropertyName("at")] public DateTimeOffset At { get; init; }
    /// The plain-language triage reasoning (one clean chunk).
    [JsonPropertyName("triage_summary")] public string TriageSummary { get; init; } = "";
    /// "benign" | "suspicious".
    [JsonPropertyName("triage_assessment")] public string TriageAssessment { get; init; } = "";
    /// Proof of the local inference (tier, authority, tok/s, thinking supplement).
    [JsonPropertyName("triage_detail")] public string TriageDetail { get; init; } = "";
    /// <summary>
    /// Wall-clock duration of the triage pass in seconds; a fractional value is expected.
    /// </summary>
    [JsonPropertyName("triage_seconds")] public double TriageSeconds { get; init; }
    /// 1 = most urgent; reasoned first.
    [JsonPropertyName("rank")] public int Rank { get; init; }
    [JsonPropertyName("escalated")] public bool Escalated { get; init; }
    /// <summary>
    /// Defaults to an empty array, never null, so consumers can iterate Reasons without a null
    /// check.
    /// </summary>
    [JsonPropertyName("reasons")] public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();
    /// "detector_flagged_llm_benign" | "detector_benign_llm_suspicious", when the two disagree.
    [JsonPropertyName("disagreement")] public string Disagreement { get; init; } = "";
    /// The scripted behaviour (attack-shape) lexicon score, when behaviour escalated.
    [JsonPropertyName("behaviour")] public double? Behaviour { get; init; }
    /// The novelty (heuristic unknown-file prior) score, when the novelty branch escalated.
    [JsonPropertyName("novelty")] public double? Novelty { get; init; }
    [JsonPropertyName("detectors")] public IReadOnlyList<string> Detectors { get; init; } = Array.Empty<string>();
}
/// Live reasoning-cascade snapshot pushed to Console (GalvaLia.Contract.TriageLive).
public sealed record ReasoningLive
{
    /// <summary>
    /// Each tier starts already labelled, so a snapshot built without setting Triage or Deep still
    /// names which tier each block describes.
    /// </summary>
    [JsonPropertyName("triage")] public ReasoningTierLive Triage { get; init; } = new() { Tier = "triage" };
    [JsonPropertyName("deep")] public ReasoningTierLive Deep { get; init; } = new() { Tier = "deep" };
    [JsonPropertyName("thread_budget")] public int ThreadBudget { get; init; }
    [JsonPropertyName("deep_paused")] public bool DeepPaused { get; init; }
    [JsonPropertyName("yields")] public long Yields { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so a snapshot with no routed detections
    /// serializes "routes" as an empty list.
    /// </summary>
    [JsonPropertyName("routes")] public IReadOnlyList<ReasoningRouteEntry> Routes { get; init; } = Array.Empty<ReasoningRouteEntry>();
    [JsonPropertyName("policy")] public string Policy { get; init; } = "";
    [JsonPropertyName("at")] public DateTimeOffset At { get; init; }
}
public sealed record EngineMessage
{
    /// <summary>
    /// The kind decides which of the optional payload properties below is filled; the others stay
    /// null or at their defaults.
    /// </summary>
    [JsonPropertyName("kind")] public EngineMessageKind Kind { get; init; }
    [JsonPropertyName("detections")] public IReadOnlyList<DetectionRecord> Detections { get; init; }
    [JsonPropertyName("detection")] public DetectionRecord? Detection { get; init; }
    [JsonPropertyName("status")] public EngineStatus? Status { get; init; }
    /// Present for Kind == reasoning (GalvaLia.Contract 2.7.0).
    [JsonPropertyName("reasoning")] public ReasoningLive? Reasoning { get; init; }
    /// Present for Kind == scan (GalvaLia.Contract 2.12.0).
    [JsonPropertyName("scan")] public ScanLive? Scan { get; init; }
    /// <summary>
    /// Unlike the other list properties, Detections and Forgotten have no initializer, so they stay
    /// null unless a sender sets them or the JSON carries them.
    /// </summary>
    [JsonPropertyName("forgotten")] public IReadOnlyList<ForgottenFile> Forgotten { get; init; }
}
/// One decode run's speed (tokens and seconds), for a running tok/s average.
public sealed record TimingSample([property: JsonPropertyName("tokens")] int Tokens, [property: JsonPropertyName("seconds")] double Seconds);
