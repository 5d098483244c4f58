namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// Positional record, so equality compares the list and dictionary members by reference, not by
/// their contents; two results with equal contents but distinct collections are unequal.
/// </summary>
public sealed record DetectionResult(
    string DetectorName,
    string RuleId,
    string RuleName,
    string Author,
    DetectionSeverity Severity,
    string Description,
    IReadOnlyList<string> TechniqueIds,
    IReadOnlyDictionary<string, string> MatchedFields,
    IReadOnlyList<string> References,
    // Optional so existing rule/detector construction sites need not change.
    bool IsDegraded = false,
    string DegradationReason = "")
{
    /// <summary>
    /// The process and image this alert is about, as a typed value rather than
    /// the formatted strings held in MatchedFields. Null when the producer did
    /// not set it.
    ///
    /// Optional properties use init; the record's with/copy constructor re-applies
    /// them, so this survives with expressions.
    /// </summary>
    public DetectionSubject? Subject { get; init; }

    /// <summary>
    /// Built from the rule name and author exactly as given; an empty author still yields the
    /// separator text.
    /// </summary>
    public string AttributionLine => $"{RuleName} -- rule by {Author}";
}
