using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace GalvaLia.AICore.Scoring;


/// <summary>
/// Per-window scores: Behaviour in [0, 1], Novelty in [0, 1], the anomaly model's
/// raw score, and whether novelty was scored at all.
/// </summary>
public readonly record struct OnnxScores(double Behaviour, double Novelty, double RawAnomalyScore, bool NoveltyScored = false);

/// <summary>
/// Runs the two ONNX models against a <see cref="WindowFeatures"/> vector. Holds
/// both <see cref="InferenceSession"/>s for the daemon's lifetime — never a fresh
/// session per window.
///
/// Thread-safety: the behavioural session is immutable after construction and
/// <c>InferenceSession.Run</c> is thread-safe, so <see cref="Score"/> may be
/// called concurrently once both models have loaded.
///
/// The anomaly session is the exception: the daemon BINDS
/// before it loads, so it is published into a volatile field by its background
/// load and read into a local. Until that lands <see cref="Score"/> reports
/// <c>NoveltyScored = false</c>, so the Novelty that would otherwise be
/// indistinguishable from "benign" never becomes a verdict.
/// </summary>
public sealed class OnnxBehaviourScorer : IDisposable
{
    public const string BehaviourModelFileName = "aegis-behaviour-v1.onnx";
    public const string AnomalyModelFileName = "aegis-anomaly-v1.onnx";

    private const string InputName = "X";

    private readonly ILogger<OnnxBehaviourScorer>? _logger;
    private readonly InferenceSession? _behaviour;
    private InferenceSession? _anomaly;
    private readonly Task _anomalyLoad;
    private readonly Lock _anomalyGate = new();
    private bool _disposed;

    /// <summary>
    /// Whether the behavioural model loaded. The pipeline's degraded warning keys off
    /// this, so it must be public.
    /// </summary>
    public bool BehaviourAvailable => _behaviour is not null;

    /// <inheritdoc cref="BehaviourAvailable" />
    /// <remarks>
    /// This can turn on after construction; <see cref="Score"/> re-reads the session
    /// per window.
    /// </remarks>
    public bool AnomalyAvailable => Volatile.Read(ref _anomaly) is not null;

    /// <summary>Whether the anomaly model's background load has not finished yet.</summary>
    public bool AnomalyPending => !_anomalyLoad.IsCompleted;

    /// <summary>
    /// Completes once the anomaly model's background load has finished — a watch
    /// point only, so that tests can wait on it. <see cref="Score"/> is not gated on
    /// completion.
    /// </summary>
    public Task AnomalyLoaded => _anomalyLoad;

    /// <summary>
    /// Builds the scorer and loads the behavioural model before returning.
    /// </summary>
    /// <param name="modelDirectory">
    /// Path to the directory containing the two ONNX files.
    /// </param>
    /// <param name="logger">
    /// Optional. A missing or corrupt model is logged here at warning level, scores a
    /// neutral 0.0 and the daemon keeps serving.
    /// </param>
    /// <param name="loadAnomalyInBackground">
    /// <c>false</c>: load the anomaly model here too, and <see cref="AnomalyLoaded"/>
    /// is already complete. <c>true</c>: load it on a background thread and return
    /// without waiting.
    /// </param>
    /// <remarks>
    /// A missing model loads as null rather than throwing.
    /// </remarks>
    public OnnxBehaviourScorer(
        string modelDirectory,
        ILogger<OnnxBehaviourScorer>? logger = null,
        bool loadAnomalyInBackground = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelDirectory);
        _logger = logger;

        _behaviour = TryLoad(Path.Combine(modelDirectory, BehaviourModelFileName));

