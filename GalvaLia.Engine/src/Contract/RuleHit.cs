/*
 * Describes one rule match as an immutable value whose properties serialize under fixed JSON key
 * names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvaLia.Engine.Contract;

/// <summary>
/// The property: target attaches each JSON name to the generated property; Detector defaults to an
/// empty string when omitted.
/// </summary>
public sealed record RuleHit(
    [property: JsonPropertyName("rule")] string RuleName,
    [property: JsonPropertyName("author")] string Author,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("techniques")] IReadOnlyList<string> Techniques,
    [property: JsonPropertyName("degraded")] bool IsDegraded,
    [property: JsonPropertyName("degraded_reason")] string DegradationReason,
    [property: JsonPropertyName("detector")] string Detector = ""
);
