using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.Reasoning;

namespace GalvaLia.Detection.Llm;

/// <summary>
/// The one explanation path every consumer shares: queued, ordered by
/// request, waiting time and severity, and bounded, so a slow or stalled model
/// sheds its stale backlog instead of growing without limit or blocking the caller.
/// </summary>
/// <remarks>
/// <para><b>The properties.</b></para>
/// <list type="bullet">
/// <item>Bounded queue, worst work evicted first. A flood cannot grow memory;
/// what is dropped is the lowest severity, oldest window, and every window
/// dropped reports <see cref="ExplanationOutcome.DroppedUnderLoad"/>, never
/// silently.</item>
/// <item>Live work preempts: a window of higher severity than the automatic
/// one being explained cancels it, and the interrupted window goes back to
/// the queue.</item>
/// <item>Explicit operator asks are priority, not exemption. A request is
/// never dropped and never evicted, and a window already queued or running is
/// never queued a second time.</item>
/// </list>
/// <para>Enqueueing never blocks a producer.</para>
/// </remarks>
public sealed class ReasoningCore : IDisposable
{
    /// <summary>
    /// How long a queued window waits before it is served ahead of windows
    /// that have not yet waited this long, whatever their severity, so a
    /// low-severity window cannot starve behind a stream of higher ones.
    /// </summary>
    private static readonly TimeSpan AgingThreshold = TimeSpan.FromMinutes(10);

    private sealed record Pending(
        ReasoningCandidate Candidate,
        bool Requested,
        long Sequence,
        DateTimeOffset Enqueued,
        int Rank = 0)
    {
        /// <summary>
        /// Same rule as DefaultPolicy: presented severity wins, and an empty detection list counts
        /// as Info, so Max is never called on an empty sequence.
        /// </summary>
        public DetectionSeverity Severity =>
            Candidate.PresentedSeverity
            ?? (Candidate.Detections.Count == 0
                ? DetectionSeverity.Informational
                : Candidate.Detections.Max(d => d.Severity));

        /// <summary>
        /// Computed against the clock at each read, so the order shifts as entries cross the
        /// ten-minute mark.
        /// </summary>
        public bool Aged => DateTimeOffset.UtcNow - Enqueued > AgingThreshold;
    }

    private readonly ILlmReasoner? _reasoner;
    private readonly ReasoningCoreOptions _options;
    private readonly Func<ReasoningCandidate, bool> _shouldExplain;
    private readonly Lock _gate = new();
    private readonly List<Pending> _pending = [];
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;
    private long _sequence;
    private long _submitted;
    private long _explained;
    private long _contractBroken;
    private long _failed;
    private long _notEscalated;
    private long _modelUnavailable;
    private long _droppedUnderLoad;
    private long _inFlight;
    private long _preempted;
    private bool _disposed;
    private Pending? _running;
    private CancellationTokenSource? _runningCts;

    /// <summary>
    /// Fires just before a window's generation begins. It certifies only
    /// which window the model is on, now.
    /// </summary>
    public event Action<ReasoningCandidate>? Started;

    /// <summary>
    /// Fires when a running generation has been interrupted by a more urgent
    /// window and put back in the queue. Only a higher-severity arrival
    /// preempts, and a requested generation is never preempted.
    /// </summary>
    public event Action<ReasoningCandidate>? Preempted;

    /// <summary>The window whose explanation is in flight, or null.</summary>
    public string? ExplainingNow
    {
        get
        {
            lock (_gate)
            {
                return _running?.Candidate.Window.WindowId;
            }
        }
    }

    /// <summary>
    /// How many generations this core has broken off mid-flight to take an
    /// urgent window.
    /// </summary>
    public long PreemptedCount => Interlocked.Read(ref _preempted);

    /// <summary>
    /// Fires once per window that reaches a terminal outcome, on the core's
    /// worker thread. Consumers marshal to their own context (the UI
    /// dispatcher, the investigation workspace); the core itself never touches
    /// a UI object.
    /// </summary>
    public event Action<ExplainedWindow>? Completed;

