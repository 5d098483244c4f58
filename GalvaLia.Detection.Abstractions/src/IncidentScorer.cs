using System.Collections.Generic;
using System.Linq;

namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// The multi-signal verdict for one case.
///
/// <para>
/// A case usually contains several results, each from a different rule and sometimes at a
/// different severity. The sensor used to show all of them, which made a four-<i>medium</i>
/// cluster look like weaker evidence than a single <i>high</i> when it is not, and a
/// two-<i>medium</i> cluster look like stronger evidence when it is not.
/// </para>
///
/// <para>
/// <b>Not a ML model.</b> At this version nothing here is learned from data, and the
/// <see cref="IncidentScore"/> it returns says so in plain language rather than implying
/// otherwise. It is deterministic arithmetic over the rule results already produced, so its
/// behaviour can be read off this file and checked against the tests by hand.
/// </para>
///
/// <para>
/// <b>Why variants are all shown but only so many raise the score.</b> Committing a case with
/// eight different reflective-loading YARA matchers would surface eight rows for what is one
/// behaviour, each with its own suppression state, and weighting by raw count would let one
/// behaviour outvote three independent ones. The detail keeps every rule; corroboration
/// counts independent <i>evidence</i>, which is what agreement between two rules that look
/// at the same string is not.
/// </para>
/// </summary>
public static class IncidentScorer
{
    /// <summary>A result from a degraded or coverage-masked source weighs this much.</summary>
    public const double DegradedWeight = 0.5;

    /// <summary>The corroboration score at which severity is presented one step higher.</summary>
    public const double EscalationThreshold = 2.0;

    /// <summary>The lowest severity that counts towards escalation.</summary>
    public const DetectionSeverity MinimumCorroborating = DetectionSeverity.Medium;

    /// <summary>
    /// How much the behavioural model's score can add to a case's corroboration.
    ///
    /// <para>
    /// Worth <b>half an agreeing rule</b> and no more. Two agreeing rules reach the
    /// <see cref="EscalationThreshold"/> and present one severity higher, so a model at this
    /// weight can lift two rules to three while never raising three rules to four — nor a
    /// single rule at all. Which is the whole point: a model that outvotes independent rules
    /// would be the <c>&gt;&gt;a</c> -&gt; <c>att</c> reference problem in another coat.
    /// </para>
    /// </summary>
    public const double MaxBehaviourWeight = 0.5;

    /// <summary>
    /// The lowest behavioural score that contributes at all.
    ///
    /// <para>
    /// A threshold rather than a proportional ramp: scores are predominantly <c>0.0</c>, so a
    /// graded ramp would add corroboration to <i>every</i> case (a clean case scores 0.09) and
    /// escalate small clusters by default.
    /// </para>
    /// <para>
    /// Boundary decision: raised from <c>0.5</c>. Measured over the named
    /// benign cohort this is the high-precision model's 44th-highest score, which reads ~10
    /// nodes; the functional developer-workload cohort never scores above <c>0.17</c>. The
    /// previous bar put one borderline casino read and two IIS-and-minifier nodes within
    /// <c>0.07</c> of the bar, so any re-cut of the used tier corpus would have changed
    /// behaviour in a way no number in this record explains.
    /// </para>
    /// </summary>
    public const double BehaviourContributionThreshold = 0.8;

    /// <summary>
    /// Turns one case's results into a confidence, a severity to present, and the reason for
    /// both. Rule-only convenience overload retained for all existing call sites;
    /// behavioural consumers should use <see cref="Score(IReadOnlyList{DetectionResult}, double?)"/>.
    /// </summary>
    public static IncidentScore Score(IReadOnlyList<DetectionResult> hits) => Score(hits, behaviourScore: null);

