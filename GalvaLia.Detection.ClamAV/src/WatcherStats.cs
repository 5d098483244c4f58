namespace GalvaLia.Detection.ClamAV;

/// <summary>A snapshot of the watcher's self-counters.</summary>
public readonly record struct WatcherStats(
    long EventsSeen, long Coalesced, long Enqueued, long Scanned,
    long DroppedQueueFull, long CollapsedIntoBulk, long WatcherOverflows);
