/*
 * Describes one quarantined item as an immutable record whose JSON form uses the snake_case keys
 * given in the attributes. String members default to empty rather than null, so a key that is
 * absent when deserializing leaves an empty string.
 */
using System.Text.Json.Serialization;

namespace GalvaLia.Response;

/// <summary>
/// One quarantined item.
/// </summary>
public sealed record QuarantineEntry
{
    /// <summary>The quarantine identity.</summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    /// <summary>Where the item was.</summary>
    [JsonPropertyName("original_path")]
    public string OriginalPath { get; init; } = "";

    /// <summary>The artefact's SHA-256.</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    [JsonPropertyName("size_bytes")]
    public long SizeBytes { get; init; }

    /// <summary>
    /// DateTimeOffset keeps the UTC offset in the serialized timestamp.
    /// </summary>
    [JsonPropertyName("quarantined_at")]
    public DateTimeOffset QuarantinedAt { get; init; }

    [JsonPropertyName("actor")]
    public ResponseActor Actor { get; init; }

    [JsonPropertyName("detection_id")]
    public string DetectionId { get; init; } = "";

    /// <summary>
    /// Serialized under the shorter key "rule" rather than the property name, so renaming the
    /// property leaves the JSON unchanged.
    /// </summary>
    [JsonPropertyName("rule")]
    public string RuleName { get; init; } = "";

    /// <summary>
    /// Likewise stored under "author".
    /// </summary>
    [JsonPropertyName("author")]
    public string RuleAuthor { get; init; } = "";

    [JsonPropertyName("severity")]
    public string Severity { get; init; } = "";

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = "";

    [JsonPropertyName("released")]
    public bool Released { get; init; }

    [JsonPropertyName("release_note")]
    public string ReleaseNote { get; init; } = "";
}
