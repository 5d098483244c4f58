using GalvaLia.Common.Events;
using GalvaLia.Reasoning.Schema;

namespace GalvaLia.Reasoning.Windowizing;

/// <summary>
/// Thin adapter: feed <see cref="SignedEvent"/>s as they arrive and receive <see cref="ReasoningWindow"/>s.
///
/// Reasoning and sensing converge here from opposite directions: the sensing pipeline produces a
/// SignedEvent; this turns it into the window the language model reasons over. Push is synchronous and
/// callback-driven so it composes into any host (sensor, replay backtest, gateway) without committing
/// the reasoning domain to a thread or async model.
/// </summary>
public sealed class ReasoningWindowStream : IDisposable
{
    private readonly ReasoningWindowizer _windowizer;
    private readonly Action<ReasoningWindow> _onWindow;
    private bool _disposed;
    private readonly Lock _gate = new();

    public ReasoningWindowStream(WindowProvenance provenance, WindowizerOptions options, Action<ReasoningWindow> onWindow)
    {
        _windowizer = new ReasoningWindowizer(provenance, options);
        _onWindow = onWindow;
    }

    public void Push(SignedEvent signedEvent)
    {
        ArgumentNullException.ThrowIfNull(signedEvent);
        // One lock serializes Push, ExpireIdle, Flush and Dispose, because the windowizer and its
        // chunkers hold no locks of their own.
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The callback runs while the lock is held; a handler that calls back into this stream
            // on another thread would block.
            _windowizer.Observe(signedEvent.Envelope, _onWindow);
        }
    }

    /// <summary>Closes roots that have been quiet for at least <paramref name="idleFor"/>; returns how many were closed.</summary>
    public int ExpireIdle(TimeSpan idleFor)
    {
        using (_gate.EnterScope())
        {
            // After disposal this returns 0 instead of throwing, unlike Push.
            return _disposed ? 0 : _windowizer.ExpireIdle(idleFor, _onWindow);
        }
    }

    /// <summary>Flushes all open chunks. Use when the event source ends (replay, capture shutdown).</summary>
    public void Flush()
    {
        using (_gate.EnterScope())
        {
            // A flush after disposal does nothing; Dispose has already flushed once.
            if (_disposed) return;
            _windowizer.Flush(_onWindow);
        }
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            if (_disposed) return;
            // Dispose implies end-of-source: open chunks close out rather than being silently dropped.
            _windowizer.Flush(_onWindow);
            // Set only after the flush, so if a callback throws during it the stream stays
            // undisposed and a later Dispose retries.
            _disposed = true;
        }
    }
}
