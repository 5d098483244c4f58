/*
 * Fans each published event out to the connected sessions under one lock, _gate, which also covers
 * the backlog. Publishing, session removal and backlog changes therefore never interleave. The
 * accept loop takes a slot from a semaphore sized to maxClients before it creates each pipe
 * instance. A failed accept gives the slot back at once, and a started session gives it back
 * through OnSessionClosed. Attach moves the whole backlog into the new session and adds that
 * session inside the same lock, so no published event can land between the backlog and the live
 * stream.
 */
using System.IO.Pipes;
using System.Runtime.Versioning;
using GalvaLia.Common.Events;
using GalvaLia.Common.Logging;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Collector.Ipc;

/// <summary>
/// Serves signed events on a named pipe (4-byte big-endian length + canonical SignedEvent JSON,
/// <see cref="GalvaLia.Common.Ipc.FrameWriter"/>) to up to <c>maxClients</c> readers, each through
/// its own <see cref="PipeServerSession"/>. While no client is connected, events are held in a
/// bounded backlog and written to the next client ahead of live events. A client whose queue or
/// large-event budget is full is reset: its unsent events are kept in the backlog for its
/// reconnection as far as the backlog allows.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PipeServer : IAsyncDisposable
{
    /// <summary>
    /// This is the output buffer size given to each pipe instance; the input buffer is zero because
    /// the pipe only writes.
    /// </summary>
    private const int OutBufferBytes = 64 * 1024;

    private readonly string _pipeName;
    private readonly int _maxClients;
    private readonly int _queueDepth;
    private readonly ILogger _logger;
    private readonly int _backlogCapacity;
    private readonly long _clientLargeBudget;
    /// <summary>
    /// The backlog's own large-event byte cap, converted from MB. The per-client budget is passed
    /// to each session exactly as given.
    /// </summary>
    private readonly long _backlogLargeBudget;

    /// <summary>
    /// _gate guards _sessions, _backlog, _backlogLargeBytes, _discardedSinceDelivery and _nextId.
    /// The counters updated with Interlocked are read without it.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly List<PipeServerSession> _sessions = [];
    private readonly Queue<SignedEvent> _backlog = new();
    private readonly SemaphoreSlim _slots;
    private readonly CancellationTokenSource _cts = new();
    private Task? _acceptLoop;
    private int _nextId;
    private int _disposed;

    private long _backlogLargeBytes;
    /// <summary>
    /// This counts events discarded by or refused from the backlog since it was last handed to a
    /// client. Attach reports it and resets it to zero.
    /// </summary>
    private long _discardedSinceDelivery;
    private long _resetsForQueue, _resetsForBytes, _resetSalvaged, _resetDropped;
    private long _backlogDiscarded, _backlogDiscardedForBytes;

    public PipeServer(string pipeName, int maxClients, int queueDepth, ILogger logger,
        int backlogCapacity, long clientLargeBudgetBytes, int backlogLargeEventMb)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        _pipeName = pipeName;
        // At least one client slot and one queue entry always exist. A negative backlog capacity
        // becomes 0, and HoldLocked then discards every event it is given.
        _maxClients = Math.Max(1, maxClients);
        _queueDepth = Math.Max(1, queueDepth);
        _logger = logger;
        _backlogCapacity = Math.Max(0, backlogCapacity);
        _clientLargeBudget = clientLargeBudgetBytes;
        _backlogLargeBudget = LargeEvents.BudgetBytes(backlogLargeEventMb);
        _slots = new SemaphoreSlim(_maxClients, _maxClients);
    }

    public int ActiveSessionCount { get { using (_gate.EnterScope()) return _sessions.Count; } }
    public long ResetsForQueue => Interlocked.Read(ref _resetsForQueue);
    public long ResetsForBytes => Interlocked.Read(ref _resetsForBytes);
    public long ResetSalvaged => Interlocked.Read(ref _resetSalvaged);
    public long ResetDropped => Interlocked.Read(ref _resetDropped);
    public long BacklogDiscarded => Interlocked.Read(ref _backlogDiscarded);
    public long BacklogDiscardedForBytes => Interlocked.Read(ref _backlogDiscardedForBytes);
    public int BacklogHeld { get { using (_gate.EnterScope()) return _backlog.Count; } }
    public long BacklogLargeBytes { get { using (_gate.EnterScope()) return _backlogLargeBytes; } }
    public long ClientLargeBytes { get { using (_gate.EnterScope()) return _sessions.Sum(s => s.LargeBytes); } }

    public void Start()
    {
        using (_gate.EnterScope())
        {
            // A second call returns here without starting another loop or logging again.
            if (_acceptLoop is not null) return;
            _acceptLoop = Task.Run(AcceptLoopAsync);
        }
        _logger.PipeServerListening(_pipeName);
    }

    /// <summary>Hands one signed event to every connected client, or to the backlog when none takes it.</summary>
    public void Publish(SignedEvent signed)
    {
        ArgumentNullException.ThrowIfNull(signed);
        using (_gate.EnterScope())
        {
            bool taken = false;
            // The loop iterates over a copy because a reset removes the session from _sessions
            // mid-loop.
            foreach (var session in _sessions.ToArray())
            {
                var result = session.TryEnqueue(signed);
                // A Closed session neither takes the event nor triggers a reset.
                if (result == EnqueueResult.Queued) { taken = true; continue; }
                if (result == EnqueueResult.Closed) continue;

                // The client cannot keep up: reset it and keep what it had not been sent.
                Interlocked.Increment(ref result == EnqueueResult.QueueFull ? ref _resetsForQueue : ref _resetsForBytes);
                _sessions.Remove(session);
                var unsent = session.CancelAndDrain();
                // The current event joins the salvaged events only if no earlier session took it,
                // and taken is then set so it is not held a second time after the loop.
                if (!taken) unsent.Add(signed);
                taken = true;
                // Example: 10 unsent events with a capacity of 4 are counted as 4 salvaged and 6
                // dropped. HoldLocked's trimming of the backlog, including drops for bytes, is
                // counted separately in its own counters.
                int kept = Math.Min(unsent.Count, _backlogCapacity);
                foreach (var ev in unsent) HoldLocked(ev);
                Interlocked.Add(ref _resetSalvaged, kept);
                Interlocked.Add(ref _resetDropped, unsent.Count - kept);
            }
            if (!taken) HoldLocked(signed);
        }
    }

    /// <summary>
    /// Must be called with _gate held. It appends at the tail, then trims from the head, first down
    /// to the event count and then down to the byte budget. The byte trim always leaves at least
    /// one event, so a single event heavier than the whole budget is still held. Example: with
    /// capacity 3 holding A, B, C, holding D drops A.
    /// </summary>
    private void HoldLocked(SignedEvent signed)
    {
        // A capacity of 0 means there is no backlog: the event is counted as discarded and never
        // stored.
        if (_backlogCapacity == 0)
        {
            Interlocked.Increment(ref _backlogDiscarded);
            _discardedSinceDelivery++;
            return;
        }
        _backlog.Enqueue(signed);
        _backlogLargeBytes += LargeEvents.Weight(signed.Envelope);
        while (_backlog.Count > _backlogCapacity)
        {
            DropOldestLocked();
            Interlocked.Increment(ref _backlogDiscarded);
        }
        while (_backlogLargeBytes > _backlogLargeBudget && _backlog.Count > 1)
        {
            DropOldestLocked();
            Interlocked.Increment(ref _backlogDiscardedForBytes);
        }
    }

    private void DropOldestLocked()
    {
        // Subtracting the removed event's weight keeps _backlogLargeBytes equal to the total
        // weight of the events still held.
        _backlogLargeBytes -= LargeEvents.Weight(_backlog.Dequeue().Envelope);
        _discardedSinceDelivery++;
    }

    private async Task AcceptLoopAsync()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            // The slot is taken before the pipe instance exists, so pending accepts and live
            // sessions together never exceed _maxClients.
            try { await _slots.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            NamedPipeServerStream? pipe = null;
            try
            {
                // The server instance is outbound-only and byte-mode, and allows up to _maxClients
                // instances.
                pipe = new NamedPipeServerStream(_pipeName, PipeDirection.Out, _maxClients,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, OutBufferBytes);
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                Attach(pipe);
            }
            catch (Exception ex)
            {
                // On any accept failure the pipe and its slot are released. Outside shutdown the
                // error is logged and the loop pauses one second before retrying.
                pipe?.Dispose();
                _slots.Release();
                if (ct.IsCancellationRequested) return;
                _logger.PipeSessionError($"accept: {ex.GetType().Name}: {ex.Message}");
                try { await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    private void Attach(NamedPipeServerStream pipe)
    {
        SignedEvent[] held;
        long discarded;
        int count;
        using (_gate.EnterScope())
        {
            // Session ids increase with each connection, starting at 1.
            var session = new PipeServerSession(++_nextId, pipe, _queueDepth, _clientLargeBudget, _logger, OnSessionClosed);
            // The backlog moves to the session, so its byte total and the discard count restart
            // from zero.
            held = _backlog.ToArray();
            _backlog.Clear();
            _backlogLargeBytes = 0;
            discarded = _discardedSinceDelivery;
            _discardedSinceDelivery = 0;
            // The held events go out ahead of anything published after this point.
            session.SetPreamble(held);
            _sessions.Add(session);
            // The session is started while _gate is held, before any later Publish can reach it.
            session.Start();
            count = _sessions.Count;
        }
        _logger.PipeClientConnected(count);
        if (held.Length > 0)
            _logger.PipeBacklogDelivered(held.Length, held[0].Envelope.Timestamp.ToString("O"), discarded);
    }

    private void OnSessionClosed(PipeServerSession session)
    {
        int count;
        using (_gate.EnterScope())
        {
            // A session that Publish already reset is no longer in the list, and Remove simply
            // returns false.
            _sessions.Remove(session);
            count = _sessions.Count;
        }
        // Every started session ends here exactly once, so its slot is returned once.
        try { _slots.Release(); } catch (ObjectDisposedException) { }
        _logger.PipeClientDisconnected(count);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first DisposeAsync call proceeds.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cts.Cancel();
        // The method waits for the accept loop to end before taking the session snapshot, so no
        // session can be attached after the snapshot.
        if (_acceptLoop is not null)
            await _acceptLoop.ConfigureAwait(false);
        PipeServerSession[] sessions;
        using (_gate.EnterScope()) sessions = _sessions.ToArray();
        foreach (var session in sessions) session.Cancel();
        // Sessions get at most two seconds to exit; any still running after that are not awaited
        // further.
        await Task.WhenAny(Task.WhenAll(sessions.Select(s => s.WaitForExitAsync())),
            Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false);
        _cts.Dispose();
    }
}
