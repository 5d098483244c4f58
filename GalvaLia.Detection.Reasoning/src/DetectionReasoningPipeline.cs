using GalvaLia.Common.Events;
using GalvaLia.Detection.Abstractions;
using GalvaLia.Reasoning.Schema;
using GalvaLia.Reasoning.Windowizing;

namespace GalvaLia.Detection.Reasoning;

/// <summary>
/// Admits and segments a live stream and emits <see cref="ReasoningCandidate"/>s as windows
/// complete — the completion point where back-pressure is sound, because nothing downstream
/// of an incomplete window exists to block.
/// </summary>
public sealed class DetectionReasoningPipeline : IDisposable
{
    private readonly ReasoningWindowStream _windows;
    private readonly bool _foldNoise;
    private bool _disposed;

    public DetectionReasoningPipeline(
        WindowProvenance provenance,
        WindowizerOptions? options = null,
        bool foldNoise = true)
    {
        ArgumentNullException.ThrowIfNull(provenance);
        _foldNoise = foldNoise;
        // The callback runs on whichever thread pushes, expires or flushes.
        _windows = new ReasoningWindowStream(provenance, options ?? WindowizerOptions.Default, OnWindowComplete);
    }

    /// <summary>
    /// Fired once per completed window that contains at least one detection, on the thread that
    /// completed the window. Without a subscriber the window's detections go unreported.
    /// </summary>
    public event Action<ReasoningCandidate>? CandidateReady;

    public long WindowsCompleted { get; private set; }
    public long EventsFolded => _folder.Folded;
    public long StreamOpensFolded => _folder.ImageOpensFolded;
    public long WindowOpensFolded => _folder.WindowOpensFolded;

    /// <summary>Windows that completed with detections inside.</summary>
    public long CandidatesEmitted { get; private set; }

    /// <summary>Windows that completed with no detection inside — the bulk of a real stream.</summary>
    public long WindowsWithoutDetections { get; private set; }

    /// <summary>Ancestor process starts restored into windows from earlier ones.</summary>
    public long AncestorStartsRestored => _carry.Restored;

    /// <summary>Every completed window is either emitted or counted as without detections.</summary>
    public bool IsConserved => WindowsCompleted == CandidatesEmitted + WindowsWithoutDetections;

    /// <summary>
    /// Keyed by event sequence, not by call. Only a completing window removes entries.
    /// </summary>
    private readonly Dictionary<long, List<DetectionResult>> _detectionsBySequence = new();
    private readonly Dictionary<MissingEvidenceReason, int> _pendingLosses = new();
    private readonly WindowNoiseFolder _folder = new(null);
    private readonly LineageCarry _carry = new();
    /// <summary>
    /// Guards the detection and loss dictionaries. The counters are changed only inside window
    /// completion.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();

    /// <summary>
    /// Admit one event together with the detections it produced.
    /// <para>
    /// The detections attach to a sequence, not to the call that happens to deliver the event:
    /// an event can be folded, its detection withheld, or its window completed on a later,
    /// unrelated push. Held against the sequence, the verdict meets the event wherever it
    /// lands — otherwise completing a window by push count (which lands on arbitrary events)
    /// would silently drop every detection that happened to close a window.
    /// </para>
    /// </summary>
    public void Observe(EventEnvelope envelope, IReadOnlyList<DetectionResult> detections)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(detections);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // An empty list never creates an entry. An empty entry would put the sequence into
        // MatchedSequences with no detection behind it.
        if (detections.Count > 0)
        {
            lock (_gate)
            {
                // Verdicts for one sequence accumulate across calls, so an event observed twice
                // keeps both lists. They stay held until a completing window contains that
                // sequence.
                if (!_detectionsBySequence.TryGetValue(envelope.Sequence, out var held))
                    _detectionsBySequence[envelope.Sequence] = held = new List<DetectionResult>();
                held.AddRange(detections);
            }
        }

