/*
 * Nested state holders for EngineHost: the mutable record of one running scan, and an immutable
 * bundle of an early containment result with its times.
 */
using System.Diagnostics;
using GalvaLia.Detection.Abstractions;
using GalvaLia.Response;
using DetectionHit = GalvaLia.Detection.Abstractions.DetectionResult;
using DetectionSubject = GalvaLia.Detection.Abstractions.DetectionSubject;

namespace GalvaLia.Engine;

public sealed partial class EngineHost : IDisposable
{
    private sealed class RunningScan
    {
        public required string Path { get; init; }
        public required bool Quick { get; init; }
        /// <summary>
        /// A plain field rather than init property, so it can be set while the scan runs; null
        /// until then.
        /// </summary>
        public string? CancelledBy;
        public required string Caller { get; init; }
        public required DateTimeOffset StartedAt { get; init; }
        public required CancellationTokenSource Cancel { get; init; }
        public FolderScanProgress Progress { get; } = new();
        /// <summary>
        /// Raw Stopwatch ticks taken at creation; convert differences using Stopwatch.Frequency.
        /// </summary>
        public long Heartbeat = Stopwatch.GetTimestamp();
        public int Abandoned;
        public Timer? Ticker;
    }

    private sealed record EarlyOutcome(
        ContainmentResult Result, string ImagePath, DateTimeOffset At,
        DateTimeOffset Activity, bool AtStart);
}
