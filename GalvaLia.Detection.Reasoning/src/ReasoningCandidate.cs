using GalvaLia.Detection.Abstractions;
using GalvaLia.Reasoning.Schema;

namespace GalvaLia.Detection.Reasoning;

/// <summary>
/// A window together with the detections inside it and the prompt to hand the model.
/// </summary>
/// <param name="PresentedSeverity">
/// The presentation floor this candidate was admitted at, if any.
/// </param>
public sealed record ReasoningCandidate(
    ReasoningWindow Window,
    IReadOnlyList<DetectionResult> Detections,
    string Prompt,
    DetectionSeverity? PresentedSeverity = null)
{
    /// <summary>
    /// Every detection sequence matched to this window. Empty when nothing was matched.
    /// </summary>
    public IReadOnlySet<long> MatchedSequences { get; init; } = new HashSet<long>();

    /// <summary>
    /// How many ancestor process starts from earlier windows were restored into this window.
    /// </summary>
    public int RestoredStarts { get; init; }
}
