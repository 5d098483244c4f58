using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Service;

/// <summary>
/// Tells us when the worker pool has stopped handing out threads, and says so in the log.
/// </summary>
/// <remarks>
/// <para>
/// Every detection, every poll, every response and every log write competes for the same workers, and work that
/// holds a thread while it waits on the disc can saturate the pool. Once that happens, work that could not have
/// waited a millisecond waits seconds for a thread.
/// </para>
/// <para>
/// This watch is deliberately one queued work item per interval rather than a busy loop: the number it produces is
/// how long that item waited for a thread, which is exactly the quantity that matters, and it costs the pool
/// nothing when the pool is healthy. The interval timer and the stop signal are not themselves pool work, so a
/// starved pool cannot silence the watch that is reporting it.
/// </para>
/// </remarks>
public sealed class ThreadPoolWatch : IDisposable
{
    /// <summary>How long a work item may wait for a thread before the log says so plainly.</summary>
    public static readonly TimeSpan StarvedAfter = TimeSpan.FromSeconds(1);

    private readonly ILogger _logger;
    private readonly Action<Action> _queue;
    private readonly Lock _gate = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private Thread? _thread;

    private long _samples;
    private long _starved;
    private TimeSpan _worst;
    private TimeSpan _last;

    // The per-window figures, reset with each summary.
    private long _windowSamples;
    private long _windowStarved;
    private TimeSpan _windowWorst;

    // Starvation is warned about at most once a minute; the samples in between are counted instead.
    private TimeSpan _lastWarning = TimeSpan.MinValue;
    private long _starvedSinceWarning;

    /// <summary>
    /// <paramref name="queue"/> defaults to the shared thread pool and exists so the tests can saturate a private pool
    /// instead of the process's - asking the OS scheduler to starve anything is not something a test should do.
    /// </summary>
    public ThreadPoolWatch(ILogger logger, TimeSpan? interval = null, TimeSpan? summaryEvery = null,
                           TimeSpan? stuckAfter = null, Action<Action>? queue = null)
    {
        _logger     = logger;
        Interval    = interval    ?? TimeSpan.FromSeconds(1);
        SummaryEvery = summaryEvery ?? TimeSpan.FromMinutes(5);
        StuckAfter  = stuckAfter  ?? TimeSpan.FromSeconds(30);
        // Unsafe queuing skips capturing the execution context, so the probe carries nothing from
        // the watch's thread.
        _queue      = queue ?? (work => ThreadPool.UnsafeQueueUserWorkItem(_ => work(), null));
    }

    /// <summary>How often a starvation measurement is taken.</summary>
    public TimeSpan Interval { get; }

    /// <summary>How often a one-line summary of the window is written, whether or not anything was starved.</summary>
    public TimeSpan SummaryEvery { get; }

    /// <summary>
    /// How long a work item may stay queued before the watch says, at warning level, that the pool has stopped
    /// handing out threads, without waiting for the item to start.
    /// </summary>
    public TimeSpan StuckAfter { get; }

    /// <summary>The state at this moment, without waiting for the next sample.</summary>
    public Measurement Snapshot()
    {
        using (_gate.EnterScope())
            return new Measurement(_samples, _starved, _worst, _last);
    }

