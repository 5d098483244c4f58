using GalvaLia.Detection.Abstractions;

namespace GalvaLia.Detection.Sigma;

/// <summary>
/// One loaded or <b>unloadable</b> Sigma rule — the detection model the loader produces and
/// the engine evaluates.
/// </summary>
public sealed class SigmaRule
{
    /// <summary>
    /// The <c>Author</c> that marks a local GalvaLia rule rather than a bundled upstream rule.
    /// </summary>
    public const string LocalRuleAuthor = "GalvaLia (local rule)";

    /// <summary>The rule's id.</summary>
    public required string Id { get; init; }

    /// <summary>The rule's title.</summary>
    public required string Title { get; init; }

    /// <summary>The rule's author.</summary>
    public required string Author { get; init; }

    /// <summary>The rule's description.</summary>
    public required string Description { get; init; }

    /// <summary>
    /// The Sigma rule's <c>level</c>, normalized by the loader to a <see cref="DetectionSeverity"/>.
    /// </summary>
    public required DetectionSeverity Level { get; init; }

    /// <summary>The rule's <c>status</c>.</summary>
    public required string SigmaStatus { get; init; }

    /// <summary>The rule's <c>logsource.category</c> (empty when absent).</summary>
    public required string LogsourceCategory { get; init; }

    /// <summary>The rule's <c>logsource.product</c> (empty when absent).</summary>
    public required string LogsourceProduct { get; init; }

    /// <summary>The MITRE technique IDs assigned to this rule.</summary>
    public required IReadOnlyList<string> TechniqueIds { get; init; }

    /// <summary>The rule's <c>references</c>.</summary>
    public required IReadOnlyList<string> References { get; init; }

    /// <summary>The path of the source <c>.yml</c> file.</summary>
    public required string SourcePath { get; init; }

    /// <summary>
    /// Whether the rule is fully loadable, degraded, or unloadable. An unknown modifier or missing
    /// field makes a rule UNLOADABLE.
    /// </summary>
    public required SigmaRuleStatus LoadStatus { get; init; }

    /// <summary>
    /// The gaps that decided <see cref="LoadStatus"/>: fatal gaps for unloadable rules, disabling
    /// gaps for degraded ones, empty for loadable rules.
    /// </summary>
    public required IReadOnlyList<SigmaGap> Gaps { get; init; }

    /// <summary>
    /// The warnings the load report surfaces for this rule, one line per cause.
    /// </summary>
    public required IReadOnlyList<string> Warnings { get; init; }

    /// <summary>
    /// The rule's parsed and normalized detection — its selections and condition. Null only for an
    /// unloadable rule, whose parse failed.
    /// </summary>
    public SigmaDetection? Detection { get; init; }

    /// <summary>Whether the rule survived loading and therefore participates in evaluation.</summary>
    public bool IsActive => LoadStatus != SigmaRuleStatus.Unloadable;

    /// <summary>Whether the rule is a local GalvaLia rule rather than a bundled upstream rule.</summary>
    public bool IsLocal => string.Equals(Author, LocalRuleAuthor, StringComparison.Ordinal);
}
