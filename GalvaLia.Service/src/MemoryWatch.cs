using System.ComponentModel;
using System.Diagnostics;
using System.Runtime;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Service;

/// <summary>
/// Logs this process's memory every five minutes, and warns when private bytes has only risen.
/// </summary>
/// <remarks>
/// This is the instrument, not the fix. It answers whether the service process leaks from the
/// log, with no tooling on the target: the GC mode at start, then a periodic summary of private
/// bytes, working set, the managed heap, collection counts, threads and handles.
/// </remarks>
public sealed class MemoryWatch : IDisposable
{
    /// <summary>How often the line is written.</summary>
    public static readonly TimeSpan SummaryEvery = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Twelve five-minute summaries without a fall in private bytes. An hour of monotone rise.
    /// </summary>
    public const int GrowthSummaries = 12;

    /// <summary>
    /// Used to divide byte counts for the MB figures, e.g. 52,428,800 bytes gives 50 MB.
    /// </summary>
    private const double Mb = 1024.0 * 1024.0;

    private readonly ILogger _logger;
    private readonly TimeSpan _interval;
    private readonly Func<long> _readPrivate;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Holds at most GrowthSummaries + 1 samples, the 13 values needed to judge 12 rises.
    /// </summary>
    private readonly List<long> _private = [];
    private Thread? _thread;
    private long _peakPrivate;
    private bool _warnedThisStreak;
    private int _summaries;
    private int _warnings;

    public MemoryWatch(ILogger logger, TimeSpan? interval = null, Func<long>? readPrivate = null)
    {
        _logger = logger;
        _interval = interval ?? SummaryEvery;
        _readPrivate = readPrivate ?? ReadOwnPrivateBytes;
    }

    public int Summaries => Volatile.Read(ref _summaries);
    public int Warnings => Volatile.Read(ref _warnings);

    public void Start()
    {
        _logger.LogInformation(
            "Memory watch started: GC {Mode}, concurrent {Concurrent}, ConserveMemory {Conserve}; a summary every {Minutes} min, a warning after {Count} summaries of private bytes rising without a fall.",
            GCSettings.IsServerGC ? "server" : "workstation",
            AppContext.GetData("System.GC.Concurrent") ?? "default (on)",
            AppContext.GetData("System.GC.ConserveMemory") ?? "not set (0)",
            _interval.TotalMinutes,
            GrowthSummaries);

        // It runs as a background thread, so it never keeps the process alive on its own.
        _thread = new Thread(Loop) { IsBackground = true, Name = "GalvaLia memory watch" };
        _thread.Start();
    }

    private static long ReadOwnPrivateBytes()
    {
        using var current = Process.GetCurrentProcess();
        return current.PrivateMemorySize64;
    }

    private void Loop()
    {
        // WaitHandle rather than Thread.Sleep: Dispose returns at once, and a watch that blocked
        // shutdown for five minutes would be the thing that held the service open.
        while (!_stop.Token.WaitHandle.WaitOne(_interval))
        {
            try { Summarise(); }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                // The process object can go unreadable after a long idle; skip the line, keep
                // the watch. A watch that took the service down would be the worst outcome.
                _logger.LogWarning("Memory watch could not read the process: {Message}", ex.Message);
            }
        }
    }

    private void Summarise()
    {
        var privateBytes = _readPrivate();
        // The peak is kept for the whole run; it is separate from the window trimmed below.
        _peakPrivate = Math.Max(_peakPrivate, privateBytes);

        using var current = Process.GetCurrentProcess();
        var gc = GC.GetGCMemoryInfo();
        _logger.LogInformation(
            "Memory: private {Private:F0} MB (peak {Peak:F0} MB), working set {WorkingSet:F0} MB; managed heap {Heap:F0} MB of {Committed:F0} MB committed, {Fragmented:F0} MB fragmented; GC gen0 {Gen0}, gen1 {Gen1}, gen2 {Gen2}; {Threads} threads, {Handles} handles.",
            privateBytes / Mb, _peakPrivate / Mb, current.WorkingSet64 / Mb,
            gc.HeapSizeBytes / Mb, gc.TotalCommittedBytes / Mb, gc.FragmentedBytes / Mb,
            GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2),
            current.Threads.Count, current.HandleCount);

        _private.Add(privateBytes);
        // The oldest sample is dropped once there are 14, so the window starts at the earliest
        // sample it compares.
        if (_private.Count > GrowthSummaries + 1)
            _private.RemoveAt(0);

        // A fall re-arms the warning, so one warning per streak and not one per
        // summary for the rest of the run.
        if (_private.Count >= 2 && _private[^1] <= _private[^2])
            _warnedThisStreak = false;

        // A warning needs 13 samples, so the first one comes no sooner than 13 intervals (65
        // minutes by default) after Start.
        if (!_warnedThisStreak && Growing(_private, GrowthSummaries))
        {
            _warnedThisStreak = true;
            Interlocked.Increment(ref _warnings);
            _logger.LogWarning(
                "MEMORY GROWING: private bytes rose in each of the last {Count} summaries ({Minutes:F0} min), from {From:F0} MB to {To:F0} MB, without one fall. A busy engine rises and falls; this has only risen.",
                GrowthSummaries, GrowthSummaries * _interval.TotalMinutes,
                _private[0] / Mb, _private[^1] / Mb);
        }

        Interlocked.Increment(ref _summaries);
    }

    /// <summary>
    /// Whether a window of samples rose in every one of its steps.
    /// </summary>
    /// <remarks>
    /// Deliberately strict: equal is not growth. Heap selection can hold a value across samples,
    /// and calling that a leak would teach the person reading the log to ignore the warning.
    /// </remarks>
    public static bool Growing(IReadOnlyList<long> samples, int rises)
    {
        ArgumentNullException.ThrowIfNull(samples);
        // rises steps need rises + 1 samples; a window of 12 rises needs 13 values.
        if (rises < 1 || samples.Count < rises + 1)
            return false;

        // Only the most recent rises + 1 samples are judged, so older history never affects the
        // result.
        var window = samples.Skip(samples.Count - rises - 1).ToList();
        for (var i = 1; i < window.Count; i++)
        {
            if (window[i] <= window[i - 1])
                return false;
        }
        return true;
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Join waits for at most two seconds; a summary that is still running does not hold up
        // disposal longer than that, and keeps the source, which its loop reads next.
        if (_thread?.Join(TimeSpan.FromSeconds(2)) != false) _stop.Dispose();
    }
}
