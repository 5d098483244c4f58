namespace GalvaLia.Response;

/// <summary>
/// How the agent contains a detected process with no person asking.
/// The wire text is the lowercase word the settings file and the pipe both
/// carry.
/// </summary>
public static class AutoSuspendPolicy
{
    /// <summary>
    /// The shipped default: unattended suspension on High and Critical
    /// detections.
    /// </summary>
    public const AutoSuspend Default = AutoSuspend.HighAndCritical;

    /// <summary>
    /// Any value outside the three named members writes as "critical", the narrowest setting.
    /// </summary>
    public static string WireName(AutoSuspend value) => value switch
    {
        AutoSuspend.HighOnly => "high",
        AutoSuspend.HighAndCritical => "both",
        _ => "critical",
    };

    /// <summary>Unknown text means <c>false</c> with
    /// <see cref="AutoSuspend.HighAndCritical"/> out.</summary>
    public static bool TryParse(string? text, out AutoSuspend value)
    {
        // Null text falls to the default arm, so it fails like any unknown word; surrounding
        // spaces and case are ignored.
        switch (text?.Trim().ToLowerInvariant())
        {
            case "critical": value = AutoSuspend.CriticalOnly; return true;
            case "high": value = AutoSuspend.HighOnly; return true;
            case "both": value = AutoSuspend.HighAndCritical; return true;
            // A failed parse still hands back the shipped default, so a caller that ignores the
            // result suspends on High and Critical.
            default: value = AutoSuspend.HighAndCritical; return false;
        }
    }

    /// <summary>
    /// Whether a detection of this severity may be suspended unattended. Severity
    /// is matched on its lowercase word.
    /// </summary>
    public static bool Allows(AutoSuspend value, string? severity)
    {
        var word = severity?.Trim().ToLowerInvariant();
        // An unnamed enum value permits nothing, and a null or unrecognised severity never
        // matches.
        return value switch
        {
            AutoSuspend.CriticalOnly => word is "critical",
            AutoSuspend.HighOnly => word is "high",
            AutoSuspend.HighAndCritical => word is "high" or "critical",
            _ => false,
        };
    }

    /// <summary>
    /// Anything unnamed reads as critical-only, matching how it is written to the wire.
    /// </summary>
    public static string Describe(AutoSuspend value) => value switch
    {
        AutoSuspend.HighOnly => "High incidents only",
        AutoSuspend.HighAndCritical => "High and Critical incidents",
        _ => "Critical incidents only",
    };
}
