namespace GalvaLia.Reasoning.Schema;

using System.Text.Json.Serialization;

/// <summary>
/// The normalized training instance. One per (host, episode).
/// </summary>
public sealed record ReasoningWindow(
    [property: JsonPropertyName("window_id")] string WindowId,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("t_start")] string TStart,
    [property: JsonPropertyName("t_end")] string TEnd,
    [property: JsonPropertyName("anchor")] WindowAnchor Anchor,
    [property: JsonPropertyName("provenance")] WindowProvenance Provenance,
    [property: JsonPropertyName("stats")] WindowStats Stats,
    [property: JsonPropertyName("events")] IReadOnlyList<WindowEvent> Events,
    [property: JsonPropertyName("label")] WindowLabel? Label = null,
    [property: JsonPropertyName("completeness")] WindowCompleteness? Completeness = null)
{
    /// <summary>
    /// Reasoning-window schema version.
    /// </summary>
    [JsonPropertyName("schema_version")]
    public string SchemaVersion => "rw-1";
}