    /// <summary>
    /// The shared-evidence root for one rule, or the rule itself where there is none.
    ///
    /// <para>
    /// The two PowerShell <c>-EncodedCommand</c> spellings are one behaviour reached two
    /// ways, and counting them as 2 independent rules in one attack block raised the
    /// case to four and marked it as escalated — while cumulative evidence was
    /// about to test four <i>single</i> rules against that same bar. This is the join by
    /// <i>what was found</i>, not by <i>which technique</i>, which the manifest cannot say.
    /// </para>
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> SameEvidence =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            // PowerShell `-EncodedCommand`: UTF-16 written as `-encodedcommand` vs `-enc`.
            { "ca2092a1-c273-4878-9b4b-0d60115bf5ea", "powershell-encoded-command-switch" },
            { "fb843269-508c-4b76-8b8d-88679db22ce7", "powershell-encoded-command-switch" },
        };

    /// <summary>
    /// Rules absent from the shared-evidence table are their own evidence, so an unknown id always
    /// counts as independent; the lookup ignores case, matching the Distinct comparers below.
    /// </summary>
    public static string EvidenceOf(string ruleId)
        => SameEvidence.TryGetValue(ruleId, out var reference) ? reference : ruleId;

    /// <summary>
    /// Counts distinct rule ids ignoring case, so repeated rows from one rule count once; an empty
    /// sequence gives 0.
    /// </summary>
    public static int RulesFired(IEnumerable<DetectionResult> hits)
        => hits.Select(h => h.RuleId).Distinct(System.StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>
    /// Never more than RulesFired, since joining ids through EvidenceOf can only merge them, never
    /// split them.
    /// </summary>
    public static int IndependentRules(IEnumerable<DetectionResult> hits)
        => hits.Select(h => EvidenceOf(h.RuleId)).Distinct(System.StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>
    /// <paramref name="behaviourScore"/> is the serviced behavioural model's score for the
    /// case (<see cref="IBehaviouralModel.Score"/>), when a model was consulted and gave one;
    /// otherwise <c>null</c>, which scores exactly as the rule-only path does.
    /// </summary>
    public static IncidentScore Score(IReadOnlyList<DetectionResult> hits, double? behaviourScore)
    {
        System.ArgumentNullException.ThrowIfNull(hits);

        // An empty list returns here before Max, which would otherwise throw on an empty sequence.
        if (hits.Count == 0)
        {
            // Unreachable from the sensor: EventLoader commits nothing for an unmatched
            // event, and a case only exists because at least one rule fired. Kept explicit and
            // Informational rather than relying on that, so a caller handing in live state
            // never sees a fabricated alert.
            return new IncidentScore(DetectionSeverity.Informational, 0.0, 0, 0, 0.0,
                "no rule fired");
        }

        // Every hit lands in exactly one of the two lists, so clean plus degraded counts always
        // equal hits.Count.
        var clean    = hits.Where(h => !h.IsDegraded).ToList();
        var degraded = hits.Where(h =>  h.IsDegraded).ToList();

        // Taken over all hits, degraded included, so a degraded High still sets the base severity
        // even though it only half-counts towards corroboration.
        var baseSeverity = hits.Max(h => h.Severity);

        // Independent evidence counts, not rows. Counting rows let four variants of one
        // behaviour measure as four agreeing detections.
        //
        // Clean and degraded are kept apart because a juniper.conf or a 700 MB hive carries
        // less certainty than a decoded command line or an Authenticode signature, and one
        // outvoting the other is exactly what weighting them equally would do.
        var corroboration =
            clean.Where(h => h.Severity >= MinimumCorroborating).Select(h => EvidenceOf(h.RuleId)).Distinct(System.StringComparer.OrdinalIgnoreCase).Count()
            + (degraded.Where(h => h.Severity >= MinimumCorroborating).Select(h => EvidenceOf(h.RuleId))
                .Except(clean.Where(h => h.Severity >= MinimumCorroborating).Select(h => EvidenceOf(h.RuleId)), System.StringComparer.OrdinalIgnoreCase)
                .Count() * DegradedWeight);

        // The behavioural model adds corroboration, never severity: it can move a case across
        // the escalation threshold and no further, and contributes nothing below the bar.
        var behaviourContribution = behaviourScore is { } score && score >= BehaviourContributionThreshold
            ? MaxBehaviourWeight
            : 0.0;
        // Example: two clean Medium rules give 2.0 and escalate on their own; one clean plus one
        // degraded gives 1.5, and a behaviour score of 0.8 or more lifts that to 2.0.
        corroboration += behaviourContribution;

        // Critical is never escalated, so the cast below cannot step past the last severity; this
        // assumes the enum values are consecutive integers.
        var wasEscalated = corroboration >= EscalationThreshold && baseSeverity < DetectionSeverity.Critical;
        var severity     = wasEscalated ? (DetectionSeverity)((int)baseSeverity + 1) : baseSeverity;

        // Confidence is keyed to the base severity, not the escalated one, so escalation moves it
        // only through the corroboration term.
        var confidence = Confidence(baseSeverity, corroboration, clean.Count, degraded.Count);

        // These counts include rules below Medium, so they can exceed what corroboration counted.
        var rulesFired       = RulesFired(hits);
        var independentRules = IndependentRules(hits);

        return new IncidentScore(
            severity, confidence, clean.Count, degraded.Count, corroboration,
            Explain(baseSeverity, severity, corroboration, rulesFired, independentRules,
                    RulesFired(degraded))
            + ExplainBehaviour(behaviourScore, behaviourContribution))
        {
            WasEscalated              = wasEscalated,
            BaseSeverity              = baseSeverity,
            BehaviourScore            = behaviourScore,
            BehaviourContribution     = behaviourContribution,
            RulesFired                = rulesFired,
            IndependentRules          = independentRules,
        };
    }

    /// <summary>
    /// Confidence in the presented severity: a severity-keyed base raised by corroboration,
    /// capped below certainty, and — when nothing clean fired — held down until something
    /// does.
    ///
    /// <para>
    /// Severity-keyed rather than a flat scale so the two agree: a flat <c>0.25 + rules*0.5</c>
    /// gave one Medium rule 0.75 while two Critical rules scored 0.50, which is the same
    /// ordering the defect report complained about, with different numbers.
    /// </para>
    /// </summary>
    private static double Confidence(DetectionSeverity baseSeverity, double corroboration,
                                     int clean, int degraded)
    {
        var floor = baseSeverity switch
        {
            DetectionSeverity.Critical      => 0.80,
            DetectionSeverity.High          => 0.65,
            DetectionSeverity.Medium        => 0.45,
            DetectionSeverity.Low           => 0.25,
            _                               => 0.10,
        };

        // Each point of corroboration removes a third of the remaining uncertainty, so the
        // second agreeing rule is worth more than the fifth — the same substitutability
        // question the severity promotion avoids, answered the same way.
        const double remainingShare = 0.6666666666666666;
        // Example: corroboration 2.0 gives 1 - (2/3)^2 ≈ 0.56; with a High floor of 0.65 that is
        // 0.65 + 0.35 × 0.56 ≈ 0.84.
        var weight = 1.0 - System.Math.Pow(remainingShare, corroboration);

        var confidence = floor + (1.0 - floor) * weight;

        // A surviving suppression exception is a documented reason a report was not printed,
        // which is material to an operator reading the case — so a case whose only results
        // are degraded is held to a level that invites that reading rather than savaged to
        // near-zero.
        if (clean == 0 && degraded > 0)
        {
            // This cap is applied after corroboration, so no number of degraded-only rules can
            // push confidence above 0.60.
            confidence = System.Math.Min(confidence, 0.60);
        }

        // The clamp keeps the result below certainty even for a Critical case with high
        // corroboration; the result is rounded to two places for display.
        return System.Math.Round(System.Math.Clamp(confidence, 0.0, 0.99), 2);
    }

    private static string ExplainBehaviour(double? score, double contribution)
    {
        // Null: no model was consulted. Said outright rather than implying one looked and
        // scored nothing.
        if (score is not { } value)
        {
            // The leading "; " is there because this text is appended directly after the Explain
            // sentence.
            return "; the behavioural model gave no opinion (not loaded)";
        }

        var shown = value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

        return contribution > 0
            ? $"; the behavioural model scored {shown} and added {contribution.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} to corroboration"
            : $"; the behavioural model scored {shown}, below the " +
              $"{BehaviourContributionThreshold.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} bar, so it added nothing";
    }

    private static string Explain(DetectionSeverity baseSeverity, DetectionSeverity severity,
                                  double corroboration, int fired, int independent, int degradedRules)
    {
        // Independent is said outright rather than letting "11 rules" imply eleven
        // observations, which is the mistake the severity field makes one level up.
        var basis = fired == 1 ? "1 rule" : $"{fired} rules";
        // Shown only when evidence was joined, so a case with no shared-evidence rules reads just
        // "N rules".
        if (independent < fired)
        {
            basis += $" ({independent} independent)";
        }

        if (degradedRules > 0)
        {
            basis += $", {degradedRules} degraded at half weight";
        }

        // Severity equals the base either when corroboration fell short or when the base was
        // already Critical; the threshold check tells those two apart.
        if (severity == baseSeverity)
        {
            return corroboration >= EscalationThreshold
                ? $"{basis}; already {baseSeverity}, which is as high as it goes"
                : $"{basis}; not enough independent agreement to raise it above {baseSeverity}";
        }

        return $"{basis} agreeing (corroboration " +
               $"{corroboration.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}), " +
               $"so {baseSeverity} is presented as {severity}";
    }
}
