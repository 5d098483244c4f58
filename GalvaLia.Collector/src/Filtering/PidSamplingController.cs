using System.Diagnostics;
using System.Threading;

namespace GalvaLia.Collector.Filtering;

/// <summary>
/// A PID-feedback controller (Kp=0.15, Ki=0.04, targeting 2% self-CPU) that
/// adjusts a sampling rate to hold the collector's own CPU use near a target, so the
/// monitor keeps observing without consuming the host it observes. Integral windup is
/// prevented by not accumulating error while the output is already saturated against its
/// limit in the same direction.
/// </summary>
/// <remarks>
/// Reports the process's CPU use since the previous tick (processor time consumed
/// divided by wall-clock time elapsed) — never a reset system counter. Full sequence
/// order, per tick: measure process CPU → compute error → update integral
/// accumulator (windup guard) → compute PID correction → clamp output to bounds.
/// </remarks>
public sealed class PidSamplingController : IDisposable
{
    /// <summary>
    /// Per tick, each percentage point below target raises the rate by 0.15 immediately, and its
    /// integral adds 0.04 per point-second.
    /// </summary>
    private const double Kp = 0.15;
    private const double Ki = 0.04;
    /// <summary>
    /// With Kd at zero the derivative term has no effect, though _previousError is still tracked.
    /// </summary>
    private const double Kd = 0.0;

    private readonly double _targetCpuPercent;
    private readonly double _minRate;
    private readonly double _maxRate;
    private readonly Process _process;
    private readonly TimeProvider _timeProvider;
    private readonly Func<TimeSpan> _processCpuTime;

    private readonly Lock _gate = new();
    private double _currentRate = 1.0;
    private TimeSpan _lastCpuTotal;
    private DateTimeOffset _lastSampleTime;
    private double _integralAccumulator;
    private double _previousError;

    /// <summary>
    /// Builds a controller and takes its initial CPU/time baseline. <paramref name="processCpuTime"/>
    /// exists for tests to supply a deterministic "CPU burned" over the same virtual
    /// interval as <paramref name="timeProvider"/>; production uses the real
    /// <see cref="Process.TotalProcessorTime"/> of the current process.
    /// </summary>
    /// <param name="targetCpuPercent">Self-CPU target, as a percent of one processor's time.</param>
    /// <param name="minRate">Lower bound on the returned sampling rate, 0.0–1.0.</param>
    /// <param name="maxRate">Upper bound on the returned sampling rate, 0.0–1.0.</param>
    /// <param name="timeProvider">Clock used for measurement timing. Defaults to <see cref="TimeProvider.System"/>.</param>
    /// <param name="processCpuTime">
    /// Test-only CPU-time reader. Must take its own snapshot of the process on each call
    /// (production's <see cref="Process.GetCurrentProcess"/> does not refresh on its own);
    /// defaults to that production reader.
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// When <paramref name="targetCpuPercent"/> is not positive, or
    /// <paramref name="minRate"/>/<paramref name="maxRate"/> is not ordered within [0, 1].
    /// </exception>
    public PidSamplingController(
        double targetCpuPercent,
        double minRate,
        double maxRate,
        TimeProvider? timeProvider = null,
        Func<TimeSpan>? processCpuTime = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetCpuPercent);
        if (minRate is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(minRate));
        }

        if (maxRate < minRate || maxRate > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxRate));
        }

        _targetCpuPercent = targetCpuPercent;
        _minRate = minRate;
        _maxRate = maxRate;
        _process = Process.GetCurrentProcess();
        _timeProvider = timeProvider ?? TimeProvider.System;
        _processCpuTime = processCpuTime ?? ProcessCpuTime;

        // The baseline taken here makes the first Tick measure CPU since construction rather than
        // since process start.
        _lastCpuTotal = _processCpuTime();
        _lastSampleTime = _timeProvider.GetUtcNow();
    }

    /// <summary>
    /// The current sampling rate, as last recomputed by <see cref="Tick"/> (initially 1.0).
    /// </summary>
    public double CurrentRate
    {
        get
        {
            using Lock.Scope _ = _gate.EnterScope();
            return _currentRate;
        }
    }

    /// <summary>
    /// The collector's own CPU use between the last two successful <see cref="Tick"/> calls.
    /// </summary>
    public double LastMeasuredCpuPercent { get; private set; }

    /// <summary>
    /// Measures the collector's own CPU use since the previous tick and
    /// recomputes this controller's sampling rate (full sequence order above).
    /// Idempotent against non-advancing time: if the reading instant has not moved past
    /// the previous tick's (a clock going backwards, or a stalled test clock), the rate
    /// is returned unchanged.
    /// </summary>
    public double Tick()
    {
        using Lock.Scope _ = _gate.EnterScope();

        DateTimeOffset now = _timeProvider.GetUtcNow();
        TimeSpan elapsed = now - _lastSampleTime;
        // Returning before reading CPU keeps _lastCpuTotal and _lastSampleTime paired, so the next
        // tick measures over one consistent interval.
        if (elapsed <= TimeSpan.Zero)
        {
            return _currentRate;
        }

        TimeSpan cpuTotal;
        try
        {
            cpuTotal = _processCpuTime();
        }
        catch
        {
            // The CPU reader is a diagnostic input. Do not let a transient
            // Process.Refresh failure kill the collector host.
            return _currentRate;
        }

        TimeSpan cpuDelta = cpuTotal - _lastCpuTotal;
        _lastCpuTotal = cpuTotal;
        _lastSampleTime = now;

        // Percent of one processor: 50 ms of CPU over 1000 ms elapsed gives 5%; a multi-threaded
        // process can exceed 100.
        double measured = cpuDelta.TotalMilliseconds / elapsed.TotalMilliseconds * 100;
        // Written inside the lock but read without it.
        LastMeasuredCpuPercent = measured;

        double error = _targetCpuPercent - measured;
        double dt = elapsed.TotalSeconds;

        // Windup guard: error while already pinned at a bound in the same direction would only
        // grow the integral and delay recovery once the error reverses.
        bool saturatedHigh = _currentRate >= _maxRate && error > 0;
        bool saturatedLow = _currentRate <= _minRate && error < 0;
        if (!saturatedHigh && !saturatedLow)
        {
            _integralAccumulator += error * dt;
        }

        double derivative = (error - _previousError) / dt;
        _previousError = error;

        double correction = (Kp * error) + (Ki * _integralAccumulator) + (Kd * derivative);
        // The output is set from the terms directly each tick; only the integral term carries
        // accumulated change across ticks.
        _currentRate = Math.Clamp(correction, _minRate, _maxRate);
        return _currentRate;
    }

    private TimeSpan ProcessCpuTime()
    {
        // Refresh is needed because a Process instance caches its values; without it
        // TotalProcessorTime would keep returning the first reading.
        _process.Refresh();
        return _process.TotalProcessorTime;
    }

    /// <summary>
    /// Disposes the underlying <see cref="Process"/> handle obtained at construction.
    /// </summary>
    public void Dispose()
    {
        _process.Dispose();
    }
}
