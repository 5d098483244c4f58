using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Threading.Channels;
using GalvaLia.Common.Events;
using GalvaLia.Common.Ipc;
using GalvaLia.Common.Logging;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Collector.Ipc;

/// <summary>
/// One connected agent: its own queue and write pump, and its own
/// byte-weighted budget for large events. The queue is bounded in slots,
/// the large-event budget in bytes.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class PipeServerSession : IDisposable
{
    private readonly NamedPipeServerStream _pipe;
    private readonly Channel<SignedEvent> _queue;
    private readonly ILogger _logger;
    private readonly Action<PipeServerSession> _onClosed;
    // Byte weight of the large events currently waiting for this session's
    // write loop. Updated with Interlocked, because producers, the write
    // loop and CancelAndDrain all adjust it from different threads.
    private long _largeBytes;
    private readonly long _largeBudget;

    private readonly CancellationTokenSource _cts = new();
    private Task? _writer;
    private int _disposed;

    // Events the server re-adopted from a previous connection. Written
    // out ahead of anything a live producer has queued ~ see
    // SetPreamble.
    private SignedEvent[] _preamble = [];
    // How many preamble events the write loop has written so far.
    private int _preambleSent;

    public PipeServerSession(int id, NamedPipeServerStream pipe, int queueDepth, long largeBudgetBytes,
        ILogger logger, Action<PipeServerSession> onClosed)
    {
        Id = id;
        _largeBudget = largeBudgetBytes;
        _pipe = pipe;
        _logger = logger;
        _onClosed = onClosed;
        // Wait mode: a full queue refuses the new event on TryWrite instead
        // of silently dropping an older one, so the caller learns of it.
        _queue = Channel.CreateBounded<SignedEvent>(new BoundedChannelOptions(queueDepth)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false,
        });
    }

    public int Id { get; }
    /// <summary>
    /// Read atomically, since producers, the write loop and CancelAndDrain change the counter from
    /// other threads.
    /// </summary>
    public long LargeBytes => Interlocked.Read(ref _largeBytes);

    /// <summary>
    /// Enqueues from the producer side — never blocks, so one stuck agent
    /// cannot stall its producers. Returns the reason for a non-queued
    /// result so the server can log and drop explicitly. A 'false'-only API
    /// would make every backpressure bug look like a lost event.
    /// </summary>
    public EnqueueResult TryEnqueue(SignedEvent ev)
    {
        if (_cts.IsCancellationRequested)
        {
            return EnqueueResult.Closed;
        }
        // Weight 0 marks an ordinary event; such an event never touches the byte budget and is
        // limited only by the queue's slot count.
        long w = LargeEvents.Weight(ev.Envelope);
        // A large event is always admitted while no other large event is
        // waiting: without that, a budget smaller than any single result
        // would drop every large event for as long as the process ran.
        if (w > 0 && Interlocked.Read(ref _largeBytes) > 0 && Interlocked.Read(ref _largeBytes) + w > _largeBudget)
        {
            return EnqueueResult.OverByteBudget;
        }
        // Reserve the weight before writing so the write loop, which may dequeue at once, never
        // subtracts bytes that were not yet added.
        Interlocked.Add(ref _largeBytes, w);
        if (!_queue.Writer.TryWrite(ev))
        {
            // Undo the reservation; otherwise a refused event would keep counting against the
            // budget for good.
            Interlocked.Add(ref _largeBytes, -w);
            return EnqueueResult.QueueFull;
        }
        return EnqueueResult.Queued;
    }

    /// <summary>
    /// The events the server buffered while no agent was connected. Held
    /// apart from the queue so the write loop can send all of them before
    /// anything a live producer enqueues.
    /// </summary>
    public void SetPreamble(SignedEvent[] events) => _preamble = events;

    /// <summary>
    /// Call SetPreamble before Start, because the write loop reads the preamble once at its start
    /// and clears it after the flush.
    /// </summary>
    public void Start() => _writer = Task.Run(WriteLoopAsync);

    public void Cancel()
    {
        // Cancel first so a TryEnqueue racing with shutdown reports Closed instead of queueing
        // into a dying session.
        _cts.Cancel();
        _queue.Writer.TryComplete();
        // Disconnect throws if the pipe is already broken or disposed; either way the session is
        // ending, so the error is ignored.
        try { _pipe.Disconnect(); } catch { /* already gone */ }
    }

    /// <summary>
    /// Cancels the session and returns the events still waiting in its
    /// preamble and queue. An event the write loop had already written to the agent is
    /// not among them.
    /// </summary>
    public List<SignedEvent> CancelAndDrain()
    {
        Cancel();
        List<SignedEvent> drained = [];
        SignedEvent[] held = _preamble;
        for (int i = Volatile.Read(ref _preambleSent); i < held.Length; i++)
        {
            drained.Add(held[i]);
        }
        // The write loop may still be taking items concurrently, so an event is drained here or
        // written there, never both.
        while (_queue.Reader.TryRead(out SignedEvent? ev))
        {
            drained.Add(ev);
            // Release each drained event's weight so LargeBytes returns to the value of whatever
            // is still in flight.
            Interlocked.Add(ref _largeBytes, -LargeEvents.Weight(ev.Envelope));
        }
        return drained;
    }

    /// <summary>
    /// Before Start there is no writer task, so waiting completes at once.
    /// </summary>
    public Task WaitForExitAsync() => _writer ?? Task.CompletedTask;

    public void Dispose()
    {
        // Runs from both the write loop's finally and external callers; the exchange makes only
        // the first call do the work.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        _queue.Writer.TryComplete();
        try { _pipe.Dispose(); } catch { }
        _cts.Dispose();
    }

    private async Task WriteLoopAsync()
    {
        try
        {
            // Re-adopted events first — see SetPreamble. One flush covers
            // the whole batch.
            foreach (SignedEvent held in _preamble)
            {
                await FrameWriter.WriteFrameAsync(_pipe, held, _cts.Token).ConfigureAwait(false);
                Interlocked.Increment(ref _preambleSent);
            }
            if (_preamble.Length > 0)
            {
                await _pipe.FlushAsync(_cts.Token).ConfigureAwait(false);
                _preamble = [];
            }
            // Waits until the queue is completed and empty, or until cancellation; Cancel does
            // both.
            await foreach (SignedEvent ev in _queue.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
            {
                await FrameWriter.WriteFrameAsync(_pipe, ev, _cts.Token).ConfigureAwait(false);
                await _pipe.FlushAsync(_cts.Token).ConfigureAwait(false);
                // Weight is released only after the flush, so the budget covers an event until it
                // has actually reached the pipe.
                Interlocked.Add(ref _largeBytes, -LargeEvents.Weight(ev.Envelope));
            }
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // Shutdown or agent disconnect; fall through to cleanup.
        }
        catch (IOException ex)
        {
            _logger.PipeSessionError($"client #{Id} I/O: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.PipeSessionError($"client #{Id} unexpected: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Notify the owner before disposing, so it can remove this session while its Id and
            // state are still readable.
            _onClosed(this);
            Dispose();
        }
    }
}
