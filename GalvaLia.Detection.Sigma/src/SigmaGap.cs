namespace GalvaLia.Detection.Sigma;

/// <summary>
/// One gap between a Sigma rule and the fields the GalvaLia pipeline supplies: a modifier, a field
/// name or a value with nothing to read it.
/// </summary>
/// <param name="Kind">What the gap is.</param>
/// <param name="Name">The unsupported modifier, the missing field, or the unknown value.</param>
/// <param name="SelectionName">The selection the gap surfaced in.</param>
/// <param name="IsFatal">True when the gap makes the rule unloadable; false when it only degrades it.</param>
public sealed record SigmaGap(string Kind, string Name, string SelectionName, bool IsFatal)
{
    /// <summary>Human-readable summary for the load report.</summary>
    public override string ToString() => $"{(IsFatal ? "FATAL" : "degraded")}: {Kind} '{Name}' in '{SelectionName}' has no source in GalvaLia telemetry";
}
