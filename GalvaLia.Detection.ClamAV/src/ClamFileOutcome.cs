namespace GalvaLia.Detection.ClamAV;

/// <summary>One reusable clamd transport outcome for a traced file.</summary>
public enum ClamFileOutcome
{
    /// <summary>
    /// Names one transport outcome each; no values depend on the order.
    /// </summary>
    Clean,
    Detected,
    NoVerdict,
    Absent,
    Excluded,
    TooLarge,
}
