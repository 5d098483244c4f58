namespace GalvaLia.Collector.Ipc;

/// <summary>
/// Outcome of a non-blocking fan-out enqueue attempt.
/// </summary>
internal enum EnqueueResult
{
    /// <summary>The item was queued for the consumer task.</summary>
    Queued,

    /// <summary>The queue is at capacity.</summary>
    QueueFull,

    /// <summary>
    /// The byte budget refused the item even though the queue had
    /// count capacity.
    /// </summary>
    OverByteBudget,

    /// <summary>The queue's channel is already completed (shutdown).</summary>
    Closed,
}
