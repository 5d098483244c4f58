namespace GalvaLia.Collector.Configuration;

/// <summary>
/// Ipc section of the collector configuration: the number of
/// concurrent client connections, the per-client queue bounds, and the
/// no-consumer backlog ceiling.
/// </summary>
public sealed class IpcOptions
{
    /// <summary>Maximum number of concurrent client connections.</summary>
    public int MaxConcurrentClients { get; set; } = 4;

    /// <summary>Per-client queue depth.</summary>
    public int PerClientQueueDepth { get; set; }

    /// <summary>Per-client byte ceiling, in MiB.</summary>
    public int PerClientLargeEventMb { get; set; }

    /// <summary>Backlog count ceiling while no client consumes.</summary>
    public int NoConsumerBacklog { get; set; } = 20_000;

    /// <summary>Backlog byte ceiling while no client consumes, in MiB.</summary>
    public int NoConsumerBacklogLargeEventMb { get; set; } = 128;
}
