using System.IO;
using System.Collections.Concurrent;

using System.Threading;

namespace GalvaLia.Detection.ClamAV;

/// <summary>
/// A bounded, lossy scan queue.
///
/// <para>Detection must degrade by dropping files, never by ballooning memory.
/// An attacker's best resource-exhaustion move is not the action we look at -
/// it is a burst of thousands of file writes that makes us want to scan all of
/// them. That is a queue, and an unbounded one takes the system down twice -
/// once in event buffers, once in memory - which is what we exist to prevent.</para>
///
/// <para>The bound sheds the lowest-priority work: the oldest queued normal
/// file first, then the oldest high-risk one, and an executable is dropped
/// only when no lower-ranked work remains. Among retained items the queue
/// remains first-in-first-out; a severely overloaded executable can therefore
/// wait behind already queued high-risk work. Every decision stays counted,
/// because a queue that silently drops work is undetectable from the outside.</para>
/// </summary>
public sealed class ScanQueue
{
    /// <summary>
    /// The depth at which the queue announces it is struggling. Well below the
    /// capacity on purpose: an operator warned only when the queue is FULL
    /// is already past the point of losing work quietly, so the warning has to
    /// leave real headroom.
    /// </summary>
    public const int DefaultCatchingUpAt = 64;

    private readonly Lock _gate = new();
    private readonly int _capacity;
    private readonly int _catchingUpAt;
    private readonly Queue<string> _executable = [];
    private readonly Queue<string> _high = [];
    private readonly Queue<string> _normal = [];
    private readonly Dictionary<string, (int Count, DateTime Since, DateTime Last)>
        _rates = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _pendingBulk =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _droppedPaths = [];
    private readonly int _burstThreshold;
    private readonly TimeSpan _burstWindow;
    private long _enqueued;
    private long _scanned;
    private long _dropped;
    private long _collapsed;
    private long _bulkScheduled;

