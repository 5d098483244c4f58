using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.Llm;

namespace GalvaLia.Engine;

/// <summary>What the router weighs about one incident after its first read.</summary>
public sealed class RouteInput(
    DetectionSeverity presented,
    IReadOnlyList<DetectionResult> detections,
    double? behaviour,
    double? novelty,
    TriageResult? triage,
    bool ownFolderFault,
    bool aiCoreUnavailable)
{
    public DetectionSeverity Presented { get; } = presented;
    public IReadOnlyList<DetectionResult> Detections { get; } = detections ?? [];
    public double? Behaviour { get; } = behaviour;
    public double? Novelty { get; } = novelty;
    /// <summary>The triage tier's read; null when there was none.</summary>
    public TriageResult? Triage { get; } = triage;
    /// <summary>The processes are GalvaLia's own.</summary>
    public bool OwnFolderFault { get; } = ownFolderFault;
    /// <summary>The behaviour and novelty scorers could not score this incident.</summary>
    public bool AiCoreUnavailable { get; } = aiCoreUnavailable;
}

/// <summary>The router's call: where the incident goes in the deep queue, and whether it is escalated.</summary>
public sealed record RouteDecision(int Rank, bool Escalated, IReadOnlyList<string> Reasons, string Disagreement);

/// <summary>
/// Decides after the triage tier's first read whether the deep tier explains an incident, and how urgently:
/// rank 1 is reasoned first.
/// </summary>
public static class ReasoningRouter
{
    /// <summary>A behaviour (attack-shape) or novelty score at or above this escalates.</summary>
    public const double ScoreThreshold = 0.5;

    public static RouteDecision Route(RouteInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var severity = input.Detections.Count > 0
            ? (DetectionSeverity)Math.Max((int)input.Presented, (int)input.Detections.Max(d => d.Severity))
            : input.Presented;
        var read = input.Triage is { Ok: true } t ? t.Assessment : (TriageAssessment?)null;
        var reasons = new List<string>();

        if (severity >= DetectionSeverity.High)
            reasons.Add($"the detectors rate it {severity.ToString().ToLowerInvariant()}");
        if (read is TriageAssessment.Suspicious or TriageAssessment.LikelyMalicious)
            reasons.Add("the first read found it " + TriageResult.WireName(read.Value).Replace('_', ' '));
        if (read is null)
            reasons.Add("there is no usable first read");
        if (input.Behaviour >= ScoreThreshold)
            reasons.Add($"behaviour score {input.Behaviour:0.00}");
        if (input.Novelty >= ScoreThreshold)
            reasons.Add($"novelty score {input.Novelty:0.00}");
        if (input.AiCoreUnavailable)
            reasons.Add("the behaviour scorers were unavailable");
        if (input.OwnFolderFault)
            reasons.Add("GalvaLia's own processes are involved");

        var disagreement = read switch
        {
            TriageAssessment.LikelyBenign when severity >= DetectionSeverity.High => "detector_flagged_llm_benign",
            TriageAssessment.Suspicious or TriageAssessment.LikelyMalicious when severity <= DetectionSeverity.Low
                => "detector_benign_llm_suspicious",
            _ => "",
        };
        if (disagreement.Length > 0)
            reasons.Add("the detectors and the first read disagree");

        var rank = severity == DetectionSeverity.Critical || read == TriageAssessment.LikelyMalicious ? 1
            : severity == DetectionSeverity.High || read == TriageAssessment.Suspicious ? 2
            : reasons.Count > 0 ? 3
            : severity == DetectionSeverity.Medium ? 4
            : 5;
        return new RouteDecision(rank, reasons.Count > 0, reasons, disagreement);
    }
}
