namespace GalvaLia.Common.Events;

/// <summary>
/// Stable identifiers for GalvaLia's own operational events (<see cref="InternalEventPayload"/>),
/// shared between the Cli heartbeat emitter and Core consumers such as Processing's isolated-host
/// bypass. A single string constant is the whole contract; what each identifier promises is
/// documented at its definition.
/// </summary>
public static class InternalOperations
{
    /// <summary>
    /// The synthetic pulse emitted every Runtime:HeartbeatSeconds — an operational event
    /// proving the pipeline runs, not a security signal. Processing delivers
    /// host-origin heartbeats directly to Logging (the always-on tamper-evident archive)
    /// while holding them out of detection: they carry no host behavior for the baseline
    /// to learn from, and a firing rule would put a Windows service process into the
    /// ETW-observed graph as a singleton, permanently displacing real parents.
    /// </summary>
    public const string Heartbeat = "heartbeat";
}
