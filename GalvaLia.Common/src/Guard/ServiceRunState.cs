namespace GalvaLia.Common.Guard;

/// <summary>A service's state as the Service Control Manager reports it, plus the two readings it cannot give.</summary>
public enum ServiceRunState
{
    Unknown = 0,
    NotInstalled,
    Stopped,
    StartPending,
    StopPending,
    Running,
    ContinuePending,
    PausePending,
    Paused,
}
