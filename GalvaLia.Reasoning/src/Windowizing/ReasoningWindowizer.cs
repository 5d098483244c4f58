using System.Linq;
using GalvaLia.Common.Events;
using GalvaLia.Reasoning.Policy;
using GalvaLia.Reasoning.Schema;

namespace GalvaLia.Reasoning.Windowizing;

/// <summary>
/// Turns the live envelope stream into model-ready <see cref="ReasoningWindow"/>s.
///
/// One chunker per process ROOT (ancestry trajectory), not per pid: a spawning process iterates its
/// tools/children, so windowing per pid would fragment a continuous attack into per-child sliver windows
/// with no lineage. A window accumulates the root's whole subtree until its idle timer fires, so a burst
/// of spawn → connect → dump lands in ONE window with full lineage instead of three thin ones.
///
/// <see cref="BatchWindowBuilder"/> is this class replayed over the whole finite stream, so the live and
/// batch paths agree by construction.
/// </summary>
public sealed class ReasoningWindowizer
{
    /// <summary>The pseudo-process root for events that carry no PID.</summary>
    public const int AmbientRoot = -1;

    private readonly WindowProvenance _provenance;
    private readonly WindowizerOptions _options;
    private readonly ProcessLineage _lineage = new();
    private readonly Dictionary<int, RootChunker> _chunkers = new();

    // Events are buffered and released in (timestamp, sequence) order. The watermark only advances; an
    // event arriving later than already-released time is admitted to its root's window in consumption
    // order (its timestamp is preserved on the event).
    private readonly PriorityQueue<EventEnvelope, (long Ticks, long Sequence)> _pending = new();
    private DateTimeOffset _watermark = DateTimeOffset.MinValue;
    private DateTime _lastObserveUtc = DateTime.UtcNow;

    public ReasoningWindowizer(WindowProvenance provenance, WindowizerOptions? options = null)
    {
        _provenance = provenance;
        _options = options ?? WindowizerOptions.Default;
    }

    public int DroppedBadEvents { get; private set; }

    /// <summary>Observes one envelope. Any window it completes goes to <paramref name="sink"/>.</summary>
    public void Observe(EventEnvelope env, Action<ReasoningWindow> sink)
    {
        if (_options.DropInternal && env.Payload is InternalEventPayload) return;
        // Ties on timestamp fall back to Sequence, so equal-time events leave the queue in arrival
        // order.
        _pending.Enqueue(env, (env.Timestamp.UtcTicks, env.Sequence));
        _lastObserveUtc = DateTime.UtcNow;

        // Release everything settled: older than watermark minus the lateness window.
        if (env.Timestamp > _watermark) _watermark = env.Timestamp;
        ReleaseSettled(sink);
    }

    /// <summary>
    /// Finalizes roots whose stream has gone quiet (the reasoning idle timer). The watermark advances
    /// with live observation, so on a silent live source queued events would otherwise stall until the
    /// next one or shutdown; past the idle timer everything still queued is released in order, which
    /// bounds both detection latency and pending memory.
    /// </summary>
    public int ExpireIdle(TimeSpan idleFor, Action<ReasoningWindow> sink)
    {
        var emitted = 0;
        // True when no envelope has been observed for longer than idleFor; every queued event is
        // then drained and every chunker closed, busy or not.
        var streamIdle = DateTime.UtcNow - _lastObserveUtc > idleFor;
        if (streamIdle)
        {
            while (_pending.Count > 0)
            {
                ProcessReleased(_pending.Dequeue(), sink);
            }
        }

        List<int>? expired = null;
        foreach (var (root, chunker) in _chunkers)
        {
            // Without a global stall, only roots holding events and quiet past idleFor are closed.
            if (!streamIdle && !chunker.IsIdle(idleFor)) continue;

            chunker.Finalize(sink);
            // Counts chunkers finalized, which can exceed windows emitted when a chunk is below
            // MinEvents.
            emitted++;
            (expired ??= new()).Add(root);
        }

        if (expired is not null)
        {
            // Removal is deferred to here because the dictionary cannot change during the
            // enumeration above.
            foreach (var root in expired)
            {
                _chunkers.Remove(root);
            }
        }

        return emitted;
    }

    /// <summary>Flushes every open chunk to <paramref name="sink"/> (source ended / shutdown).</summary>
    public void Flush(Action<ReasoningWindow> sink)
    {
        while (_pending.Count > 0) ProcessReleased(_pending.Dequeue(), sink);
        foreach (var chunker in _chunkers.Values) chunker.Finalize(sink);
        _chunkers.Clear();
    }

    private void ReleaseSettled(Action<ReasoningWindow> sink)
    {
        // An infinite lateness holds every event in the queue until Flush, which then releases
        // them in (timestamp, sequence) order.
        if (double.IsPositiveInfinity(_options.LatenessSeconds)) return;
        while (_pending.Count > 0)
        {
            var head = _pending.Peek();
            // Example: with LatenessSeconds 5 and watermark 12:00:10, the head at 12:00:05 is
            // released and one at 12:00:06 waits.
            if ((_watermark - head.Timestamp).TotalSeconds < _options.LatenessSeconds) break;
            ProcessReleased(_pending.Dequeue(), sink);
        }
    }

