using GalvaLia.Common.Events;

namespace GalvaLia.Collector;

/// <summary>
/// Enters one event per second through the SAME pipeline every real event takes.
///
/// Deliberate: no test feeds events by hand.  Filter → signing queue → sign →
/// outbox → gate → DPAPI → buffer → agent verify is what we CLAIM works; a
/// synthetic feed would never cross the signing queue, the outbox, or the
/// bookmark, so a heartbeat built any other way proves none of the links that
/// matter.  Seq 1 in visibility, and a growing seq meaning the agent has seen
/// every one so far, are the heartbeat having walked the whole chain.
///
/// It runs while the agent is DEAD as well as alive: a dead agent is
/// indistinguishable from a quiet one, so an agent that stops seeing the
/// heartbeat has stopped working.  The per-event digest the SIEM reconciles
/// against is the other half of that completeness check.
/// </summary>
public sealed class CollectorHeartbeat : IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private readonly Func<EventEnvelope, bool> _submit;
    private readonly string _hostName;
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _stop = new();
    private Thread? _thread; // unused until Start()
    private long _sent;
    private long _refused;

    public CollectorHeartbeat(Func<EventEnvelope, bool> submit, string hostName, TimeSpan? interval = null)
    {
        ArgumentNullException.ThrowIfNull(submit);
        _submit = submit;
        _hostName = hostName;
        // A null interval falls back to the one-second default.
        _interval = interval ?? Interval;
    }

    public long Sent => Interlocked.Read(ref _sent);
    public long Refused => Interlocked.Read(ref _refused);

    public void Start()
    {
        // Above-normal for the same reason the signer is: under CPU load a
        // normal-priority loop is the last thing scheduled, and the endpoint
        // reads as silent while healthy -- which is the one false signal this
        // design must never produce.
        _thread = new Thread(Run) { IsBackground = true, Name = "GalvaLia collector heartbeat", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    private void Run()
    {
        // WaitOne returns true once _stop is cancelled, so the loop ends within one interval of
        // Dispose. The first heartbeat goes out one full interval after Start, not at Start.
        while (!_stop.Token.WaitHandle.WaitOne(_interval))
        {
            // The text counts from Sent + 1, so refused beats do not advance it: after 3 accepted
            // and 2 refused, the next one reads "heartbeat 4".
            var envelope = new EventEnvelope(0, DateTimeOffset.UtcNow,
                EventSourceKind.Internal, EventCategory.Unknown, EventSeverity.Info, _hostName,
                new InternalEventPayload("heartbeat", $"alive; heartbeat {Sent + 1}"));

            try
            {
                // Submit is side-effecting (it enqueues): one submission PER
                // second, never a retry. A refusal (queue full) is counted, not
                // retried, so a stalled pipeline can never amplify into more
                // load on a machine already in trouble.
                if (_submit(envelope)) Interlocked.Increment(ref _sent);
                else Interlocked.Increment(ref _refused);
            }
            catch (InvalidOperationException)
            {
                // A submit that throws InvalidOperationException counts as a refusal and the loop
                // goes on. Other exception types are not caught here and end the thread.
                Interlocked.Increment(ref _refused);
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // The join is bounded, so Dispose returns after at most two seconds even if a submission
        // is still blocked.
        // The source is disposed only once the loop has ended; a thread still blocked keeps using it.
        if (_thread?.Join(TimeSpan.FromSeconds(2)) != false) _stop.Dispose();
    }
}
