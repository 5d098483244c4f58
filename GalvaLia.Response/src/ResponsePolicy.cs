using GalvaLia.Detection.Abstractions;

namespace GalvaLia.Response;

/// <summary>
/// Whether a detection is clear enough that the product may act on it without being asked.
///
/// This exists as a type, not as a condition typed at the point of use, so that the line is in one
/// place, is testable, and is something the operator can also inspect.
/// </summary>
public sealed record ResponseDecision(bool Act, string Reason);

/// <summary>
/// Decides which detections the product may act on on its own, and says why in either case.
///
/// The default is deliberately narrow: act only when a rule fired at <see cref="DetectionSeverity.Critical"/>
/// and at least one rule that fired at or above that was evaluated completely. A detection short of that is
/// still <i>shown</i> — this gates action, not visibility — because the operator can always act by
/// hand and a detection the agent declines to act on is not one it declines to surface.
/// </summary>
public sealed class ResponsePolicy
{
    /// <summary>The lowest severity that may ever trigger an automatic action.</summary>
    public DetectionSeverity MinimumSeverity { get; init; } = DetectionSeverity.Critical;

    /// <summary>
    /// Whether a detection that could not be fully evaluated may still cause an automatic action.
    ///
    /// Off by default, and deliberately conservative: a rule can be degraded by a field that was
    /// missing, and a match is often "the condition we could check held" rather than "the whole
    /// behaviour held". Acting on a partial match suspends something the operator did not ask to
    /// have suspended. Turning this on is a considered choice, not a default.
    /// </summary>
    public bool ActOnDegradedRules { get; init; }

    /// <summary>
    /// Checks severity first, then degradation. An empty list never acts.
    /// </summary>
    public ResponseDecision Decide(IReadOnlyList<DetectionResult> hits)
    {
        ArgumentNullException.ThrowIfNull(hits);

        if (hits.Count == 0)
            return new ResponseDecision(false, "no rule fired");

        // The maximum comes from the enum's ordering, so it depends on the order in which the
        // severities are declared.
        var severity = hits.Max(h => h.Severity);
        if (severity < MinimumSeverity)
            return new ResponseDecision(false, $"severity {severity} is below the {MinimumSeverity} threshold for automatic action");

        var reaching = hits.Where(h => h.Severity >= MinimumSeverity).ToList();

        // The decision is refused only when every hit at or above the threshold is degraded. One
        // clean hit is enough to act. For example, hits at Critical (degraded) and Critical
        // (clean) act on the clean one.
        if (!ActOnDegradedRules && reaching.All(h => h.IsDegraded))
        {
            var reason = Shorten(reaching[0].DegradationReason);
            return new ResponseDecision(false,
                $"the only rule at or above {MinimumSeverity} matched with a field it could not fully " +
                $"evaluate ({reason}), so this is offered rather than done automatically");
        }

        // Cannot come up empty here: either ActOnDegradedRules holds or some hit in the list is
        // not degraded. With degraded rules allowed, the first reaching hit is named even if it is
        // degraded.
        var clean = reaching.First(h => !h.IsDegraded || ActOnDegradedRules);
        return new ResponseDecision(true, $"{clean.RuleName} matched cleanly at {clean.Severity}");
    }

    private static string Shorten(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) return "reason not recorded";
        // Keeps the reason at 80 characters at most. For example, 120 characters become the first
        // 77 followed by "...".
        return reason.Length <= 80 ? reason : reason[..77] + "...";
    }
}