    public ScanQueue(
        int capacity = 4096,
        int burstThreshold = 64,
        TimeSpan? burstWindow = null,
        int catchingUpAt = DefaultCatchingUpAt)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
        // Never above the capacity (an overloaded queue is unreachable then and
        // the warning would never fire) nor below 1 (a 0 threshold would warn
        // about an EMPTY queue, which is noise in the best case and a reason to
        // stop believing the warning in the worst).
        _catchingUpAt = Math.Max(1, Math.Min(catchingUpAt, capacity));
        _burstThreshold = burstThreshold;
        // With burstThreshold 64 and a 5 s window, a directory collapses after about 13 writes per
        // second.
        _burstWindow = burstWindow ?? TimeSpan.FromSeconds(5);
    }

    public long Enqueued => Interlocked.Read(ref _enqueued);
    public long Scanned => Interlocked.Read(ref _scanned);
    public long Dropped => Interlocked.Read(ref _dropped);
    public long Collapsed => Interlocked.Read(ref _collapsed);
    public long BulkScheduled => Interlocked.Read(ref _bulkScheduled);

    public int Depth
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _executable.Count + _high.Count + _normal.Count;
        }
    }

    /// <summary>
    /// Every enqueued item is, at every moment, either still queued or accounted
    /// for as scanned, dropped or collapsed into a bulk scan. If this ever fails
    /// the counters themselves are lying - which for a self-protection component
    /// is the one failure we cannot afford, because it reports "all quiet".
    /// </summary>
    public bool IsConserved => Enqueued == Scanned + Dropped + Collapsed + Depth;

    /// <summary>
    /// The dropped paths, so the runtime can hand them to whatever is scanning
    /// more heavily, e.g. a bulk pass of each containing directory.
    /// </summary>
    public IReadOnlyList<string> DroppedPaths
    {
        get
        {
            using var _ = _gate.EnterScope();
            return [.. _droppedPaths];
        }
    }

    public IReadOnlyList<string> PendingBulkDirectories
    {
        get
        {
            using var _ = _gate.EnterScope();
            return [.. _pendingBulk.Keys];
        }
    }

    /// <summary>Rank a path for scanning. Higher scans first.</summary>
    public static ScanPriority Rank(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return ScanPriority.Normal;
        }
        var extension = Path.GetExtension(path);
        // Archives and shortcuts share the top rank with binaries and scripts.
        if (ExecutableExtensions.Contains(extension))
        {
            return ScanPriority.Executable;
        }
        // Fragments use backslashes, so a path written with forward slashes ranks Normal.
        var lower = path.ToLowerInvariant();
        return HighRiskFragments.Any(lower.Contains) ? ScanPriority.High : ScanPriority.Normal;
    }

    public bool TryEnqueue(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // This is counted before any early return, so every call ends in exactly one of queued,
        // collapsed or dropped.
        Interlocked.Increment(ref _enqueued);
        var priority = Rank(path);
        var directory = SafeDirectory(path);

        using var _ = _gate.EnterScope();

        // An active bulk burst is drained by one directory pass. Keeping each
        // of those files individually would let a large archive recreate the
        // event storm the bounded queue is meant to absorb.
        if (priority < ScanPriority.High && directory is not null && IsBursting(directory))
        {
            if (_pendingBulk.TryAdd(directory, DateTime.UtcNow))
            {
                Interlocked.Increment(ref _bulkScheduled);
            }
            else
            {
                // Refreshing the timestamp keeps one entry per directory, so BulkScheduled counts
                // directories rather than files.
                _pendingBulk[directory] = DateTime.UtcNow;
            }
            // Counting the collapse keeps IsConserved true even though the path never enters a
            // queue.
            Interlocked.Increment(ref _collapsed); // accounted: one bulk scan covers it
            return false;
        }

        // At capacity, an incoming item either evicts exactly one lower-ranked item or is dropped
        // itself, so depth never exceeds capacity.
        if (_executable.Count + _high.Count + _normal.Count >= _capacity && !MakeRoom(priority))
        {
            Drop(path);
            return false;
        }

        switch (priority)
        {
            case ScanPriority.Executable:
                _executable.Enqueue(path);
                break;
            case ScanPriority.High:
                _high.Enqueue(path);
                break;
            default:
                _normal.Enqueue(path);
                break;
        }
        return true;
    }

    public bool TryDequeue(out string path)
    {
        using var _ = _gate.EnterScope();
        // Strict priority order: Normal is served only once both higher queues are empty.
        if (_executable.TryDequeue(out path!) ||
            _high.TryDequeue(out path!) ||
            _normal.TryDequeue(out path!))
        {
            Interlocked.Increment(ref _scanned);
            return true;
        }
        path = string.Empty;
        return false;
    }

    public int PendingBulkCount
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _pendingBulk.Count;
        }
    }

    /// <summary>
    /// A bulk scan can complete in a fraction of a second, leaving no visible
    /// delay to use as a quiet period afterwards. This reports a directory
    /// once its own write burst has ended, even if that happened before the
    /// drain loop next polled.
    /// </summary>
    public bool HasQuietBulk()
    {
        using var _ = _gate.EnterScope();
        var now = DateTime.UtcNow;
        // Mutating the dictionary here would invalidate the enumeration, so this only reports and
        // leaves removal to TryDequeueBulk.
        foreach (var (directory, _) in _pendingBulk)
        {
            if (!_rates.TryGetValue(directory, out var rate) ||
                now - rate.Last >= _burstWindow)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Take a pending directory only after its burst has ended.</summary>
    public bool TryDequeueBulk(out string directory)
    {
        using var _ = _gate.EnterScope();
        var now = DateTime.UtcNow;
        foreach (var (candidate, _) in _pendingBulk)
        {
            if (!_rates.TryGetValue(candidate, out var rate) ||
                now - rate.Last >= _burstWindow)
            {
                // Returning straight after Remove keeps the foreach from advancing over a modified
                // dictionary.
                _pendingBulk.Remove(candidate);
                // Removing the rate too makes the next write to this directory start a fresh
                // window.
                _rates.Remove(candidate);
                directory = candidate;
                return true;
            }
        }
        directory = string.Empty;
        return false;
    }

    public void ClearDropped()
    {
        using var _ = _gate.EnterScope();
        _droppedPaths.Clear();
    }

    /// <summary>
    /// The depth at which the queue announces it is falling behind (see
    /// <see cref="DefaultCatchingUpAt"/> for why this is not simply near-full).
    /// </summary>
    public int CatchingUpAt => _catchingUpAt;

    public ScanQueueStatus Status()
    {
        using var _ = _gate.EnterScope();
        var depth = _executable.Count + _high.Count + _normal.Count;
        var dropped = Interlocked.Read(ref _dropped);
        var pending = _pendingBulk.Count;

        // Dropped outranks every other state and persists until the counter is reset, which
        // nothing here does; ClearDropped empties only the path list.
        if (dropped > 0)
        {
            return new ScanQueueStatus(ScanQueueState.Dropped, depth, pending, dropped,
                $"{dropped} file(s) were not scanned during heavy disk activity. " +
                "They will not be scanned by any later pass. Rescan the affected folders.");
        }
        // Any pending bulk directory counts as catching up even when the file queue is empty.
        if (depth >= _catchingUpAt || pending > 0)
        {
            return new ScanQueueStatus(ScanQueueState.CatchingUp, depth, pending, 0,
                $"scanning is behind: {depth} file(s) waiting" +
                (pending > 0 ? $", {pending} folder(s) queued for a bulk scan once writing stops" : "") +
                ". Nothing has been missed.");
        }
        return new ScanQueueStatus(ScanQueueState.Healthy, depth, 0, 0,
            depth == 0 ? "keeping up" : $"keeping up ({depth} waiting)");
    }

    private bool IsBursting(string directory)
    {
        var now = DateTime.UtcNow;
        // The window is fixed from its first write, not sliding: with 5 s and threshold 64, the
        // 64th write within 5 s of the first starts collapsing, and a write after 5 s resets the
        // count to 1.
        if (!_rates.TryGetValue(directory, out var rate) ||
            now - rate.Since > _burstWindow)
        {
            _rates[directory] = (1, now, now);
            return false;
        }
        rate = (rate.Count + 1, rate.Since, now);
        _rates[directory] = rate;
        // A threshold of 1 or less makes the second write in a window collapse, because the first
        // write always resets and returns false.
        return rate.Count >= _burstThreshold;
    }

    private bool MakeRoom(ScanPriority incoming)
    {
        // Eviction order: the oldest Normal goes first for High or Executable; the oldest High
        // goes only for an Executable; Executables are never evicted.
        if (incoming >= ScanPriority.High && _normal.Count > 0)
        {
            Drop(_normal.Dequeue());
            return true;
        }
        if (incoming == ScanPriority.Executable && _high.Count > 0)
        {
            Drop(_high.Dequeue());
            return true;
        }
        return false;
    }

    private void Drop(string path)
    {
        Interlocked.Increment(ref _dropped);
        // The count stays exact while the list is capped at 1000 paths, so a flood cannot grow
        // memory through this list.
        if (_droppedPaths.Count < 1000)
        {
            _droppedPaths.Add(path);
        }
    }

    private static string? SafeDirectory(string path)
    {
        try
        {
            return Path.GetDirectoryName(path);
        }
        // Malformed input is not queueable as a bulk path; a genuine bug
        // (NullReferenceException, out-of-memory) must not be swallowed.
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static readonly HashSet<string> ExecutableExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".sys", ".scr", ".com", ".cpl", ".ocx",
            ".ps1", ".psm1", ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".wsf",
            ".hta", ".jar", ".msi", ".msp", ".lnk", ".zip", ".7z", ".rar", ".cab", ".iso",
        };

    private static readonly string[] HighRiskFragments =
    [
        @"\downloads\", @"\appdata\local\temp\", @"\windows\temp\",
        @"\users\public\", @"\start menu\programs\startup\",
    ];
}

public enum ScanPriority
{
    /// <summary>
    /// Bulk is never assigned by Rank; it sits below Normal in the ordering comparisons.
    /// </summary>
    Bulk = 0,
    Normal = 1,
    High = 2,
    Executable = 3,
}

public enum ScanQueueState
{
    Healthy = 0,
    CatchingUp = 1,
    Dropped = 2,
}

public sealed record ScanQueueStatus(
    ScanQueueState State,
    int Depth,
    int PendingBulkDirectories,
    long Dropped,
    string Detail);
