using System.Threading.Tasks;
using GalvaLia.Common.Events;
using GalvaLia.Reasoning.Schema;
using GalvaLia.Reasoning.Windowizing;
using Microsoft.Extensions.Logging;

namespace GalvaLia.AICore.Scoring;


/// <summary>
/// Production <see cref="IScoringPipeline"/>: every event feeds the
/// <see cref="ReasoningWindowStream"/> (never scored on its own), and each time a
/// window completes we score it once with <see cref="OnnxBehaviourScorer"/> and cache
/// the result. <see cref="ScoreAsync"/> then returns that cached number instead of
/// re-scoring per event — every event in the same window gets the same window-level
/// score.
///
/// Before any window has completed (e.g. a freshly started daemon) the pipeline
/// returns an all-zero Benign result — no NaN, no undefined number in anyone's
/// audit log.
/// </summary>
public sealed class OnnxScoringPipeline : IScoringPipeline, IDisposable
{
    /// <summary>
    /// Behaviour score at or above which a window is <see cref="Verdict.Suspicious"/>.
    /// </summary>
    public const double SuspiciousBehaviourThreshold = 0.8;

    /// <summary>
    /// Novelty score at or above which a window is <see cref="Verdict.Novel"/>. Tested
    /// before <see cref="SuspiciousBehaviourThreshold"/>.
    /// </summary>
    public const double NovelThreshold = 0.7;

    private readonly OnnxBehaviourScorer _scorer;
    private readonly WindowFeatureExtractor _extractor;
    private readonly ReasoningWindowStream _windows;
    private readonly ILogger<OnnxScoringPipeline>? _logger;
    private OnnxScores _latest;
    private bool _haveScored;
    private bool _disposed;

    /// <summary>Guards <see cref="_latest"/> and <see cref="_haveScored"/>.</summary>
    private readonly Lock _gate = new();

    /// <summary>Raised once per completed window with the scores it received.</summary>
    public event Action<ReasoningWindow, OnnxScores>? WindowScored;

    /// <summary>The scores of the most recently completed window.</summary>
    public OnnxScores LatestScores
    {
        get
        {
            lock (_gate)
                return _latest;
        }
    }

    public OnnxScoringPipeline(
        string modelDirectory,
        WindowProvenance provenance,
        WindowizerOptions? options = null,
        IImageFrequencyTable? images = null,
        ILogger<OnnxScoringPipeline>? logger = null,
        ILogger<OnnxBehaviourScorer>? scorerLogger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelDirectory);
        ArgumentNullException.ThrowIfNull(provenance);
        _logger = logger;

        // The anomaly model is loaded before the constructor returns, so the degraded check below
        // sees its final state.
        _scorer = new OnnxBehaviourScorer(modelDirectory, scorerLogger, loadAnomalyInBackground: false);
        _extractor = new WindowFeatureExtractor(images ?? new InMemoryImageFrequencyTable());
        _windows = new ReasoningWindowStream(provenance, options ?? WindowizerOptions.Default, OnWindowComplete);

        // A single warning when either model is absent; scoring still runs with 0.0 for the
        // missing one.
        if (!_scorer.BehaviourAvailable || !_scorer.AnomalyAvailable)
        {
            _logger?.LogWarning(
                "ONNX scoring is degraded: behaviour={BehaviourAvailable} anomaly={AnomalyAvailable}. Missing models score a neutral 0.0; Sigma and signature detection are unaffected.",
                _scorer.BehaviourAvailable,
                _scorer.AnomalyAvailable);
        }
    }

    /// <summary>WFP flow events with reason 1 or 2 skip scoring.</summary>
    public bool ShouldBypass(SignedEvent signedEvent)
    {
        ArgumentNullException.ThrowIfNull(signedEvent);
        if (signedEvent.Envelope.Source != EventSourceKind.WfpCallout)
            return false;

        // Only flow payloads with reason 1 or 2 are bypassed; other WFP events are scored.
        return signedEvent.Envelope.Payload is WfpFlowEventPayload flow &&
               (flow.Reason == 1 || flow.Reason == 2);
    }

    public ValueTask<ScoreResult> ScoreAsync(SignedEvent signedEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(signedEvent);
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Pushing may complete a window and run OnWindowComplete synchronously, so the cached
        // score read next can already reflect this event's window.
        _windows.Push(signedEvent);

        OnnxScores latest;
        bool haveScored;
        lock (_gate)
        {
            latest = _latest;
            haveScored = _haveScored;
        }

        // Until the first window completes, every event gets an all-zero Benign result rather than
        // an unset score.
        if (!haveScored)
            return ValueTask.FromResult(new ScoreResult(0.0, 0.0, 0.0, 0.0, Verdict.Benign, 0.0));

        return ValueTask.FromResult(ToResult(latest));
    }

    /// <summary>Completes the window in progress, scoring it.</summary>
    public void Flush()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _windows.Flush();
    }

    /// <summary>Scores one window directly, without caching the result.</summary>
    public OnnxScores ScoreWindow(ReasoningWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _scorer.Score(_extractor.Extract(window));
    }

    private void OnWindowComplete(ReasoningWindow window)
    {
        // Scored outside the lock so model inference does not block readers of LatestScores.
        var scores = ScoreWindow(window);
        lock (_gate)
        {
            _latest = scores;
            _haveScored = true;
        }
        // Raised after the lock is released, so handlers may read LatestScores without
        // deadlocking.
        WindowScored?.Invoke(window, scores);
    }

    private static ScoreResult ToResult(OnnxScores scores)
    {
        var verdict = Verdict.Benign;
        // Novelty is tested first, so a window that is both novel and high-behaviour is graded
        // Novel, not Suspicious.
        if (scores.Novelty >= NovelThreshold)
            verdict = Verdict.Novel;
        else if (scores.Behaviour >= SuspiciousBehaviourThreshold)
            verdict = Verdict.Suspicious;

        // Novelty fills the first slot and Behaviour the last; the three middle values are always
        // 0.0.
        return new ScoreResult(scores.Novelty, 0.0, 0.0, 0.0, verdict, scores.Behaviour);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // The stream's Dispose flushes, scoring the windows still open, so it runs before the
        // pipeline counts as disposed.
        _windows.Dispose();
        _disposed = true;
        _scorer.Dispose();
    }
}
