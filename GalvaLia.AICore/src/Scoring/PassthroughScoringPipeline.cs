using System.Threading.Tasks;
using GalvaLia.Common.Events;

namespace GalvaLia.AICore.Scoring;

/// <summary>
/// An <see cref="IScoringPipeline"/> that scores every event as an all-zero Benign
/// result, bypassing the same WFP flow events as <see cref="OnnxScoringPipeline"/>.
/// </summary>
public sealed class PassthroughScoringPipeline : IScoringPipeline
{
    /// <summary>
    /// One shared instance is safe to return repeatedly because every event gets the same all-zero
    /// Benign result.
    /// </summary>
    private static readonly ScoreResult s_benignZero =
        new(0.0, 0.0, 0.0, 0.0, Verdict.Benign, 0.0);

    public bool ShouldBypass(SignedEvent signedEvent)
    {
        ArgumentNullException.ThrowIfNull(signedEvent);
        if (signedEvent.Envelope.Source != EventSourceKind.WfpCallout)
            return false;

        // Same bypass rule as OnnxScoringPipeline; the two must change together so switching
        // pipelines does not change which events are scored.
        return signedEvent.Envelope.Payload is WfpFlowEventPayload flow &&
               (flow.Reason == 1 || flow.Reason == 2);
    }

    public ValueTask<ScoreResult> ScoreAsync(SignedEvent signedEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(signedEvent);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(s_benignZero);
    }
}
