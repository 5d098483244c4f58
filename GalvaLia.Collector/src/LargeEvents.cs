using GalvaLia.Common.Events;

namespace GalvaLia.Collector;

/// <summary>Large-event accounting for the signing queue.</summary>
public static class LargeEvents
{
    /// <summary>An event longer than this counts against the large budget, measured the way the application
    /// measured it on the ETW thread: the length of the DEC-TRAP-scrubbed script text it queued.</summary>
    public const int ThresholdChars = 65_536;

    /// <summary>Conservative default for <c>Integrity.SigningQueueLargeEventMb</c> (this used to
    /// be the floor for the 8,192-slot estimate a non-allocating hook makes).</summary>
    public const int DefaultBudgetMb = 128;

    /// <summary>Memory the event holds while it sits in the signing queue: the COPY the hook made
    /// from the module's mapping and the queue envelope around it, ~2 bytes per char each.
    /// This was the application's own allocation until the hook went non-allocating; it is still
    /// 2x the scrubbed text signed and stored here, but only for the queue's lifetime - the large
    /// heap in the worker's memory is the hook's mapped module image, and it is the first
    /// reclamation that frees RAM.</summary>
    public static long Weight(EventEnvelope envelope) =>
        envelope?.Payload is PowerShellEventPayload { ScriptBlockSummary.Length: > ThresholdChars } p
            ? 2L * p.ScriptBlockSummary.Length
            : 0L;

    /// <summary>The budget in bytes, never less than a floor of 1,376,256 bytes.</summary>
    public static long BudgetBytes(int megabytes) => Math.Max(1_376_256, megabytes * 1024L * 1024L);
}