    /// <param name="shouldExplain">
    /// The automatic-explanation policy: the candidate's presented severity if
    /// it has one, else its strongest detection, at or above
    /// <see cref="ReasoningCoreOptions.MinimumSeverity"/>. Explicit
    /// <see cref="SubmitFirst(ReasoningCandidate)"/> calls bypass it.
    /// </param>
    /// <param name="stillWanted">
    /// Asked once per window as it reaches the front of the queue, off the
    /// gate. A window the answer is <i>no</i> to is dropped rather than
    /// generated: its host closed while it waited, and an explanation nobody
    /// can see is not worth a generation.
    /// </param>
    public ReasoningCore(
        ILlmReasoner? reasoner,
        ReasoningCoreOptions? options = null,
        Func<ReasoningCandidate, bool>? shouldExplain = null,
        Func<ReasoningCandidate, bool>? stillWanted = null)
    {
        _reasoner = reasoner;
        _options = options ?? new ReasoningCoreOptions();
        _shouldExplain = shouldExplain ?? DefaultPolicy;
        _stillWanted = stillWanted ?? (_ => true);
        _worker = Task.Run(() => WorkAsync(_shutdown.Token));
    }

    public bool IsAvailable => _reasoner is not null && _reasoner.IsAvailable;

    /// <summary>
    /// The automatic-escalation threshold, surfaced so a consumer presenting
    /// the queue can say <i>why</i> a window is going unexplained rather than
    /// only that it is.
    /// </summary>
    public DetectionSeverity MinimumSeverity => _options.MinimumSeverity;

    private readonly Func<ReasoningCandidate, bool> _stillWanted;

    private long _skippedGone;

    /// <summary>
    /// True while the generation in flight is the one a <see cref="Withdraw"/>
    /// just cancelled. Lets the worker tell <i>its host closed</i> (settle) from
    /// <i>a more urgent window arrived</i> (requeue): the same cancellation
    /// token answers both.
    /// </summary>
    private bool _withdrawRunning;

    /// <summary>
    /// Windows dropped because their host closed before or during their turn.
    /// </summary>
    public long SkippedGone => Interlocked.Read(ref _skippedGone);

    /// <summary>
    /// Drops every pending window in <paramref name="windowIds"/>, and cancels
    /// the generation in flight if it is one of them.
    /// </summary>
    /// <remarks>
    /// Removed windows raise no completion: their host is gone. The running
    /// one is settled as skipped once its generation stops.
    /// </remarks>
    /// <returns>How many windows were removed.</returns>
    public int Withdraw(IReadOnlySet<string> windowIds)
    {
        ArgumentNullException.ThrowIfNull(windowIds);
        lock (_gate)
        {
            // Matched by WindowId, the same identity Enqueue uses to merge duplicates.
            var removed = _pending.RemoveAll(p => windowIds.Contains(p.Candidate.Window.WindowId));
            // Counted as skipped but not raised as completions, and these removals do not take
            // back their queue signals.
            Interlocked.Add(ref _skippedGone, removed);

            var running = _running;
            if (running is not null && windowIds.Contains(running.Candidate.Window.WindowId))
            {
                var cts = _runningCts;
                // A token already cancelled by preemption is left alone, so the window is requeued
                // rather than settled as skipped and removed is not raised for it.
                if (cts is not null && !cts.IsCancellationRequested)
                {
                    _withdrawRunning = true;
                    cts.Cancel();
                    // Counted as removed now, though it is settled only when the worker observes
                    // the cancel.
                    removed++;
                }
            }

            return removed;
        }
    }

    /// <summary>
    /// Reads and clears the record that the running generation was cancelled
    /// for its host closing rather than for more urgent work, so the two
    /// cancel paths settle their windows differently.
    /// </summary>
    private bool TakeWithdrawn()
    {
        lock (_gate)
        {
            var withdrawn = _withdrawRunning;
            _withdrawRunning = false;
            return withdrawn;
        }
    }

    /// <summary>
    /// Closes a running window's ledger exactly once.
    /// </summary>
    /// <remarks>
    /// <c>_inFlight</c> and <c>_running</c> describe one state. Every generation
    /// ends through this or <see cref="ReturnToQueue"/>, and the worker's own
    /// decrement runs only when neither did.
    /// </remarks>
    private void Settle(ref long outcome)
    {
        lock (_gate)
        {
            // The outcome counter and the _inFlight decrement change under one gate hold, so Stats
            // never sees a window counted both as in flight and as finished.
            Interlocked.Increment(ref outcome);
            Interlocked.Decrement(ref _inFlight);
            _runSettled = true;
        }
    }

