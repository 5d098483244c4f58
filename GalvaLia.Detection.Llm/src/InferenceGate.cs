namespace GalvaLia.Detection.Llm;

/// <summary>
/// The reasoning thread budget shared by the two tiers. A triage read holds the gate for its
/// whole read and goes before a running deep explanation: the deep tier takes the gate one
/// decode step at a time, and while a triage read waits or runs it pauses between steps, so the
/// triage read gets every thread of the budget.
/// </summary>
public sealed class InferenceGate
{
    private readonly SemaphoreSlim _decode = new(1, 1);
    private int _budget;
    private int _triageWanted;
    private long _yields;
    private volatile bool _deepPaused;

    public InferenceGate(int budget) => _budget = Math.Max(1, budget);

    /// <summary>Threads each inference runs on.</summary>
    public int Budget => Volatile.Read(ref _budget);

    /// <summary>True while the deep tier waits for a triage read.</summary>
    public bool DeepPaused => _deepPaused;

    /// <summary>How many times the deep tier has paused for a triage read.</summary>
    public long Yields => Interlocked.Read(ref _yields);

    /// <summary>Sets the budget, e.g. to a measured thread count.</summary>
    public void Retune(int threads) => Volatile.Write(ref _budget, Math.Max(1, threads));

    /// <summary>Takes the gate for a whole triage read. Dispose the result to release it.</summary>
    public async Task<IDisposable> EnterTriageAsync(CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref _triageWanted);
        try
        {
            await _decode.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Interlocked.Decrement(ref _triageWanted);
            throw;
        }
        return new Release(() => { Interlocked.Decrement(ref _triageWanted); _decode.Release(); });
    }

    /// <summary>Takes the gate for one deep decode step, first pausing while triage wants it.</summary>
    public async Task<IDisposable> EnterDeepStepAsync(CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _triageWanted) > 0)
        {
            Interlocked.Increment(ref _yields);
            _deepPaused = true;
            try
            {
                while (Volatile.Read(ref _triageWanted) > 0)
                    await Task.Delay(10, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _deepPaused = false;
            }
        }
        await _decode.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Release(() => _decode.Release());
    }

    private sealed class Release(Action release) : IDisposable
    {
        private int _done;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) release();
        }
    }
}
