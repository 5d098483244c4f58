namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// The verdict <see cref="IncidentScorer"/> gives one case: the severity to present, how
/// confident that is, how much clean and degraded evidence it rests on, and why.
/// </summary>
public sealed record IncidentScore(
    DetectionSeverity Severity,
    double Confidence,
    int CleanHits,
    int DegradedHits,
    double Corroboration,
    string Rationale)
{
    /// <summary>Whether corroboration raised the severity one step above the highest rule's.</summary>
    public bool WasEscalated { get; init; }

    /// <summary>The highest severity among the rules that fired, before any escalation.</summary>
    public DetectionSeverity BaseSeverity { get; init; }

    /// <summary>The behavioural model's score for the case, or <c>null</c> when none was given.</summary>
    public double? BehaviourScore { get; init; }

    /// <summary>How much the behavioural score added to corroboration.</summary>
    public double BehaviourContribution { get; init; }

    /// <summary>Distinct rules that fired.</summary>
    public int RulesFired { get; init; }

    /// <summary>Distinct rules once rules sharing one piece of evidence are joined.</summary>
    public int IndependentRules { get; init; }
}