    /// <summary>
    /// Puts the running window back in the queue, because a more urgent one
    /// arrived or shutdown interrupted it. Decrements the same ledger
    /// <see cref="Settle"/> closes, so a requeue nets to no change in
    /// <c>_inFlight</c>.
    /// </summary>
    private void ReturnToQueue(Pending pending)
    {
        lock (_gate)
        {
            _pending.Add(pending);
            // No outcome counter moves: the window is back in _pending, so the owed total in Stats
            // is unchanged.
            Interlocked.Decrement(ref _inFlight);
            _runSettled = true;
        }
    }

    private bool _runSettled;

    public ReasoningCoreStats Stats
    {
        get
        {
            // Counters read under the gate too: the ledger is only coherent if its
            // reads are taken together.
            lock (_gate)
            {
                return new ReasoningCoreStats(
                    Interlocked.Read(ref _submitted),
                    Interlocked.Read(ref _explained),
                    Interlocked.Read(ref _contractBroken),
                    Interlocked.Read(ref _failed),
                    Interlocked.Read(ref _notEscalated),
                    Interlocked.Read(ref _modelUnavailable),
                    Interlocked.Read(ref _droppedUnderLoad),
                    // Queued plus the one running: a submit this core accepted whose
                    // completion has not landed is not yet "unexplained", it is still
                    // owed one.
                    _pending.Count + Interlocked.Read(ref _inFlight),
                    Interlocked.Read(ref _skippedGone),
                    Interlocked.Read(ref _inFlight));
            }
        }
    }

    /// <summary>
    /// Automatic submission: the core's own policy decides, and a candidate
    /// below the threshold resolves immediately as
    /// <see cref="ExplanationOutcome.NotEscalated"/> without a model being
    /// touched.
    /// </summary>
    public void Submit(ReasoningCandidate candidate) => Enqueue(candidate, requested: false);

    /// <summary>
    /// Automatic submission at an explicit priority, for consumers that know
    /// more than severity does. The policy still applies: rank orders windows
    /// of equal severity, not whether the threshold was met.
    /// </summary>
    public void Submit(ReasoningCandidate candidate, int rank) =>
        Enqueue(candidate, requested: false, rank);

    /// <summary>
    /// An explicit operator request: always explained, and served ahead of
    /// the automatic work queued. Never dropped, never evicted.
    /// </summary>
    /// <remarks>
    /// A request never cancels a generation already running on another
    /// request, and a second press for a window already queued or running does
    /// not queue it again.
    /// </remarks>
    public void SubmitFirst(ReasoningCandidate candidate) => Enqueue(candidate, requested: true, rank: 100);

    /// <summary>
    /// What the core currently holds and how bad it is, for the UI to show the
    /// operator as <i>queued</i>, in the order it will be explained.
    /// </summary>
    /// <remarks>
    /// Derived under the gate and never including the window being explained:
    /// that one is <see cref="ExplainingNow"/>, and presenting it again here
    /// would invite a double-count a consumer would have to argue with.
    /// </remarks>
    public IReadOnlyList<QueuedWindow> Queue
    {
        get
        {
            lock (_gate)
            {
                // In dequeue order, so the list reads as the order of service.
                return Ordered(_pending)
                    .Select(p => new QueuedWindow(p.Candidate.Window.WindowId, p.Severity, p.Rank, p.Requested, p.Enqueued))
                    .ToList();
            }
        }
    }

    /// <summary>
    /// Requests first, then windows that have waited past
    /// <see cref="AgingThreshold"/>, then severity, then the consumer's rank,
    /// then arrival order.
    /// </summary>
    private static IOrderedEnumerable<Pending> Ordered(IEnumerable<Pending> pending) =>
        pending
            .OrderByDescending(p => p.Requested)
            .ThenByDescending(p => p.Aged)
            .ThenByDescending(p => p.Severity)
            .ThenByDescending(p => p.Rank)
            .ThenBy(p => p.Sequence);

    private void Enqueue(ReasoningCandidate candidate, bool requested, int rank = 0)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Requests skip the policy, so an operator can have a below-threshold window explained.
        if (!requested && !_shouldExplain(candidate))
        {
            lock (_gate)
            {
                Interlocked.Increment(ref _submitted);
                Interlocked.Increment(ref _notEscalated);
            }

            // Raised outside the gate, like every other Completed call, so a subscriber that calls
            // back into the core cannot deadlock on _gate.
            Raise(new ExplainedWindow(candidate,
                ExplanationOutcome.NotEscalated,
                null,
                $"below the {_options.MinimumSeverity} escalation threshold",
                null,
                0,
                0,
                0,
                0,
                0));
            return;
        }

