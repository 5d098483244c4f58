namespace GalvaLia.Reasoning.Schema;

using System.Text.Json.Serialization;

/// <summary>
/// Why a slice of a window's evidence is absent. A producer reports a count against one
/// of these, rather than saying "zero" or dropping the slice silently.
/// </summary>
public enum MissingEvidenceReason
{
    /// <summary>The producer never collected this slice for this kind of event.</summary>
    NotCollected,

    /// <summary>Collection was disabled for this source/host.</summary>
    SourceDisabled,

    /// <summary>The event was expected but dropped before it reached the window.</summary>
    Dropped,

    /// <summary>Sampling/backpressure discarded it.</summary>
    Sampled,

    /// <summary>A collector fault lost it (buffer overrun, crash, timeout).</summary>
    CollectionFault,

    /// <summary>Redaction or access control removed it before export.</summary>
    Redacted,

    /// <summary>
    /// A guardrail bound the projection — the event would be eligible but the
    /// renderer's hard bounds dropped it. Distinct from Redacted (access control /
    /// partition policy) and Sampled (upstream discard).
    /// </summary>
    BudgetExceeded,

    /// <summary>The file was removed (by another security product) before it could be scanned.</summary>
    FileUnavailable,

    /// <summary>The process's details had aged out of the lineage, so its program and command line are unknown.</summary>
    ProcessContextExpired,

    /// <summary>The file was too large to scan.</summary>
    FileTooLarge,

    /// <summary>The process's program file could not be identified when it started.</summary>
    ExecutableUnreadable,
}

/// <summary>
/// A countable absence of one <see cref="MissingEvidenceReason"/> in a window. The producer
/// supplies the count (reason × count).
/// </summary>
public sealed record MissingEvidence(
    [property: JsonPropertyName("reason")] MissingEvidenceReason Reason,
    [property: JsonPropertyName("count")] int Count);

/// <summary>
/// Per-window completeness: a separate surface from <see cref="WindowStats"/> (volume) and
/// <see cref="WindowLabel"/> (claim authority).
///
/// <see cref="Missing"/> holds one entry per absence reason that actually fired for this
/// window — never a placeholder line for a reason that didn't.
///
/// <see cref="Complete"/> is asserted by the producer, not inferred.
/// </summary>
public sealed record WindowCompleteness(
    [property: JsonPropertyName("complete")] bool Complete,
    [property: JsonPropertyName("missing")] IReadOnlyList<MissingEvidence> Missing)
{
    /// <summary>No missing evidence, asserted complete — the safe default.</summary>
    public static WindowCompleteness Nothing { get; } =
        new(true, Array.Empty<MissingEvidence>());

    /// <summary>
    /// Build from a producer-reported per-reason count map, keeping only nonzero entries,
    /// in the enum's declaration order.
    /// </summary>
    public static WindowCompleteness From(
        IReadOnlyDictionary<MissingEvidenceReason, int> counts)
    {
        // Any nonzero entry makes the window incomplete; Complete is never true alongside a
        // non-empty Missing list when built here.
        var missing = new List<MissingEvidence>();
        // Iterating the enum rather than the map fixes the output order to declaration order, so
        // two maps with the same counts serialize identically whatever their insertion order.
        foreach (var reason in Enum.GetValues<MissingEvidenceReason>())
        {
            // Zero and negative counts are dropped, keeping the rule that Missing lists only
            // reasons that actually fired; keys absent from the map count as zero. For example,
            // {Sampled: 3, Dropped: 0, Redacted: 1} gives [Sampled ×3, Redacted ×1] with Complete
            // = false.
            if (counts.TryGetValue(reason, out var count) && count > 0)
                missing.Add(new MissingEvidence(reason, count));
        }
        // An empty result returns the shared Nothing instance, so an all-zero or empty map yields
        // Complete = true rather than an incomplete record with no entries.
        return missing.Count == 0
            ? Nothing
            : new WindowCompleteness(Complete: false, Missing: missing);
    }
}

/// <summary>The chain root an episode is anchored on.</summary>
public sealed record WindowAnchor(
    [property: JsonPropertyName("root_pid")] int RootPid,
    [property: JsonPropertyName("root_image")] string RootImage);

/// <summary>
/// Where the episode came from, how its label originated, and its licensing and
/// shippability.
/// </summary>
public sealed record WindowProvenance(
    [property: JsonPropertyName("source_id")] string SourceId,
    [property: JsonPropertyName("source_class")] string SourceClass,
    [property: JsonPropertyName("label_origin")] string LabelOrigin,
    [property: JsonPropertyName("license")] string License,
    [property: JsonPropertyName("shippable")] bool Shippable,
    [property: JsonPropertyName("license_note")] string? LicenseNote);
