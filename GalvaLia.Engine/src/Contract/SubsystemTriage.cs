namespace GalvaLia.Engine.Contract;

/// <summary>
/// Which subsystem states are disclosed rather than refused: the product runs and protects, and the
/// state says what it cannot do yet.
/// </summary>
public static class SubsystemTriage
{
    /// <summary>Words <see cref="EngineHost.SysmonScope"/> puts in the Telemetry detail when rules need a Sysmon that is not here.</summary>
    private const string SysmonNeeded = "are needed by the rules and";

    /// <summary>
    /// An undetermined state ("unknown": nothing was established either way), and Telemetry degraded only in
    /// what Sysmon supplies (the rules that need Sysmon are dormant; everything else is inspected).
    /// Telemetry that also lost events is not advisory.
    /// </summary>
    public static bool IsAdvisory(SubsystemState subsystem)
    {
        ArgumentNullException.ThrowIfNull(subsystem);
        if (subsystem.State.Equals("unknown", StringComparison.OrdinalIgnoreCase))
            return true;
        return subsystem.Name == SubsystemNames.Telemetry
               && subsystem.State.Equals("degraded", StringComparison.OrdinalIgnoreCase)
               && (subsystem.Detail.Contains(EngineHost.SysmonConfigGapMarker, StringComparison.Ordinal)
                   || subsystem.Detail.Contains(SysmonNeeded, StringComparison.Ordinal))
               && !subsystem.Detail.Contains("NEVER REACHED THE ENGINE", StringComparison.Ordinal);
    }
}