        // Unavailable resolves at once and occupies no queue space: a thousand
        // windows arriving over a flood of a broken model must not grow a
        // thousand-entry queue, and must not force real windows out of it.
        if (!IsAvailable)
        {
            lock (_gate)
            {
                Interlocked.Increment(ref _submitted);
                Interlocked.Increment(ref _modelUnavailable);
            }

            Raise(new ExplainedWindow(candidate,
                ExplanationOutcome.ModelUnavailable,
                null,
                "no usable model is loaded; the rule verdict stands alone",
                null,
                0,
                0,
                0,
                0,
                0));
            return;
        }

        ExplainedWindow? dropped = null;
        var shed = false;

        lock (_gate)
        {
            // Id, not Equals: a consumer may hold a copy of the very window the
            // core received, and a structural comparison would call them
            // different windows and explain one case twice over.
            var existing = _pending.FindIndex(pp => pp.Candidate.Window.WindowId == candidate.Window.WindowId);

            if (existing >= 0)
            {
                // Coalesce. A second submission of the same window must not
                // occupy a second queue slot or cost a second generation. A
                // request also raises a queued automatic submission to a
                // request, so a button can be served at once rather than behind
                // work it asked for later.
                if (requested && !_pending[existing].Requested)
                    _pending[existing] = _pending[existing] with { Requested = true, Candidate = candidate };
                // No _submitted increment and no signal: the merged submission produces no outcome
                // of its own.
                return;
            }

            // The window currently being explained must not be queued again
            // either: without this, pressing the explain button twice ran the
            // model twice, and delivered two completions.
            if (_running?.Candidate.Window.WindowId == candidate.Window.WindowId)
                return;

            Interlocked.Increment(ref _submitted);

            // Rank is clamped to 0..100, so SubmitFirst's 100 is the highest rank an automatic
            // submission can also hold; requests still sort first by the Requested key.
            var pending = new Pending(candidate, requested, ++_sequence, DateTimeOffset.UtcNow, Math.Clamp(rank, 0, 100));

            // Capacity is a memory bound. What gets evicted is what was never
            // asked for: lowest severity, then oldest, and every removal reports
            // <see cref="ExplanationOutcome.DroppedUnderLoad"/>.
            if (_pending.Count >= _options.QueueCapacity)
            {
                // The arrival is a candidate too: an automatic arrival of lower severity than
                // every automatic window already queued is itself the one dropped.
                var evict = _pending
                    .Where(p => !p.Requested)
                    .OrderBy(p => p.Severity)
                    .ThenBy(p => p.Sequence)
                    .FirstOrDefault();
                if (!requested && evict is not null && pending.Severity < evict.Severity)
                {
                    evict = pending;
                    shed = true;
                }

                if (evict is not null)
                {
                    _pending.Remove(evict);
                    Interlocked.Increment(ref _droppedUnderLoad);
                    dropped = new ExplainedWindow(
                        evict.Candidate,
                        ExplanationOutcome.DroppedUnderLoad,
                        null,
                        $"evicted: {_options.QueueCapacity} windows were already waiting, the memory bound",
                        null,
                        0,
                        0,
                        0,
                        0,
                        0);
                }
            }

            if (!shed)
                _pending.Add(pending);

            // Preemption. A higher-severity arrival cancels an automatic
            // generation in flight; the interrupted window goes back to the
            // queue. A requested generation is never interrupted.
            var running = _running;
            // Strictly greater: an equal-severity arrival waits, so a stream of same-severity
            // windows cannot cancel one another in turn. Rank and request status of the arrival
            // play no part here.
            if (!shed && running is not null && !running.Requested && pending.Severity > running.Severity)
            {
                var cts = _runningCts;
                if (cts is not null && !cts.IsCancellationRequested)
                    cts.Cancel();
            }
        }

        if (dropped is not null)
            Raise(dropped);