    private void ProcessReleased(EventEnvelope env, Action<ReasoningWindow> sink)
    {
        // Derive lineage from process records first, so this event's own record is already part of the tree.
        if (env.Payload is ProcessEventPayload p) _lineage.Observe(p);

        // Resolved after the lineage update, so a start row groups under its parent's root.
        var root = ResolveRoot(env);
        if (root is null) return;

        if (!_chunkers.TryGetValue(root.Value, out var chunker))
        {
            chunker = new RootChunker(root.Value, _options, _lineage, _provenance);
            _chunkers[root.Value] = chunker;
        }

        chunker.Add(env, sink);
    }

    private int? ResolveRoot(EventEnvelope env)
    {
        var pid = WindowAssembler.PidOf(env.Payload);
        // Goes straight to the ambient root, bypassing OrphanPolicy.
        if (pid == 0) return AmbientRoot; // pid 0 folds to the ambient root, not a raw-0 chunker
        var root = _lineage.RootOf(pid);
        // The policy is applied to the resolved root, so descendants of an orphan share that
        // root's fate, Drop included.
        return _lineage.IsOrphan(root) ? _options.OrphanPolicy switch
        {
            OrphanPolicy.OwnPid => root,
            OrphanPolicy.AmbientPerHost => AmbientRoot,
            OrphanPolicy.Drop => (int?)null,
            _ => root,
        } : root;
    }

    /// <summary>
    /// Convenience builder for the common case: assemble a <see cref="WindowProvenance"/> from
    /// a <see cref="SourcePolicy"/> verdict so callers cannot forget the license.
    /// </summary>
    public static WindowProvenance MakeProvenance(string sourceId, string sourceClass, string labelOrigin)
    {
        var lic = SourcePolicy.Resolve(sourceId);
        return new WindowProvenance(sourceId, sourceClass, labelOrigin, lic.License, lic.Shippable, lic.Note);
    }
}

/// <summary>Chunks one process root's stream into windows. Internal: the only public surface is <see cref="ReasoningWindowizer"/>.</summary>
internal sealed class RootChunker
{
    private readonly int _rootPid;
    private readonly WindowizerOptions _options;
    private readonly ProcessLineage _lineage;
    private readonly WindowProvenance _provenance;

    private List<EventEnvelope> _chunk = new();
    private DateTimeOffset _chunkStart;
    private DateTime _lastAddedUtc = DateTime.UtcNow;

    public RootChunker(int rootPid, WindowizerOptions options, ProcessLineage lineage, WindowProvenance provenance)
    {
        _rootPid = rootPid;
        _options = options;
        _lineage = lineage;
        _provenance = provenance;
    }

    public void Add(EventEnvelope env, Action<ReasoningWindow> sink)
    {
        // The size and span checks run before adding, so a window holds at most MaxEvents and the
        // event that overflows it opens the next window.
        if (_chunk.Count > 0 &&
            (_chunk.Count >= _options.MaxEvents ||
             (env.Timestamp - _chunkStart).TotalSeconds > _options.MaxSpanSeconds))
        {
            Emit(sink);
        }

        if (_chunk.Count == 0) _chunkStart = env.Timestamp;
        _chunk.Add(WindowAssembler.ForWindow(env));
        _lastAddedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// An empty chunker is never idle, so nothing is finalized for it.
    /// </summary>
    public bool IsIdle(TimeSpan idleFor) => _chunk.Count > 0 && DateTime.UtcNow - _lastAddedUtc > idleFor;

    public void Finalize(Action<ReasoningWindow> sink)
    {
        if (_chunk.Count > 0) Emit(sink);
    }

    private void Emit(Action<ReasoningWindow> sink)
    {
        // Chunks below MinEvents are discarded, including at Finalize, so short tails of a root
        // never reach the sink.
        if (_chunk.Count >= _options.MinEvents)
        {
            sink(WindowAssembler.Assemble(_chunk, _rootPid, _lineage, _provenance, _options.Redaction));
        }
        // Below MinEvents a chunk is dropped.
        _chunk = new List<EventEnvelope>();
    }
}

/// <summary>
/// Deterministic whole-batch assembly: the windowizer replayed over a complete, finite event sequence.
/// </summary>
public static class BatchWindowBuilder
{
    /// <summary>
    /// <paramref name="events"/> must be in sequence order (the append log is). No lateness gate: the
    /// whole set is already in hand, so every chunk is complete and the result is a pure function of the
    /// ordered sequence.
    /// </summary>
    public static IReadOnlyList<ReasoningWindow> Build(
        IEnumerable<EventEnvelope> events, WindowProvenance provenance, WindowizerOptions? options = null)
    {
        // Infinite lateness keeps every event queued until Flush, so the result does not depend on
        // wall-clock time.
        var opts = (options ?? WindowizerOptions.Default) with { LatenessSeconds = double.PositiveInfinity };
        var windowizer = new ReasoningWindowizer(provenance, opts);
        var windows = new List<ReasoningWindow>();
        foreach (var env in events) windowizer.Observe(env, windows.Add);
        windowizer.Flush(windows.Add);
        // Ordinal order by start time, then window id, so the result does not depend on emission order.
        windows.Sort((a, b) =>
        {
            // TStart and WindowId are compared as ordinal strings; time order holds only if TStart
            // is written in a fixed-width sortable form.
            var byTime = string.CompareOrdinal(a.TStart, b.TStart);
            return byTime != 0 ? byTime : string.CompareOrdinal(a.WindowId, b.WindowId);
        });
        return windows;
    }
}
