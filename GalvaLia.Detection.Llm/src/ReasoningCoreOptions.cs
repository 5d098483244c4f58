/*
 * Holds the counters a reasoning core reports and the two settings it reads: queue capacity for
 * eviction and the severity threshold for automatic explanation.
 */
using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.Reasoning;
using LLama.Common;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Detection.Llm;

public sealed record ReasoningCoreStats(
    long Submitted, long Explained, long ContractBroken, long Failed,
    long NotEscalated, long ModelUnavailable, long DroppedUnderLoad,
    long StillQueued, long SkippedGone = 0, long Running = 0)
{
    /// <summary>
    /// Every submission lands in exactly one outcome or is still owed; Running is left out because
    /// StillQueued already counts the window in flight.
    /// </summary>
    public bool IsConserved =>
        Submitted == Explained + ContractBroken + Failed + NotEscalated
                   + ModelUnavailable + DroppedUnderLoad + StillQueued
                   + SkippedGone;

    public override string ToString() =>
        $"submitted={Submitted} explained={Explained} contract_broken={ContractBroken} " +
        $"failed={Failed} not_escalated={NotEscalated} unavailable={ModelUnavailable} " +
        $"dropped={DroppedUnderLoad} skipped_gone={SkippedGone} queued={StillQueued} conserved={IsConserved}";
}

public sealed record ReasoningCoreOptions
{
    /// <summary>
    /// At this count an automatic arrival evicts the lowest-severity, oldest automatic window, or
    /// is itself shed.
    /// </summary>
    public int QueueCapacity { get; init; } = 5000;
    public DetectionSeverity MinimumSeverity { get; init; } = DetectionSeverity.High;
}
