namespace GalvaLia.Service;

/// <summary>
/// Result of running an external process under a time limit.
/// </summary>
public enum BoundedRunOutcome
{
    CouldNotStart,
    Exited,
    DeadlineReached,
    Stopped
}

/// <summary>
/// Unknown means presence could not be determined, distinct from NotInstalled.
/// </summary>
public enum DefenderPresence { Unknown, Running, NotRunning, NotInstalled }