        // One release per entry added; an eviction does not release, because a slot was freed and
        // refilled.
        if (!shed)
            _signal.Release();
    }

    /// <summary>
    /// Blocks until the queue is empty and nothing is in flight. Bounded by
    /// the caller's token: a hung generation must not hang shutdown, which is
    /// why callers race this against a timeout and fall back to
    /// <see cref="Dispose"/>.
    /// </summary>
    public async Task DrainAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            lock (_gate)
            {
                if (_pending.Count == 0
                    && Interlocked.Read(ref _inFlight) == 0
                    )
                {
                    break;
                }
            }

            // Polling at 25 ms; a cancelled token makes Task.Delay throw, so DrainAsync ends by
            // OperationCanceledException, not by returning.
            await Task.Delay(25, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task WorkAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await _signal.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            Pending? taken;
            lock (_gate)
            {
                // Signals can outnumber entries because Withdraw removes entries without taking
                // their signals back; a spare wake finds the queue empty and waits again.
                if (_pending.Count == 0)
                {
                    continue;
                }

                // Ordered is re-evaluated each take because Aged depends on the current time, so
                // an entry can move ahead while it waits.
                var next = Ordered(_pending).First();
                _pending.Remove(next);
                taken = next;
                // In flight from the moment it leaves the queue until its
                // outcome is written, under the same gate the outcome is.
                Interlocked.Increment(ref _inFlight);
                // Reset at take time because the flag from the previous window would otherwise
                // suppress this window's safety-net decrement.
                _runSettled = false;
                // A withdrawal flag left over from a generation that finished before its cancel
                // was observed must not cause this window to be settled as skipped.
                _withdrawRunning = false;
            }

            var candidate = taken.Candidate;

            // A window whose host closed while it waited is dropped rather
            // than generated.
            bool wanted;
            try
            {
                wanted = _stillWanted(candidate);
            }
            catch (Exception)
            {
                // A failing host check must not stop the core draining its queue.
                wanted = true;
            }

            if (!wanted)
            {
                // Settle also sets _runSettled, so the finally block in the caller is not reached
                // here; continue skips it, and the latch is cleared at the next take.
                Settle(ref _skippedGone);
                continue;
            }

            using var interrupt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // Raised where the window turns into a model call, not where it
            // merely leaves the queue.
            try
            {
                Started?.Invoke(candidate);
            }
            catch (Exception)
            {
                // A subscriber's failure must not stop the core draining its queue.
            }

            lock (_gate)
            {
                _running = taken;
                _runningCts = interrupt;
            }

            // try/finally so a completion whose consumer throws cannot leave
            // _running pointing at a finished window.
            try
            {
                await ExplainOneAsync(candidate, interrupt.Token, cancellationToken, taken).ConfigureAwait(false);
                continue;
            }
            finally
            {
                lock (_gate)
                {
                    _running = null;
                    _runningCts = null;

                    // Ambient safety net for the paths ExplainOneAsync does not
                    // reach: any throw escaping it (a synchronous
                    // ObjectDisposedException from a disposed reasoner, say)
                    // would otherwise leak the count here. After a Settle the
                    // same decrement would double-count, hence the latch Settle
                    // sets.
                    if (!_runSettled)
                        Interlocked.Decrement(ref _inFlight);

                    _runSettled = false;
                }
            }
        }
    }

    private async Task ExplainOneAsync(
        ReasoningCandidate candidate,
        CancellationToken interrupt,
        CancellationToken shutdown, Pending running)
    {
        // Interruption and shutdown are different causes but the generator
        // reports both identically, so the verdict comes from the tokens.
        if (_reasoner is null || !_reasoner.IsAvailable)
        {
            // The candidate never reached the model, and the outcome names the
            // reason.
            Settle(ref _modelUnavailable);

            Raise(new ExplainedWindow(candidate,
                ExplanationOutcome.ModelUnavailable,
                null,
                "the model became unavailable while this window was queued",
                null,
                0,
                0,
                0,
                0,
                0));
            return;
        }

        Explanation generation;
        try
        {
            generation = await _reasoner
                .ExplainAsync(candidate.Window, candidate.MatchedSequences, interrupt)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!shutdown.IsCancellationRequested && interrupt.IsCancellationRequested)
        {
            // The host closed while this generation ran: withdraw what it made
            // and say nothing. Settled as skipped, distinct from a preemption:
            // a preemption requeues because the window is still wanted, this
            // one is wanted by no one.
            if (TakeWithdrawn())
            {
                Settle(ref _skippedGone);
                return;
            }

            // A live preemption, not a withdrawal: the window goes back to the
            // queue it came from.
            Requeue(running);
            return;
        }
        catch (OperationCanceledException) when (interrupt.IsCancellationRequested)
        {
            // Shutdown. The window goes back to the queue, the program is
            // ending anyway, and no outcome is invented for it: a partial
            // explanation is not an outcome.
            ReturnForShutdown(candidate);
            return;
        }
        catch (Exception e)
        {
            // One window's failure is an outcome, never a stalled line.
            Settle(ref _failed);

            Raise(new ExplainedWindow(candidate,
                ExplanationOutcome.Failed,
                null,
                e.GetType().Name + ": " + e.Message,
                null,
                0,
                0,
                0,
                0,
                0));
            return;
        }

        // A generation that completed after its interrupt fired is still a
        // withdrawal or a preemption, and is settled as one.
        if (interrupt.IsCancellationRequested && !shutdown.IsCancellationRequested)
        {
            if (TakeWithdrawn())
            {
                Settle(ref _skippedGone);
                return;
            }

            Requeue(running);
            return;
        }

        if (shutdown.IsCancellationRequested)
        {
            ReturnForShutdown(candidate);
            return;
        }

        if (!generation.Result.Ok)
        {
            Settle(ref _contractBroken);

            Raise(new ExplainedWindow(candidate,
                ExplanationOutcome.ContractBroken,
                null,
                $"{generation.Result.Failure}: {generation.Result.Detail}",
                generation.Elapsed,
                0,
                0,
                0,
                0,
                0));
            return;
        }

        Settle(ref _explained);

        Raise(new ExplainedWindow(
            candidate,
            ExplanationOutcome.Explained,
            generation.Result.Verdict,
            null,
            generation.Elapsed,
            // The bounded view as it stood: a truncated case must read as a
            // truncated prompt, not as the whole picture.
            generation.PromptTokens, generation.EventsShown, generation.EventsTotal, generation.MatchedShown, generation.MatchedTotal));
    }

    /// <summary>
    /// Returns a preempted window to the queue with its original place in
    /// line, and announces the preemption.
    /// </summary>
    private void Requeue(Pending running)
    {
        // The same Pending record goes back, keeping its Sequence, Enqueued time and Requested
        // flag, so it keeps its place in line and its aging clock.
        ReturnToQueue(running);
        Interlocked.Increment(ref _preempted);
        try
        {
            Preempted?.Invoke(running.Candidate);
        }
        catch (Exception)
        {
            // A subscriber's failure must not stop the core draining its queue.
        }
        // The worker consumes one signal per take; the requeued entry needs its own release or it
        // waits for the next arrival.
        _signal.Release();
    }

    /// <summary>Returns a window that shutdown interrupted to the queue as an
    /// automatic entry at the back of the line, silently: the attempt ends
    /// here, in no outcome.</summary>
    private void ReturnForShutdown(ReasoningCandidate candidate)
    {
        lock (_gate)
        {
            // Called while already holding _gate; ReturnToQueue takes the same lock again, which
            // Lock permits on the same thread. ++_sequence also needs the gate.
            ReturnToQueue(new Pending(candidate, false, ++_sequence, DateTimeOffset.UtcNow, 0));
        }
    }

    private bool DefaultPolicy(ReasoningCandidate candidate)
    {
        var severity = candidate.PresentedSeverity
            ?? (candidate.Detections.Count == 0
                ? DetectionSeverity.Informational
                : candidate.Detections.Max(d => d.Severity));

        return severity >= _options.MinimumSeverity;
    }

    private void Raise(ExplainedWindow result)
    {
        try
        {
            Completed?.Invoke(result);
        }
        catch (Exception)
        {
            // A subscriber's failure must not stop the core draining its queue.
        }
    }

    /// <summary>Stops the background consumer. Does not wait for an in-flight
    /// generation: that is what <see cref="DrainAsync"/> is raced against and
    /// the detached task is the escape hatch.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Not synchronized with Enqueue: a submit racing Dispose can pass the disposed check and
        // then release a disposed semaphore.
        _disposed = true;
        _shutdown.Cancel();

        try
        {
            // Bounded wait; a generation that ignores its token leaves the worker running after
            // the semaphore and token source below are disposed.
            _worker.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
            // Cancelled or faulted during shutdown; nothing to recover.
        }

        _shutdown.Dispose();
        _signal.Dispose();
    }

    /// <summary>What the core is holding, by window, at one instant.</summary>
    public sealed record QueuedWindow(
        string WindowId,
        DetectionSeverity Severity,
        int Rank,
        bool Requested,
        DateTimeOffset Enqueued);
}
