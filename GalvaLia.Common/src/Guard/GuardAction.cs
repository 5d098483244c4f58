namespace GalvaLia.Common.Guard;

/// <summary>
/// The action the guardian takes when it detects a problem.
/// </summary>
public enum GuardAction
{
    /// <summary>No action.</summary>
    None = 0,

    /// <summary>Service is being started.</summary>
    Start = 1,

    /// <summary>Service is being restarted.</summary>
    Restart = 2,

    /// <summary>A paused service is being brought back.</summary>
    Resume = 3,
}
