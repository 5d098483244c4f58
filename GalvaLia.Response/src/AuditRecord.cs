using System.Text.Json.Serialization;

namespace GalvaLia.Response;

/// <summary>
/// Who took a response action. The trail has to say, because an operator's own action and a
/// product action look identical on the disk and must not be mistaken for one another later.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ResponseActor>))]
public enum ResponseActor
{
    /// <summary>
    /// The wire names are pinned, so renaming a member does not change what earlier records read
    /// back as. A line written with any other string fails to deserialise.
    /// </summary>
    [JsonStringEnumMemberName("product")] Product,
    [JsonStringEnumMemberName("operator")] Operator
}

/// <summary>
/// One response action, written down whether or not it worked.
///
/// A refused or failed action is kept alongside the ones that succeeded, for the same reason a
/// suppression carries its reason: someone reviewing a bad week needs to know which actions were
/// attempted and why they did not take, not just which ones did.
/// </summary>
public sealed record AuditRecord
{
    /// <summary>
    /// Local time with its offset, taken when the record is built and not when it reaches the file.
    /// Recent orders by this value.
    /// </summary>
    [JsonPropertyName("at")] public DateTimeOffset At { get; init; }

    /// <summary>What was attempted: "suspend", "resume", "quarantine", "adopt".</summary>
    [JsonPropertyName("action")] public string Action { get; init; } = "";

    /// <summary>
    /// Written as "product" or "operator", never as a number, because of the converter on the enum.
    /// </summary>
    [JsonPropertyName("actor")] public ResponseActor Actor { get; init; }

    /// <summary>What it was taken against: a process id, or a path.</summary>
    [JsonPropertyName("target")] public string Target { get; init; } = "";

    /// <summary>The result as its wire name: "done", "refused", "failed", "already_gone".</summary>
    [JsonPropertyName("outcome")] public string Outcome { get; init; } = "";

    /// <summary>
    /// Free text for a person to read. Nothing in the audit matches on it.
    /// </summary>
    [JsonPropertyName("detail")] public string Detail { get; init; } = "";

    /// <summary>The detection behind the action, when there was one. Empty for an adoption.</summary>
    [JsonPropertyName("detection_id")] public string DetectionId { get; init; } = "";

    /// <summary>The incident or process behind the action, for joining the response back to the surface.</summary>
    [JsonPropertyName("entry_id")] public string EntryId { get; init; } = "";
}