    public void Start()
    {
        // A second Start is a no-op; the watch runs on at most one thread.
        if (_thread is not null) return;

        ThreadPool.GetMinThreads(out int workers, out int io);
        _logger.LogInformation(
            "Thread-pool watch started: minimum {Workers} worker and {Io} I/O threads, {Cpus} CPUs; one work item " +
            "queued every {Interval:F1} s and timed until it starts. A wait of {Starved:F0} s or more is logged as " +
            "starvation.", workers, io, Environment.ProcessorCount, Interval.TotalSeconds, StarvedAfter.TotalSeconds);

        // A dedicated thread, not pool work, so a starved pool cannot delay the sampling loop
        // itself.
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name         = "GalvaLia thread-pool watch",
        };
        _thread.Start();
    }

    private void Run()
    {
        var stop  = _stop.Token;
        var next  = _clock.Elapsed + SummaryEvery;   // first summary after the first window, not at startup

        // One event is reused across samples and reset before each item is queued, so a Set from
        // an earlier item cannot satisfy a later wait.
        using var started = new ManualResetEventSlim();

        try
        {
            while (!stop.IsCancellationRequested)
            {
                started.Reset();
                var queuedAt = _clock.Elapsed;
                // Left at zero only if the wait was cancelled, and cancellation leaves the loop
                // before Record runs.
                var startedAt = TimeSpan.Zero;
                _queue(() => { startedAt = _clock.Elapsed; started.Set(); });

                // A starved pool is the one condition this exists to report early, so the wait for it to start is
                // bounded and says so rather than stopping quietly in the middle of the log.
                if (!started.Wait(StuckAfter, stop))
                {
                    ThreadPool.GetMinThreads(out int workers, out _);
                    _logger.LogWarning(
                        "Thread pool starved: a work item has waited {Seconds:F0} s and has not started yet " +
                        "({Threads} pool threads, {Pending} queued, minimum {Minimum}).",
                        StuckAfter.TotalSeconds, ThreadPool.ThreadCount, ThreadPool.PendingWorkItemCount, workers);
                    // After warning, it waits unbounded for the item to start, so the sample still
                    // records the true wait; only stopping ends that wait.
                    started.Wait(stop);
                }

                // Example: queued at 10.0 s and started at 11.3 s gives a 1.3 s wait, which is at
                // least StarvedAfter and so counts as starved.
                Record(startedAt - queuedAt);

                if (_clock.Elapsed >= next)
                {
                    Summarise();
                    next = _clock.Elapsed + SummaryEvery;
                }

                // This sleeps on the stop handle, so Dispose ends the pause at once instead of
                // after a full Interval.
                stop.WaitHandle.WaitOne(Interval);
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// The totals are updated under the gate because Snapshot reads them from other threads; the
    /// log write happens after the gate is released.
    /// </summary>
    private void Record(TimeSpan wait)
    {
        bool starved = wait >= StarvedAfter;
        bool warn;
        long suppressed;

        using (_gate.EnterScope())
        {
            _samples++;
            _windowSamples++;
            _last = wait;
            if (wait > _worst) _worst = wait;
            if (wait > _windowWorst) _windowWorst = wait;

            // Samples that are not starved update the totals and leave the warning state alone.
            if (!starved) return;

            _starved++;
            _windowStarved++;
            _starvedSinceWarning++;

            var now = _clock.Elapsed;
            // Example: starved samples at 0 s, 20 s and 70 s warn at 0 s and at 70 s, and the 70 s
            // warning reports 1 suppressed sample.
            warn = _lastWarning == TimeSpan.MinValue || now - _lastWarning >= TimeSpan.FromMinutes(1);
            suppressed = _starvedSinceWarning - 1;

            // Re-armed only by a warning that is actually logged, so a quiet minute never hides starvation
            // from the next one that follows it.
            if (warn) { _lastWarning = now; _starvedSinceWarning = 0; }
        }

        if (warn)
        {
            ThreadPool.GetMinThreads(out int workers, out _);
            _logger.LogWarning(
                "Thread pool starved: a work item waited {Milliseconds:F0} ms to start ({Threads} pool threads, " +
                "{Pending} queued, minimum {Minimum}). {Suppressed} other starved sample(s) since the last warning.",
                wait.TotalMilliseconds, ThreadPool.ThreadCount, ThreadPool.PendingWorkItemCount, workers, suppressed);
        }
    }

    /// <summary>
    /// The window is copied and reset in one locked step, so no sample is lost or counted twice
    /// between two summaries.
    /// </summary>
    private void Summarise()
    {
        long samples, starved;
        TimeSpan worst;
        using (_gate.EnterScope())
        {
            samples = _windowSamples;
            starved = _windowStarved;
            worst   = _windowWorst;
            _windowSamples = 0;
            _windowStarved = 0;
            _windowWorst   = TimeSpan.Zero;
        }

        _logger.LogInformation(
            "Thread pool, last {Minutes:F0} min: {Samples} sample(s), worst wait {Worst:F0} ms, {Starved} wait(s) of " +
            "{Threshold:F0} s or more; {Threads} pool threads now.",
            SummaryEvery.TotalMinutes, samples, worst.TotalMilliseconds, starved,
            StarvedAfter.TotalSeconds, ThreadPool.ThreadCount);
    }

    /// <summary>
    /// The join is bounded, so a watch thread stuck waiting cannot hold up shutdown for more than
    /// two seconds.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        _thread?.Join(TimeSpan.FromSeconds(2));
        // The loop catches ObjectDisposedException in case it is still running after the join
        // gives up and the source is disposed.
        _stop.Dispose();
    }

    /// <param name="Samples">Work items timed since the watch started.</param>
    /// <param name="Starved">How many of those waited at least <see cref="StarvedAfter"/>.</param>
    /// <param name="Worst">The longest wait seen so far.</param>
    /// <param name="Last">The most recent wait.</param>
    public readonly record struct Measurement(long Samples, long Starved, TimeSpan Worst, TimeSpan Last);
}
