/*
 * Holds one process memory scan's result: its outcome, hits, bytes scanned, region counts and a
 * detail text.
 */
using GalvaLia.Detection.Abstractions;

namespace GalvaLia.Detection.Yara;

public sealed record ProcessMemoryScan(
    MemoryScanOutcome Outcome,
    IReadOnlyList<DetectionResult> Hits,
    long BytesScanned,
    int Regions,
    int RegionsUnreadable,
    string Detail);
