using System;
using System.Collections.Generic;
using GalvaLia.Detection.Llm;
using GalvaLia.Engine.Contract;

namespace GalvaLia.Engine;

/// <summary>What each reasoning tier is doing right now — token stream, threads, queue — for listings.</summary>
public sealed class ReasoningLiveTracker : IDisposable
{
    public const int RouteCapacity = 12;
    public static readonly TimeSpan PublishInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// With an active inference a snapshot goes out at least this often even when nothing changed,
    /// so elapsed time keeps moving.
    /// </summary>
    public static readonly TimeSpan ActiveRefresh = TimeSpan.FromSeconds(1); // elapsed counts while silent

    private readonly System.Threading.Lock _gate = new System.Threading.Lock();
    private readonly Tier _triage = new Tier("triage");
    private readonly Tier _deep = new Tier("deep");
    private readonly List<ReasoningRouteEntry> _routes = new List<ReasoningRouteEntry>();
    private readonly Func<string, (string Title, string Severity)> _describe;
    private readonly InferenceGate _inferenceGate;
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Empty providers stand in until SetQueues runs, so Snapshot works before wiring.
    /// </summary>
    private Func<IReadOnlyList<ReasoningQueueEntry>> _triageQueue = () => Array.Empty<ReasoningQueueEntry>();
    private Func<IReadOnlyList<ReasoningQueueEntry>> _deepQueue = () => Array.Empty<ReasoningQueueEntry>();
    /// <summary>
    /// 1 means state changed since the last publish; set and cleared with Interlocked across
    /// threads.
    /// </summary>
    private int _dirty;
    private bool _disposed;
    private string _policy = "";
    private DateTimeOffset _lastPublished = DateTimeOffset.MinValue;

    public ReasoningLiveTracker(Func<string, (string Title, string Severity)> describe, InferenceGate gate)
    {
        _describe = describe;
        _inferenceGate = gate;
        // 250ms throttle, trailing edge — the host publishes at most one snapshot per quarter-second.
        // Also the once-a-second refresh of the active inference's elapsed while no events arrive.
        _timer = new System.Threading.Timer(_ => PublishIfChanged(), null, PublishInterval, PublishInterval);
    }

    /// <summary>Fired after the throttle — the host wires this to the reasoning.live frame.</summary>
    public event Action<ReasoningLive> Changed;

    public void SetQueues(Func<IReadOnlyList<ReasoningQueueEntry>> triage, Func<IReadOnlyList<ReasoningQueueEntry>> deep)
    {
        _triageQueue = triage;
        _deepQueue = deep;
        MarkDirty();
    }

    public void SetPolicy(string policy)
    {
        lock (_gate) _policy = policy;
        MarkDirty();
    }

    /// <summary>Sets a tier's model, state and detail.</summary>
    public void SetTier(ReasoningTier tier, string model, string state, string detail)
    {
        lock (_gate)
        {
            var t = Pick(tier);
            t.Model = model;
            t.State = state;
            t.Detail = detail;
        }
        MarkDirty();
    }

    // Runs on the inference thread — only state updates under the gate; the frame is built on the
    // publisher's timer.
    public void OnProgress(ReasoningProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        lock (_gate)
        {
            var t = Pick(progress.Tier);
            if (progress.Phase == ReasoningPhase.Done)
            {
                // Only completions that generated tokens count toward Completed and the average,
                // so empty runs don't drag it down.
                if (progress.GeneratedTokens > 0) { t.Completed++; t.TotalSeconds += progress.Elapsed.TotalSeconds; }
                // A completion for another window leaves the current active inference in place.
                if (t.Active?.WindowId == progress.WindowId) t.Active = null;
            }
            else
            {
                // ActiveSince is back-dated by the reported elapsed, so wall-clock elapsed stays
                // right when a window first appears mid-run.
                if (t.Active?.WindowId != progress.WindowId) t.ActiveSince = DateTimeOffset.UtcNow - progress.Elapsed;
                t.Active = progress;
            }
        }
        MarkDirty();
    }

    public void OnRouted(ReasoningRouteEntry route)
    {
        ArgumentNullException.ThrowIfNull(route);
        lock (_gate)
        {
            // Newest route goes first; the oldest is dropped past RouteCapacity, keeping at most
            // 12.
            _routes.Insert(0, route);
            if (_routes.Count > RouteCapacity) _routes.RemoveAt(_routes.Count - 1);
        }
        MarkDirty();
    }