        IReadOnlyList<EventEnvelope> pushed;
        if (!_foldNoise)
        {
            // A single-element list lets both paths share Push.
            pushed = [envelope];
        }
        else
        {
            // The folder's result is pushed as returned. It need not be this envelope alone.
            pushed = _folder.Admit(envelope, detections.Count > 0);
        }
        Push(pushed);
    }

    private void Push(IReadOnlyList<EventEnvelope> envelopes)
    {
        foreach (var env in envelopes)
            // Signatures are irrelevant to windowing; the windower carries none.
            _windows.Push(new GalvaLia.Common.Events.SignedEvent(env, [], []));
    }

    /// <summary>
    /// Record what the stream lost — import-stopped, detection-failed, reader faults. Counts
    /// onto the window that next completes with detections, where it becomes completeness rather
    /// than a hole. A window without detections keeps the count pending for the next one.
    /// </summary>
    public void RecordLoss(MissingEvidenceReason reason, int count = 1)
    {
        // A zero or negative count is ignored.
        if (count <= 0) return;
        lock (_gate)
            _pendingLosses[reason] = _pendingLosses.TryGetValue(reason, out var n) ? n + count : count;
    }

    /// <summary>
    /// Close and emit a window that has gone quiet (no event for <paramref name="idleFor"/>).
    /// Must be driven by the host — the windower never consults a clock, so a truncated chain's
    /// final window otherwise only closes at <see cref="Flush"/>, and a consumer holding a verdict
    /// for it waits for the next event that may never come.
    /// </summary>
    public int ExpireIdle(TimeSpan idleFor)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Release buffered opens BEFORE the windower sees this instant: otherwise an expired unit
        // completes first and the release lands in a fresh one.
        Push(_folder.ReleaseDue(DateTimeOffset.UtcNow));
        return _windows.ExpireIdle(idleFor);
    }

    public void Flush()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The folder is drained before the windower flushes, so buffered opens reach the final
        // window instead of arriving after it.
        Push(_folder.Drain());
        _windows.Flush();
    }

    private void OnWindowComplete(ReasoningWindow window)
    {
        WindowsCompleted++;

        // Duplicate sequences in one window collapse here.
        var presentedSequences = window.Events.Select(e => e.Seq).ToHashSet();

        // Drain whatever verdicts are held against THIS window's events. Binding is by
        // sequence: arrival order then cannot matter — a verdict may have arrived before its event,
        // or after, or alongside it, and the window that completed first takes them all.
        var matched = new List<DetectionResult>();
        var matchedSequences = new HashSet<long>();
        Dictionary<MissingEvidenceReason, int> losses;
        lock (_gate)
        {
            foreach (var seq in presentedSequences)
                if (_detectionsBySequence.Remove(seq, out var perSeq))
                {
                    matched.AddRange(perSeq);
                    matchedSequences.Add(seq);
                }
            // The pending losses are copied and cleared in the same locked section. A RecordLoss
            // racing with this completion then lands on the next window instead of vanishing.
            losses = new Dictionary<MissingEvidenceReason, int>(_pendingLosses);
            _pendingLosses.Clear();
        }

        // Carry never manufactures a window. Restored starts are applied after completion, so they
        // cannot alter which sequences made the boundary — they can only make the process's lineage
        // continuous with evidence already held. Only windows with detections are restored.
        int restoredStarts = 0;
        // Restore runs only for windows with detections. restoredStarts stays 0 otherwise.
        if (matched.Count > 0) window = _carry.Restore(window, matchedSequences, out restoredStarts);

        // Every completed window is remembered, detection or not — a later detection must find this
        // process's fork if it happened here.
        _carry.Remember(window);

        if (matched.Count == 0)
        {
            // A window nobody reasons about has no event to mark; its losses are not lost, only
            // unattributed — they stay counted, and the next candidate carries them.
            WindowsWithoutDetections++;
            // The losses are merged back rather than assigned, because RecordLoss may have added
            // to the same reasons since the lock was released. For example, 2 carried plus 1
            // recorded meanwhile gives 3.
            if (losses.Count > 0)
                lock (_gate)
                    foreach (var (r, n) in losses)
                        _pendingLosses[r] = _pendingLosses.TryGetValue(r, out var existing) ? existing + n : n;
            return;
        }

        // A detection exists, so its window is emitted; loader opens are folded only now.
        if (_foldNoise) window = _folder.FoldLoaderOpens(window, matchedSequences);

        // This counts after restore and folding, so restored ancestor starts count as well. For
        // example, 2 CollectionFault already pending plus 3 unenriched starts gives 5.
        var unenriched = CountUnenrichedProcesses(window);
        if (unenriched > 0)
            losses[MissingEvidenceReason.CollectionFault] =
                losses.TryGetValue(MissingEvidenceReason.CollectionFault, out var prior)
                    ? prior + unenriched
                    : unenriched;

        // This copies the window with only Completeness replaced.
        var attributed = window with
        {
            Completeness = WindowCompleteness.From(losses),
        };

        // The count is taken before the handler runs, so IsConserved still holds if a subscriber
        // throws.
        CandidatesEmitted++;
        CandidateReady?.Invoke(new ReasoningCandidate(
            attributed,
            matched,
            GalvaLia.Reasoning.Io.PromptText.Render(attributed))
        {
            MatchedSequences = matchedSequences,
            RestoredStarts = restoredStarts,
        });
    }

    /// <summary>
    /// A process start that was never enriched is identity the model cannot use; counting it puts
    /// the gap on the record.
    /// </summary>
    private static int CountUnenrichedProcesses(ReasoningWindow window) =>
        window.Events.Count(e => e.Process is { Op: "start", Enriched: false });

    public void Dispose()
    {
        // A repeated Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        _windows.Dispose();
    }
}
