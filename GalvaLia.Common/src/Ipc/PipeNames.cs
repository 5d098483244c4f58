namespace GalvaLia.Common.Ipc;

/// <summary>
/// Pipe names used by the IPC between components.
/// </summary>
public static class PipeNames
{
    /// <summary>
    /// Every component must use this exact string to connect; changing it on one side only leaves
    /// peers unable to reach each other.
    /// </summary>
    public const string SignedEventStream = "GalvaLia.Collector.SignedEvents.v1";
}