    /// <summary>Full current state — frame snapshot and diagnostics pull share this (they must not disagree).</summary>
    public ReasoningLive Snapshot()
    {
        IReadOnlyList<ReasoningQueueEntry> triageQueue, deepQueue;
        // If a provider throws, both queues show empty instead of failing the snapshot.
        try { triageQueue = _triageQueue(); deepQueue = _deepQueue(); } // providers read other locks — outside ours
        catch (Exception) { triageQueue = Array.Empty<ReasoningQueueEntry>(); deepQueue = Array.Empty<ReasoningQueueEntry>(); }
        var allowed = _inferenceGate?.Budget ?? 0;
        var deepPaused = _inferenceGate?.DeepPaused ?? false;
        var clock = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            // Threads are shown only for a tier with an active inference; deep shows 0 while
            // paused.
            var triage = View(_triage, triageQueue, _triage.Active is null ? 0 : allowed, clock);
            var deep = View(_deep, deepQueue, _deep.Active is null || deepPaused ? 0 : allowed, clock);
            return new ReasoningLive
            {
                Triage = triage, Deep = deep,
                ThreadBudget = allowed, DeepPaused = deepPaused && _deep.Active is not null,
                Yields = _inferenceGate?.Yields ?? 0,
                Routes = _routes.ToArray(), Policy = _policy, At = DateTimeOffset.Now
            };
        }
    }

    private ReasoningTierLive View(
        Tier tier, IReadOnlyList<ReasoningQueueEntry> queue, int threads, DateTimeOffset now)
    {
        var (title, severity) = tier.Active is null ? ("", "") : _describe(tier.Active.WindowId);
        // Tokens/sec over the active inference's generating time.
        // DIAGNOSTIC ONLY — nothing in decisions reads this; it exists so a slow or deranged model is visible.
        var genElapsed = tier.Active is null ? 0 : Math.Max(
            tier.Active.Elapsed.TotalSeconds - (tier.Active.ReadingTime?.TotalSeconds ?? 0),
            (now - tier.ActiveSince).TotalSeconds); // silent thinking counts too — deep may think for minutes
        return new ReasoningTierLive
        {
            Tier = tier.Name, Model = tier.Model, State = tier.State, Detail = tier.Detail,
            Phase = tier.Active is null ? "idle" : tier.Active.Phase == ReasoningPhase.Reading ? "reading" : "generating",
            ActiveId = tier.Active?.WindowId ?? "", ActiveTitle = title, ActiveSeverity = severity,
            PromptTokens = tier.Active?.PromptTokens ?? 0, Generated = tier.Active?.GeneratedTokens ?? 0,
            // Tier-filtered live text: only the active window's own stream.
            Text = tier.Active?.Text ?? "",
            PromptRead = tier.Active?.PromptRead,
            ReadingSeconds = tier.Active?.ReadingTime?.TotalSeconds ?? 0,
            ElapsedSeconds = tier.Active is null ? 0 : Math.Max(tier.Active.Elapsed.TotalSeconds, genElapsed),
            // (generated-1): the first token every window emits within ms — counting it is rate jitter on small-N
            // windows.
            TokensPerSecond = genElapsed <= 0.5 || (tier.Active?.GeneratedTokens ?? 0) <= 1
                ? 0 : ((tier.Active?.GeneratedTokens ?? 1) - 1) / genElapsed,
            Threads = threads, Completed = tier.Completed,
            AverageSeconds = tier.Completed == 0 ? 0 : tier.TotalSeconds / tier.Completed,
            Queue = queue
        };
    }

    private Tier Pick(ReasoningTier tier) => tier == ReasoningTier.Triage ? _triage : _deep;

    private sealed class Tier
    {
        public Tier(string name) { Name = name; Model = ""; State = "off"; Detail = "not started"; }

        public string Name { get; }
        public string Model { get; set; }
        public string State { get; set; }
        public string Detail { get; set; }
        public ReasoningProgress Active { get; set; }
        public DateTimeOffset ActiveSince { get; set; }
        public long Completed { get; set; }
        public double TotalSeconds { get; set; }
    }

    private void MarkDirty() => System.Threading.Interlocked.Exchange(ref _dirty, 1);

    private void PublishIfChanged()
    {
        var changed = Changed;
        // Nothing publishes after Dispose or with no subscriber; dirty stays set so the first
        // subscriber gets a frame.
        if (_disposed || changed is null) return;
        // Active inference => elapsed_s keeps counting between token events: refresh at 1Hz even when nothing is dirty.
        bool active; lock (_gate) active = _triage.Active is not null || _deep.Active is not null;
        var stale = active && DateTimeOffset.UtcNow - _lastPublished >= ActiveRefresh;
        // Clearing dirty before building the snapshot means changes made during the build mark it
        // dirty again for the next tick.
        if (System.Threading.Interlocked.Exchange(ref _dirty, 0) == 0 && !stale) return;
        try { _lastPublished = DateTimeOffset.UtcNow; changed(Snapshot()); }
        catch (Exception) { /* a wire fault must not kill the publisher thread */ }
    }

    public void Dispose()
    {
        // The flag is set before disposing the timer so a callback already running returns early.
        _disposed = true;
        _timer.Dispose();
    }
}
