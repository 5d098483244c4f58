using GalvaLia.Detection.Abstractions;

namespace GalvaLia.Detection.Yara;

/// <summary>
/// Result envelope — the outcome of scanning one file together with the
/// surfaced matches so callers can inspect them.
/// </summary>
public sealed record YaraFileVerdict(YaraFileOutcome Outcome, IReadOnlyList<DetectionResult> Hits);
