using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// The back-pressure signal for coverage: the files we wanted a verdict on and could not produce one for.
/// </summary>
public sealed class UnknownFiles
{
    /// <summary>
    /// Back-off doubles from one minute per failed attempt and stops growing at thirty: attempts 1,
    /// 2, 3, 6 wait 1, 2, 4 and 30 minutes.
    /// </summary>
    private static readonly TimeSpan FirstRetry = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan LongestRetry = TimeSpan.FromMinutes(30);

    /// <summary>Wide enough for a demand spike, bounded enough that a flood of artifact events cannot grow the agent.</summary>
    public const int Capacity = 10_000;
    
    /// <summary>
    /// Keys compare ignoring case, so two spellings of one path share an entry and its attempt
    /// count.
    /// </summary>
    private readonly ConcurrentDictionary<string, UnknownFile> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly UnknownFiles? _verdictsTo;
    /// <summary>
    /// Drops at the bound are only counted, never stored, so they can't be retried or cleared by
    /// Known; Count and NeedingAttention keep including them.
    /// </summary>
    private long _overflow;

    /// <summary>A collection that owns its entries.</summary>
    public UnknownFiles() { }
    /// <summary>
    /// Only VerdictsOnly builds this form; a non-null target marks the instance as a view for its
    /// whole life.
    /// </summary>
    private UnknownFiles(UnknownFiles verdictsTo) => _verdictsTo = verdictsTo;

    /// <summary>
    /// A view that passes verdicts (<see cref="Known"/>) through to <paramref name="target"/> and records no
    /// unknowns of its own.
    /// </summary>
    public static UnknownFiles VerdictsOnly(UnknownFiles target)
    {
        ArgumentNullException.ThrowIfNull(target);
        return new UnknownFiles(target);
    }

    /// <summary>True when this instance passes verdicts to another and owns no entries.</summary>
    public bool IsVerdictsOnly => _verdictsTo is not null;

    /// <summary>Files currently without a verdict, plus those dropped because the bound was reached.</summary>
    public long Count => _files.Count + Interlocked.Read(ref _overflow);

    /// <summary>
    /// Unknowns dropped because the bound was reached. A rising value means the artifact rate or the rejection
    /// rate is high enough that the counters above are undercounting, and is the reason to re-measure.
    /// </summary>
    public long Overflow => Interlocked.Read(ref _overflow);

    /// <summary>Records a file that could not be scanned, with no holder diagnosis.</summary>
    public void Unknown(string path, string reason)
        => Unknown(path, reason, DateTimeOffset.UtcNow);

    /// <summary>Carries what the holding diagnostic learned: who has it held.</summary>
    public void Locked(string path, string reason, FileHolding holding)
    {
        ArgumentNullException.ThrowIfNull(holding);
        // One string, because the sink speaks CSV and reports speak text. The verdict is the queryable part.
        Record(path, reason + "; " + holding.Holders, DateTimeOffset.UtcNow, holding.Verdict);
    }

    /// <summary>For tests; production passes none.</summary>
    public void Unknown(string path, string reason, DateTimeOffset at)
        => Record(path, reason, at, null);

    /// <summary>
    /// Records the file, or counts another attempt on a path already recorded. Only touches an in-memory map.
    /// </summary>
    public void Record(string path, string reason, DateTimeOffset at, HolderVerdict? holder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // A view records nothing of its own.
        if (_verdictsTo is not null)
        {
            return;
        }

        // The check and the add are separate steps, so concurrent new paths can push the map
        // slightly past Capacity. A path already present is always updated, even at the bound.
        if (!_files.ContainsKey(path) && _files.Count >= Capacity)
        {
            // The whole answer to an artifact flood: keep what we have and count the drop.
            Interlocked.Increment(ref _overflow);
            return;
        }

        // The update delegate may run more than once under contention; it only builds a new record
        // from the old one.
        _files.AddOrUpdate(
            path,
            _ => new UnknownFile(path, reason, 1, at, holder),
            // Keep the latest diagnosis on a path we have seen before: the holder may have changed
            // between attempts.
            (_, old) => old with { Reason = reason, Attempts = old.Attempts + 1, LastTried = at, Holder = holder });
    }

    /// <summary>
    /// A verdict was produced for the file: it is no longer unknown.
    /// </summary>
    public void Known(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Relay: a verdicts-only view has no entries of its own, so the verdict is passed to the
        // instance it writes to.
        _verdictsTo?.Known(path);
        // On a view the local map stays empty, so this removal finds nothing; the relay above does
        // the real work.
        _files.TryRemove(path, out _);
    }

    /// <summary>The most recently tried files, newest first.</summary>
    public IReadOnlyList<UnknownFile> Recent(int count)
        => System.Linq.Enumerable.Take(_files.Values.OrderByDescending(static f => f.LastTried), count).ToList();

    /// <summary>Files not <see cref="UnknownFile.Accepted"/>, plus those dropped at the bound.</summary>
    public long NeedingAttention => _files.Values.Count(static f => !f.Accepted) + Interlocked.Read(ref _overflow);
    /// <summary>
    /// Counts only entries in the map; overflow drops have no holder and are not included here.
    /// </summary>
    public long HeldByWindows => _files.Values.Count(static f => f.HeldByWindows);
    public long HeldBySignedApplication => _files.Values.Count(static f => f.HeldBySignedApplication);

    /// <summary>The most recently tried files that are not <see cref="UnknownFile.Accepted"/>, newest first.</summary>
    public IReadOnlyList<UnknownFile> RecentNeedingAttention(int count)
        => System.Linq.Enumerable.Take(
            _files.Values.Where(static f => !f.Accepted).OrderByDescending(static f => f.LastTried), count).ToList();

    /// <summary>The most recently tried files with the given holder, newest first.</summary>
    public IReadOnlyList<UnknownFile> Recent(int count, HolderVerdict holder)
        => System.Linq.Enumerable.Take(
            _files.Values.Where(f => f.Holder == holder).OrderByDescending(static f => f.LastTried), count).ToList();

    /// <summary>
    /// Unknown files whose back-off has elapsed — eligible for another scan attempt. Each failure pushes the next
    /// attempt out.
    /// </summary>
    public IReadOnlyList<string> DueForRetry(DateTimeOffset now)
        => _files.Values.Where(f => now - f.LastTried >= Backoff(f.Attempts)).Select(static f => f.Path).ToList();

    /// <summary>
    /// Attempts below one are treated as one, so the shortest wait is always FirstRetry.
    /// </summary>
    private static TimeSpan Backoff(int attempts)
        => TimeSpan.FromMinutes(Math.Min(
            FirstRetry.TotalMinutes * Math.Pow(2, Math.Max(0, attempts - 1)),
            LongestRetry.TotalMinutes));
}
