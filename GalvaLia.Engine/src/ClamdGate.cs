namespace GalvaLia.Engine;

/// <summary>
/// Waits for clamd to answer, reporting whether it is still loading or whether on-write protection is degraded.
/// </summary>
/// <remarks>
/// <para>
/// The schedule starts fast and then BACKS OFF (the initial delay, then doubling, up to
/// <see cref="MaxDelay"/>), so a healthy start is noticed quickly and a slow one is not polled hot.
/// The gate keeps trying until clamd answers or the wait is cancelled.
/// </para>
/// <para>
/// While inside the grace period, a missed probe is reported as <c>loading</c> with the message
/// "waiting for clamd, which loads its signatures when it starts", which is true and not alarming.
/// After the grace it is reported as <c>degraded</c>, with the endpoint and a statement of what is
/// not being scanned, because by then a silent daemon is worth an investigator's time.
/// </para>
/// </remarks>
public sealed class ClamdGate
{
    /// <summary>The longest pause between two attempts; the back-off stops doubling here.</summary>
    public static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(1);

    private readonly Func<CancellationToken, Task<bool>> _probe;
    private readonly Action<string, string> _report;
    private readonly string _endpoint;
    private readonly TimeSpan _grace;
    private readonly TimeSpan _initialDelay;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// Creates a gate. <paramref name="probe"/> returns true when clamd answers; <paramref name="report"/>
    /// receives (state, message) with state "loading" or "degraded" — the caller reports "healthy"
    /// only after a successful probe.
    /// </summary>
    public ClamdGate(
        Func<CancellationToken, Task<bool>> probe,
        Action<string, string> report,
        string endpoint,
        TimeSpan grace,
        TimeSpan initialDelay,
        Func<DateTimeOffset>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(report);
        ArgumentException.ThrowIfNullOrWhiteSpace(endpoint);

        _probe = probe;
        _report = report;
        _endpoint = endpoint;
        _grace = grace;
        // A non-positive start would stay zero when doubled and poll clamd without pause, so it is
        // replaced by one second.
        _initialDelay = initialDelay > TimeSpan.Zero ? initialDelay : TimeSpan.FromSeconds(1);
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _delay = delay ?? Task.Delay;
    }

    /// <summary>Attempts made. Test visibility.</summary>
    public int Attempts { get; private set; }

    /// <summary>
    /// Waits until clamd answers, reporting an honest state. Returns true when it arrived; false
    /// when cancellation stopped the wait (the engine is shutting down).
    /// </summary>
    public async Task<bool> WaitAsync(CancellationToken cancellationToken)
    {
        var started = _now();
        // With a one-second start the pauses run 1, 2, 4, 8, 16 and 32 seconds, then 60 seconds
        // each from then on.
        var delay = _initialDelay;

        while (!cancellationToken.IsCancellationRequested)
        {
            Attempts++;
            // An exception from the probe is not caught here, so it ends the wait.
            if (await _probe(cancellationToken).ConfigureAwait(false))
            {
                return true;
            }

            // The elapsed time is measured after the probe, so time spent in a slow probe counts
            // toward the grace.
            var waited = _now() - started;
            if (waited < _grace)
            {
                _report("loading",
                    $"waiting for clamd on {_endpoint} ({Attempts} attempt(s) over {waited.TotalSeconds:F0}s); " +
                    "it loads its signatures when it starts");
            }
            else
            {
                _report("degraded",
                    $"clamd is not answering on {_endpoint}: {Attempts} attempts over {waited.TotalMinutes:F1} min, " +
                    $"retrying every {delay.TotalSeconds:F0}s. Nothing is scanned on write until it answers.");
            }

            try
            {
                // A cancelled delay throws OperationCanceledException, which ends the wait with
                // false and not with an exception.
                await _delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return false;
            }

            // Back off so a daemon that takes minutes is not polled as though it might come up in
            // the next second, while a healthy start is still noticed fast at the beginning.
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxDelay.Ticks));
        }

        // This is reached only when cancellation was seen before a probe was made.
        return false;
    }
}
