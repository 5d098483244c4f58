/*
 * Holds the triage summary and assessment, plus the mapping between assessments and their wire
 * strings.
 */
namespace GalvaLia.Detection.Llm;

/// <summary>The triage outcome. Failure is "" on success.</summary>
public sealed record TriageResult(string Summary, TriageAssessment Assessment, string Failure = "")
{
    /// <summary>
    /// A result is successful exactly when Failure is empty.
    /// </summary>
    public bool Ok => Failure.Length == 0;

    /// <summary>The wire name of an assessment.</summary>
    public static string WireName(TriageAssessment assessment) => assessment switch
    {
        TriageAssessment.Suspicious => "suspicious",
        TriageAssessment.LikelyMalicious => "likely_malicious",
        _ => "likely_benign",
    };

    /// <summary>
    /// Compares the text ordinally, and so case-sensitively, with each value's wire name. Null or
    /// unknown text returns false with LikelyBenign.
    /// </summary>
    public static bool TryParseWire(string? wire, out TriageAssessment assessment)
    {
        foreach (var a in Enum.GetValues<TriageAssessment>())
        {
            if (string.Equals(WireName(a), wire, StringComparison.Ordinal))
            {
                assessment = a;
                return true;
            }
        }
        assessment = TriageAssessment.LikelyBenign;
        return false;
    }
}
