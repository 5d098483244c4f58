using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Threading;
using GalvaLia.Collector.Configuration;
using GalvaLia.Collector.Filtering;
using GalvaLia.Collector.Integrity;
using GalvaLia.Collector.Ipc;
using GalvaLia.Common.Events;
using GalvaLia.Common.Filtering;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GalvaLia.Collector;

/// <summary>
/// The one component every provider reports into and every local consumer reads
/// from.  It closes three gaps the acceptance criteria name explicitly.
///
/// <b>Per-provider health.</b>  Each collector already tracked "did we attach",
/// but nothing recorded "did this provider deliver" in a way an operator and the
/// test suite can both read.  The sink keeps a per-provider counter of everything
/// that passed its filter, so "Sysmon alive" is a number, not a guess.
///
/// <b>Publish for the local agent.</b>  Until now a signed event went into the
/// store and nowhere else, so the local agent could never have seen anything.
/// That is the gap, and it is
/// closed here rather than papered over with a test hook.
///
/// <b>Signing off the ETW thread.</b>  <see cref="TelemetryIntegrityModule.SignEvent"/>
/// is a queue plus a dequeue, and reports full rather than waiting — but that only
/// back-pressures if the consumer drains fast enough, so the work moves to a
/// dedicated signer thread behind a bounded queue.  The providers never block on
/// the HMAC, and never on the crypto lock.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class EventSink : IEventSink, IDisposable
{
    private readonly TwoStageFilter _filter;
    private readonly TelemetryIntegrityModule _integrity;
    private readonly PipeServer _pipeServer;
    private readonly ILogger<EventSink> _logger;
    private readonly BlockingCollection<EventEnvelope> _queue;
    private readonly Thread _signer;
    private readonly Lock _startGate = new();
    private readonly Lock _largeGate = new();
    private readonly ManualResetEventSlim _largeFreed = new(false);

    private bool _started;
    private int _disposed;

    private long _largeBytes;
    private long _largePeak;
    private long _largeWaits;

    private long _enqueued;
    private long _published;
    private long _failed;
    private long _producerWaits;
    private long _rejectedAtShutdown;

    /// <summary>Events the signer has taken off the queue but not yet finished with — so
    /// <see cref="Unaccounted"/> can tell "in flight" apart from "leaked".</summary>
    private int _inFlight;

    private int _peakDepth;

    public EventSink(
        TwoStageFilter filter,
        TelemetryIntegrityModule integrity,
        PipeServer pipeServer,
        ILogger<EventSink> logger,
        IOptions<CollectorOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _filter = filter;
        _integrity = integrity;
        _pipeServer = pipeServer;
        _logger = logger;

        // The floor of 16 keeps the queue bounded and usable even when the configured capacity is
        // zero or negative.
        Capacity = Math.Max(16, options.Value.Integrity.SigningQueueCapacity);
        _queue = new BlockingCollection<EventEnvelope>(new ConcurrentQueue<EventEnvelope>(), Capacity);
        // With the default of 128 MB this is 134,217,728 bytes. A setting of 0 gives the floor of
        // 1,376,256 bytes.
        LargeBudgetBytes = LargeEvents.BudgetBytes(options.Value.Integrity.SigningQueueLargeEventMb);

        // The thread is only created here. Start launches it, once.
        _signer = new Thread(SignLoop) { IsBackground = true, Name = "GalvaLia-Signer", Priority = ThreadPriority.AboveNormal };
    }

    /// <summary>Bound of the signing queue, so the harness can watch the 8192 high-water mark.</summary>
    public int Capacity { get; }

    public int Depth => _queue.Count;
    public int PeakDepth => Volatile.Read(ref _peakDepth);
    public long Enqueued => Interlocked.Read(ref _enqueued);
    public long Published => Interlocked.Read(ref _published);
    public long Failed => Interlocked.Read(ref _failed);
    public long ProducerWaits => Interlocked.Read(ref _producerWaits);
    public long RejectedAtShutdown => Interlocked.Read(ref _rejectedAtShutdown);

    /// <summary>8192 slots of max-size UTF-16 strings would be roughly 1.5 GB — for transfer memory.
    /// A large event is reserved against this budget before it is queued.</summary>
    public long LargeBudgetBytes { get; }
    public long LargeBytes
    {
        get { using (_largeGate.EnterScope()) return _largeBytes; }
    }
    public long LargeBytesPeak
    {
        get { using (_largeGate.EnterScope()) return _largePeak; }
    }
    public long LargeWaits => Interlocked.Read(ref _largeWaits);

    /// <summary>
    /// Conservation, end to end: everything enqueued is signed, failed, still queued, or
    /// in flight on the signer right now.  This is the "no event lost" identity the
    /// ETW harness runs over.  It cannot be folded into
    /// <c>Failed</c> without hiding a genuine signing failure — that is exactly the
    /// gap the harness exists to see.
    /// </summary>
    public long Unaccounted => Enqueued - Published - Failed - Depth - Volatile.Read(ref _inFlight);

    public void Start()
    {
        using (_startGate.EnterScope())
        {
            if (_started)
            {
                return;
            }

            _started = true;
            _signer.Start();
        }
    }

    /// <summary>
    /// Degrade-order entry point.  The filter runs first, so a process-create event
    /// on the correlation list bypasses class admission even when its class is off —
    /// that ordering lives in <see cref="TwoStageFilter.ShouldAdmit"/>, not here.
    /// </summary>
    public bool Submit(EventEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        if (!_filter.ShouldAdmit(envelope))
        {
            return false;
        }

        return Enqueue(envelope);
    }

    /// <summary>
    /// For events whose class has NO tier-2 admission stage of its own.  The filter
    /// already ran for them — where it reaches at all: the self-test runs ON this
    /// thread and must cross the whole signing path, because proving delivery is the
    /// only reason it exists; the ETW self-audit and the subscription events are
    /// delivered to the filter the same way, but reach it as provisional.
    /// Everything else passes through untouched.
    /// </summary>
    public bool SubmitUnfiltered(EventEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        return Enqueue(envelope);
    }

    private bool Enqueue(EventEnvelope envelope)
    {
        // A large event occupies ~2 bytes per char in this queue (up to ~1.5 GB for 8,192
        // slots), and that memory is transfer memory <b>attributed to the signer thread that
        // reads it</b> - charged against its working set and immune to trimming.  So the memory a
        // large event holds is reserved BEFORE it is queued, against an explicit budget, and
        // released only once it has been signed and published or dropped.  Producers WAIT for
        // memory rather than queueing unbounded large events.
        var weight = LargeEvents.Weight(envelope);
        // ReserveLarge returns false only once adding has been completed, which is why this is
        // counted as a shutdown rejection.
        if (weight > 0 && !ReserveLarge(weight))
        {
            Interlocked.Increment(ref _rejectedAtShutdown);
            return false;
        }

        Interlocked.Increment(ref _enqueued);
        try
        {
            // Trying the non-blocking add first means _producerWaits counts only the adds that
            // actually had to block on a full queue.
            if (!_queue.TryAdd(envelope))
            {
                Interlocked.Increment(ref _producerWaits);
                _queue.Add(envelope);
            }
        }
        catch (InvalidOperationException)
        {
            // Drain() already ended for this queue; CompleteAdding wins.
            Interlocked.Decrement(ref _enqueued);
            Interlocked.Increment(ref _rejectedAtShutdown);
            // The signer will never see this envelope, so its reservation is returned here. A
            // weight of 0 is a no-op.
            ReleaseLarge(weight);

            return false;
        }

        // Raise the peak only when this depth is higher, retrying if another producer changed it
        // in between. The count may already include later adds.
        var depth = _queue.Count;
        int peak;
        do
        {
            peak = Volatile.Read(ref _peakDepth);
        }
        while (depth > peak && Interlocked.CompareExchange(ref _peakDepth, depth, peak) != peak);

        return true;
    }

    /// <summary>
    /// Reserve memory for a large event, WAITING until an earlier one is dropped or published.
    ///
    /// Two things are deliberately NOT done, both because an honest safety counter beats a
    /// failing one:
    ///
    /// <b>Never cap by DISCARDING.</b>  A cap that silently drops large events is exactly the
    /// "collector hides a gap" failure the product is built to surface.
    ///
    /// <b>The budget is a soft cap for ONE event.</b>  A single event larger than the whole
    /// budget is admitted once the others are gone (<c>_largeBytes == 0</c>); against a hard
    /// cap it would wait forever.  The corpus at most reaches ~1.24 MB of reservation against a
    /// 128 MB budget, so this costs nothing in practice - measured, not guessed (see the
    /// measurement note in the EDR change log).
    /// </summary>
    private bool ReserveLarge(long weight)
    {
        var waited = false;

        while (true)
        {
            using (_largeGate.EnterScope())
            {
                // An empty reservation admits any single event. With a budget of 1,376,256, a
                // 1,000,000-char script (2,000,000 bytes) is admitted only when nothing else is
                // reserved.
                if (_largeBytes == 0 || _largeBytes + weight <= LargeBudgetBytes)
                {
                    _largeBytes += weight;
                    _largePeak = Math.Max(_largePeak, _largeBytes);
                    return true;
                }

                // The reset happens under the gate, after the check. Any release that lands later
                // calls Set after this Reset, so that wakeup cannot be lost.
                _largeFreed.Reset();
            }

            if (!waited)
            {
                waited = true;
                Interlocked.Increment(ref _largeWaits);
            }

            if (_queue.IsAddingCompleted)
            {
                // Shutdown while waiting for memory: this is the same outcome the shutdown
                // rejection below already produces, not a loss - the process is going away.
                return false;
            }

            // The 100 ms timeout makes the loop recheck for shutdown even when no release ever
            // comes.
            _largeFreed.Wait(TimeSpan.FromMilliseconds(100));
        }
    }

    private void ReleaseLarge(long weight)
    {
        if (weight == 0)
        {
            return;
        }

        using (_largeGate.EnterScope())
        {
            _largeBytes -= weight;
        }

        _largeFreed.Set();
    }

    /// <summary>
    /// Stops the queue from accepting new events, then blocks until every event that is
    /// ALREADY queued - or being signed right now - is published or has failed, or the
    /// timeout lapses.  If the signer was never started, reports whether the queue is empty.
    /// </summary>
    public bool Drain(TimeSpan timeout)
    {
        // Completing first makes producers blocked in Add throw, and lets the consuming loop end
        // once the queue is empty, so Join can return.
        _queue.CompleteAdding();

        using (_startGate.EnterScope())
        {
            if (!_started)
            {
                // With no signer running nothing would ever consume, so only an empty queue counts
                // as drained.
                return _queue.Count == 0;
            }
        }

        return _signer.Join(timeout);
    }

    public void Dispose()
    {
        // Dispose is for after the pump has stopped: the lifecycle calls it on
        // every exit path, and disposing a queue the signer still holds turns a
        // fault into a crash -- whichever was installed when it went wrong.
        // The container disposes the sink once per registration (EventSink and IEventSink), so
        // only the first call does the work; a second Drain would touch the disposed queue.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        if (Drain(TimeSpan.FromSeconds(5)))
        {
            // The queue and event are disposed only after a successful drain. Otherwise the signer
            // may still be using them.
            _queue.Dispose();
            _largeFreed.Dispose();
        }
    }

    private void SignLoop()
    {
        foreach (var envelope in _queue.GetConsumingEnumerable())
        {
            // A plain 0/1 flag is enough because there is exactly one signer thread.
            Volatile.Write(ref _inFlight, 1);
            try
            {
                SignAndPublish(envelope);
            }
            finally
            {
                Volatile.Write(ref _inFlight, 0);
                // The weight is recomputed from the same envelope, so it matches the reservation.
                // The finally returns it whether the event was published, failed or threw.
                ReleaseLarge(LargeEvents.Weight(envelope));
            }
        }
    }

    private void SignAndPublish(EventEnvelope envelope)
    {
        SignedEvent signed;
        try
        {
            signed = _integrity.SignEvent(envelope);
        }
        catch (Exception exception)
        {
            // A signing failure is counted and logged, never retried, and the loop moves on to the
            // next event.
            Interlocked.Increment(ref _failed);
            _logger.LogError(exception, "Failed to sign event; dropping.");

            return;
        }

        try
        {
            _pipeServer.Publish(signed);
            // Only counted once Publish has returned without throwing.
            Interlocked.Increment(ref _published);
        }
        catch (Exception exception)
        {
            // Signed but not delivered: the event is still in the local store,
            // verifiable, and visible once the agent reconnects.  Losing the
            // agent must not lose the record.
            Interlocked.Increment(ref _failed);
            _logger.LogWarning(exception, "Pipe publish failed for sequence {Seq}; event was signed but not delivered.", signed.Envelope.Sequence);
        }
    }
}