        var anomalyPath = Path.Combine(modelDirectory, AnomalyModelFileName);
        if (loadAnomalyInBackground)
        {
            // A dedicated below-normal thread, so the load does not occupy a pool worker.
            var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _anomalyLoad = loaded.Task;
            var thread = new Thread(() =>
            {
                try
                {
                    PublishAnomaly(TryLoad(anomalyPath));
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex,
                        "ONNX model at {ModelPath} failed to load in the background; novelty stays unknown.",
                        anomalyPath);
                }
                finally
                {
                    // Set in finally so AnomalyLoaded completes even when the load throws; waiters
                    // never hang.
                    loaded.SetResult();
                }
            })
            {
                // A background thread does not hold the process open while a slow load is still
                // running.
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "GalvaLia anomaly model load",
            };
            thread.Start();
        }
        else
        {
            PublishAnomaly(TryLoad(anomalyPath));
            _anomalyLoad = Task.CompletedTask;
        }
    }

    /// <summary>
    /// Takes ownership of <paramref name="session"/>.
    ///
    /// Publishing after Dispose disposes it here instead: an InferenceSession owns
    /// native memory, and "the daemon is stopping" must not turn into a leak.
    /// </summary>
    private void PublishAnomaly(InferenceSession? session)
    {
        using (_anomalyGate.EnterScope())
        {
            // Once Dispose has run, a session that finishes loading late is released here instead
            // of being stored where nothing would free it.
            if (_disposed)
            {
                session?.Dispose();
                return;
            }
            // Published through a volatile write so Score and AnomalyAvailable on other threads
            // see the fully built session.
            Volatile.Write(ref _anomaly, session);
        }
    }

    private InferenceSession? TryLoad(string path)
    {
        // A missing file returns null with a warning instead of throwing, so the daemon starts
        // without the model.
        if (!File.Exists(path))
        {
            _logger?.LogWarning(
                "ONNX model not found at {ModelPath}; scoring will return a neutral 0.0 for it. Detection still works from Sigma and signature content.",
                path);
            return null;
        }
        try
        {
            return new InferenceSession(path);
        }
        catch (OnnxRuntimeException ex)
        {
            _logger?.LogWarning(ex,
                "ONNX model at {ModelPath} failed to load; scoring will return a neutral 0.0 for it.",
                path);
            return null;
        }
    }

    /// <summary>
    /// Runs both models for one window. Missing-anomaly path returns
    /// <c>RawAnomalyScore = 0.0</c> rather than throwing — this is expected, live, and
    /// <c>NoveltyScored</c> is how the caller learns it.
    /// </summary>
    /// <remarks>
    /// Behaviour is read from whichever output tensor actually outputs class
    /// probabilities, not hardcoded to the first one.
    /// </remarks>
    public OnnxScores Score(WindowFeatures features)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Read the volatile ONCE, so the session checked for null is the session run.
        var behaviour = RunBehaviour(features);
        // Read once so the session tested for null is the same one passed to RunAnomaly, even if
        // the background load publishes in between.
        var session = Volatile.Read(ref _anomaly);
        // With no anomaly session yet, Novelty and Raw stay 0.0 and NoveltyScored is false, so the
        // caller can tell "not scored" from "scored benign".
        var anomaly = session is null ? (Novelty: 0.0, Raw: 0.0) : RunAnomaly(session, features);
        return new(behaviour, anomaly.Novelty, anomaly.Raw,
            NoveltyScored: session is not null);
    }

    private double RunBehaviour(WindowFeatures features)
    {
        if (_behaviour is null)
            return 0.0;

        using var results = Run(_behaviour, features);
        foreach (var output in results)
        {
            // Outputs named anything else, such as a label output, are skipped; only these three
            // names are treated as probabilities.
            if (output.Name is not ("probabilities" or "output_probability" or "proba_output"))
                continue;

            var tensor = output.AsTensor<float>();
            // Index 1 is taken as the positive class; a tensor with fewer than two values scores
            // the neutral 0.0.
            if (tensor is not null)
                return tensor.Length >= 2 ? tensor.GetValue(1) : 0.0;

            // Map-shaped: skl2onnx can emit zipmap as a sequence of dictionaries
            // rather than one [1, n] tensor.
            foreach (var element in output.AsEnumerable<NamedOnnxValue>())
            {
                var dictionary = element.AsDictionary<long, float>();
                // The sequence is searched for class key 1; the first dictionary holding it
                // decides the score.
                if (dictionary is not null && dictionary.TryGetValue(1, out var malicious))
                    return malicious;
            }
        }
        _logger?.LogWarning("Behavioural model produced no recognisable probabilities output; returning neutral 0.0.");
        return 0.0;
    }

    /// <summary>
    /// Both numbers come from the SAME <c>scores</c> tensor on purpose.
    ///
    /// Novelty is 0.5 − 2 × score, clamped to [0, 1], so lower model scores read as
    /// more novel. RawAnomalyScore keeps the model's own number, because it is what
    /// gets persisted.
    /// </summary>
    private (double Novelty, double Raw) RunAnomaly(InferenceSession anomaly, WindowFeatures features)
    {
        using var results = Run(anomaly, features);
        foreach (var output in results)
        {
            if (output.Name != "scores")
                continue;
            var tensor = output.AsTensor<float>();
            if (tensor is null || tensor.Length == 0)
                break;
            // Only the first element is read; the input is always a single row.
            var raw = tensor.GetValue(0);
            // Worked values: raw 0.0 gives 0.5, raw -0.1 gives 0.7, raw 0.25 or above clamps to 0,
            // raw -0.25 or below clamps to 1.
            var novelty = Math.Clamp(0.5 - raw * 2.0, 0.0, 1.0);
            return (novelty, raw);
        }
        _logger?.LogWarning("Anomaly model produced no recognisable scores output; returning neutral 0.0.");
        return (0.0, 0.0);
    }

    private static IDisposableReadOnlyCollection<DisposableNamedOnnxValue> Run(
        InferenceSession session, WindowFeatures features)
    {
        // The shape is fixed at one row of five features; a feature vector of any other length
        // fails here.
        var tensor = new DenseTensor<float>(features.ToArray(), new[] { 1, 5 });
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor(InputName, tensor),
        };
        return session.Run(inputs);
    }

    public void Dispose()
    {
        // A second Dispose returns early and does not dispose either session twice.
        if (_disposed)
            return;

        // Under the gate: PublishAnomaly may be in flight on the load thread, and
        // either this disposes what it published or it sees _disposed and disposes
        // the session itself.
        using var gate = _anomalyGate.EnterScope();
        _disposed = true;
        _behaviour?.Dispose();
        Volatile.Read(ref _anomaly)?.Dispose();
    }
}
