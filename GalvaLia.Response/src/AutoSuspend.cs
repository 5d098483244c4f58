namespace GalvaLia.Response;

/// <summary>Which severities the product may suspend a process for on its own.</summary>
public enum AutoSuspend
{
    /// <summary>
    /// Has no wire attribute, so WireName gives "criticalonly".
    /// </summary>
    CriticalOnly,
    HighOnly,
    HighAndCritical
}
