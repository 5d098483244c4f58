using System.Collections.Concurrent;
using GalvaLia.Detection.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalvaLia.Detection.ClamAV;

/// <summary>
/// Watches real filesystem paths and scans what lands in them.
/// </summary>
/// <remarks>
/// <para>
/// Files are scanned as they arrive rather than on a schedule.
/// </para>
/// <para>
/// Events are debounced per path. A file being written raises many change
/// notifications and may still be open, so scanning on the first notification
/// would hand clamd a partial file. A path is only scanned once it has been
/// quiet for <see cref="ClamAvOptions.DebounceWindow"/>; the next change event
/// re-enqueues it.
/// </para>
/// </remarks>
public sealed class FileScanWatcher : IDisposable
{
    private readonly ClamAvOptions _options;
    private readonly ClamAvScanner _scanner;

    /// <summary>
    /// Scanners additional to ClamAV. Empty when none were supplied, and the
    /// loop then costs one traversal over an empty list.
    /// </summary>
    private readonly IReadOnlyList<IFileDetector> _additional;

    private readonly ILogger<FileScanWatcher> _logger;
    private readonly RescanCooldown _cooldown;

    /// <summary>
    /// Set once, by whoever decides that ClamAV may be used, through
    /// <see cref="ReleaseClamAv"/>.
    /// </summary>
    private bool _clamAvReleased;

    /// <summary>
    /// Files that arrived before <see cref="ReleaseClamAv"/> and were not
    /// scanned yet. They are scanned once ClamAV is released.
    /// </summary>
    private readonly ConcurrentQueue<string> _owed = new();

    /// <summary>
    /// How many owed files were refused because <see cref="_owed"/> was full.
    /// A refused file is recorded in the scanner's unknown-files list, so it
    /// is retried later rather than lost.
    /// </summary>
    private long _owedDropped;

    private Task? _owedPump;

    /// <summary>How often the debounce pump re-offers files whose verdict is due for a retry.</summary>
    public static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(1);
    private DateTimeOffset _lastRetry = DateTimeOffset.UtcNow;

    /// <summary>One pump at a time pays the owed files.</summary>
    private readonly SemaphoreSlim _owedGate = new(1, 1);

    /// <summary>Whether ClamAV has been released for scanning.</summary>
    public bool ClamAvReleased => Volatile.Read(ref _clamAvReleased);

    /// <summary>Files waiting for ClamAV to be released.</summary>
    public int OwedToClamAv => _owed.Count;

    /// <summary>Owed files refused because the owed list was full.</summary>
    public long OwedDropped => Interlocked.Read(ref _owedDropped);

    /// <summary>Whether the daemon is currently answering.</summary>
    public bool DaemonAnswering => _scanner.IsAvailable;

    /// <summary>The daemon endpoint the scanner talks to.</summary>
    public string DaemonEndpoint => _scanner.Endpoint;

    /// <summary>How many times the daemon has failed.</summary>
    public long DaemonFailures => _scanner.DaemonFailures;

    /// <summary>
    /// Holds a file for scanning once ClamAV is released. The owed list is capped at MaxQueueDepth,
    /// the same bound the scan queue uses, and anything over it goes to the scanner's unknown-files
    /// list instead of being held.
    /// </summary>
    private void Owe(string path)
    {
        if (_owed.Count >= _options.MaxQueueDepth)
        {
            Interlocked.Increment(ref _owedDropped);
            // It is not lost: it goes into the scanner's unknown-files list,
            // where the periodic retry offers it again.
            _scanner.Unknown.Unknown(path, "dropped while clamd was starting");
            return;
        }

        // Enqueue before reading the released flag. If ReleaseClamAv runs between a worker's flag
        // check and this line, its pump may already have emptied the queue, so the check below
        // starts another pump to pick this path up.
        _owed.Enqueue(path);

        // If the release happened after this item's owner checked it, start a
        // pump so the item just added is still paid.
        if (ClamAvReleased && !_disposed)
            _owedPump = Task.Run(() => PayOwedAsync(_shutdown.Token));
    }

    /// <summary>ClamAV may now be used; scan what was owed to it.</summary>
    public void ReleaseClamAv()
    {
        // Release only once; later calls neither log nor start another pump.
        if (ClamAvReleased)
            return;

        // The flag is written before the pump starts, so an Owe racing with this call either sees
        // the flag and starts its own pump or enqueues before this pump drains.
        Volatile.Write(ref _clamAvReleased, true);
        _logger.LogInformation("ClamAV released: scanning {Count} file(s) that arrived before clamd answered.", _owed.Count);

        if (!_disposed)
            _owedPump = Task.Run(() => PayOwedAsync(_shutdown.Token));
    }

    /// <summary>
    /// Several pumps can be started, by the release and by late Owe calls; the gate runs them one
    /// after another, and a pump that finds the queue empty simply returns.
    /// </summary>
    private async Task PayOwedAsync(CancellationToken cancellationToken)
    {
        // Waiting on the gate can itself be cancelled at shutdown; the outer catch absorbs that,
        // and the finally must not release a gate that was never taken.
        await _owedGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            while (_owed.TryDequeue(out var path))
            {
                try
                {
                    await ScanWithClamAvAsync(path, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation goes to the outer handler and ends the pump; any file still
                    // queued stays owed.
                    throw;
                }
                catch (Exception ex)
                {
                    // A single failing file must not end the loop and
                    // strand the rest of the backlog.
                    _logger.LogError(ex, "Unexpected failure scanning {Path}.", path);
                }
            }
        }
        catch (OperationCanceledException) { }
        finally { _owedGate.Release(); }
    }

    /// <summary>How many times an additional detector has been run on a file.</summary>
    public long AdditionalScans => Interlocked.Read(ref _additionalScans);

    private long _additionalScans;

    /// <summary>Paths whose rescan was deferred by the cooldown.</summary>
    public long RescansDeferred => _cooldown.Deferred;

    // The scanner's own scratch files are not scanned, but they are counted.
    private long _scratchIgnored;
    public long ScannerScratchIgnored => Interlocked.Read(ref _scratchIgnored);

    // -- Observability -------------------------------------------------------

    /// <summary>
    /// Raised for each detection as it occurs.
    /// </summary>
    public event Action<DetectionResult>? Detected;

    /// <summary>
    /// Fires once per file named in a scan's detections, carrying all of the
    /// detections made in that file.
    /// </summary>
    public event Action<IReadOnlyList<DetectionResult>>? DetectedInFile;

    /// <summary>Instantaneous counters for this watcher.</summary>
    public WatcherStats Stats => new(
        EventsSeen: Interlocked.Read(ref _eventsSeen),
        Coalesced: Interlocked.Read(ref _coalesced),
        Enqueued: Interlocked.Read(ref _enqueued),
        Scanned: Interlocked.Read(ref _scanned),
        DroppedQueueFull: _queue.Dropped,
        CollapsedIntoBulk: _queue.Collapsed,
        WatcherOverflows: Interlocked.Read(ref _watcherOverflows));

    /// <summary>The scan queue's own accounting, for conservation checks.</summary>
    public ScanQueueStatus QueueStatus => _queue.Status();

    /// <summary>Every file the queue has scanned through.</summary>
    public long FilesScanned => _queue.Scanned;

    /// <summary>Bulk scans that have run. A pass that scans nothing still counts, so this is attempts, not successes.</summary>
    public long BulkScansRun => Interlocked.Read(ref _bulkScansRun);

    /// <summary>Files ClamAV could not examine.</summary>
    public long UnexaminedFiles => _scanner.Unknown.Count;

    /// <summary>
    /// The scanner's own list of unexamined files.
    /// </summary>
    public UnknownFiles UnknownNow => _scanner.Unknown;

    private long _retried;

    /// <summary>
    /// How many attempts the unknown-file retry has scheduled, across all
    /// ticks. An attempt counts when it is offered, not when it succeeds.
    /// </summary>
    public long Retried => Interlocked.Read(ref _retried);

    /// <summary>
    /// Re-offers every file whose verdict is due for a retry, from ClamAV and
    /// from every additional detector that tracks unknown files. Driven by
    /// time rather than by a file event.
    /// </summary>
    public int RetryUnknown(DateTimeOffset now)
    {
        // Case-insensitive, so a path that ClamAV and an additional detector both hold as unknown
        // is offered only once per tick.
        var due = new HashSet<string>(_scanner.Unknown.DueForRetry(now), StringComparer.OrdinalIgnoreCase);
        foreach (var extra in _additional.OfType<ITracksUnknownFiles>())
            due.UnionWith(extra.Unknown.DueForRetry(now));
        foreach (var path in due)
        {
            Interlocked.Increment(ref _retried);
            // Retries take the normal path through debounce and cooldown rather than being scanned
            // directly, so a retry can still be deferred by the cooldown.
            Observe(path);
        }
        return due.Count;
    }

    /// <summary>Paths the bounded queue dropped, and bulk directories it holds.</summary>
    public IReadOnlyList<string> DroppedPaths => _queue.DroppedPaths;
    public IReadOnlyList<string> PendingBulkDirectories => _queue.PendingBulkDirectories;

    /// <summary>Whether the queue has accounted for all the work it was given.</summary>
    public bool QueueConserved => _queue.IsConserved;

    /// <summary>Paths coalesced but not yet through the debounce window.</summary>
    public int PendingCount => _pending.Count;

    // Re-stamped on every Observe, so a path is only flushed after it has
    // been quiet for at least DebounceWindow.
    private readonly record struct PendingPath(long Arrival, DateTimeOffset LastSeen);

    /// <summary>
    /// Keyed case-insensitively, so events that differ only in the case of the path coalesce into
    /// one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingPath> _pending =
        new(StringComparer.OrdinalIgnoreCase);

    // Bounded and size-aware.
    private readonly ScanQueue _queue;

    /// <summary>Released once per item on the queue; workers wait on it.</summary>
    private readonly SemaphoreSlim _work = new(0);

    private readonly CancellationTokenSource _shutdown = new();
    private Task _debouncePump = null!;
    private Task[] _scanWorkers = [];
    private bool _disposed;

    // Counters. Read through WatcherStats, across threads.
    private long _eventsSeen, _coalesced, _enqueued, _scanned;
    private int _inFlight;
    private long _watcherOverflows;
    private long _bulkScansRun;

    public FileScanWatcher(
        ClamAvOptions options,
        ClamAvScanner scanner,
        ILogger<FileScanWatcher>? logger = null,
        IReadOnlyList<IFileDetector>? additionalDetectors = null,
        bool deferClamAv = false)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(scanner);
        _options = options;
        // A cooldown of zero or less turns the rescan limit off.
        _cooldown = new RescanCooldown(options.RescanCooldown);
        _scanner = scanner;
        _additional = additionalDetectors ?? [];
        // With deferClamAv false, ClamAV is available from the start and nothing is ever owed.
        _clamAvReleased = !deferClamAv;
        _logger = logger ?? NullLogger<FileScanWatcher>.Instance;
        // Owed files share this MaxQueueDepth bound, so the two queues together can hold up to
        // twice that many paths.
        _queue = new ScanQueue(options.MaxQueueDepth, catchingUpAt: options.CatchingUpAtDepth);
    }

    public IReadOnlyList<string> WatchedDirectories => _watched;
    private readonly List<string> _watched = [];

    /// <summary>
    /// Begin watching. A path that does not exist yet is skipped rather than
    /// fatal, since watched folders are routinely created after the service.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        foreach (var root in _options.WatchedPaths)
        {
            // Checked only once, here; a folder created after Start is not picked up until Start
            // runs again.
            if (!Directory.Exists(root))
            {
                _logger.LogWarning("Not watching {Path}: it does not exist.", root);
                continue;
            }

            try
            {
                var watcher = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    InternalBufferSize = _options.WatcherBufferSize,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };

                watcher.Created += OnChanged;
                watcher.Changed += OnChanged;
                watcher.Renamed += OnRenamed;
                watcher.Error += OnError;

                // Events are enabled before the pumps below start, so early events only build up
                // in _pending until the debounce pump runs.
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
                _watched.Add(root);
                _logger.LogInformation("Watching {Path} for file changes.", root);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not watch {Path}.", root);
            }
        }

        _debouncePump = Task.Run(() => DebouncePumpAsync(_shutdown.Token));

        // At least one worker, even when ScanConcurrency is zero or negative.
        _scanWorkers = new Task[Math.Max(1, _options.ScanConcurrency)];
        for (var i = 0; i < _scanWorkers.Length; i++)
            _scanWorkers[i] = Task.Run(() => ScanWorkerAsync(_shutdown.Token));
    }

    private readonly List<FileSystemWatcher> _watchers = [];

    /// <summary>
    /// Release paths for scanning as each falls quiet, in arrival order.
    ///
    /// The pending dictionary is not emptied in bulk. Every entry that is quiet
    /// is removed through the value-matched conditional removal. If an entry has
    /// been updated since the snapshot, the value no longer matches and the
    /// removal declines, leaving the entry for the next pass.
    /// </summary>
    private async Task DebouncePumpAsync(CancellationToken cancellationToken)
    {
        // Tie the loop cadence to the window, with a floor of 50 ms.
        var tick = TimeSpan.FromMilliseconds(Math.Max(50, _options.DebounceWindow.TotalMilliseconds / 3));

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The delay comes first, so nothing is flushed sooner than one tick after Start.
                await Task.Delay(tick, cancellationToken).ConfigureAwait(false);

                var now = DateTimeOffset.UtcNow;

                // Retry unknown ratings from here rather than on a timer of their own.
                if (now - _lastRetry >= RetryEvery)
                {
                    // _lastRetry is touched only by this loop, so it needs no synchronisation.
                    _lastRetry = now;
                    RetryUnknown(now);
                }

                // A path still in cooldown stays in _pending and is looked at again on each tick
                // until its window lapses.
                var due = _pending
                    .Where(entry => now - entry.Value.LastSeen >= _options.DebounceWindow
                                    && !_cooldown.MustWait(entry.Key, now))
                    .OrderBy(entry => entry.Value.Arrival)
                    .ToList();

                // A bulk directory that has gone quiet needs a wake of its own
                // when no other work is signalled.
                if (_work.CurrentCount == 0 && _queue.HasQuietBulk())
                    _work.Release();

                foreach (var entry in due)
                {
                    // Only a successful removal means we still own the entry's last
                    // observation; otherwise the path was updated after the snapshot
                    // and is considered again on a later pass.
                    if (_pending.TryRemove(entry))
                    {
                        // The cooldown is stamped even when the queue refuses the path, so a
                        // refused path is also held back for the cooldown window.
                        _cooldown.Offered(entry.Key, now);
                        Interlocked.Increment(ref _enqueued);
                        if (_queue.TryEnqueue(entry.Key))
                            _work.Release();
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task ScanWorkerAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // One release per item: a worker wakes only when there is work.
                await _work.WaitAsync(cancellationToken).ConfigureAwait(false);

                // A wake with no individual item is either a bulk wake or one left over from an
                // item another worker already took; in both cases a bulk directory is tried before
                // waiting again.
                if (!_queue.TryDequeue(out var path))
                {
                    // Bulk directories are only taken once no individual work is pending.
                    if (_queue.TryDequeueBulk(out var directory))
                    {
                        Interlocked.Increment(ref _inFlight);
                        try { await ScanBulkAsync(directory, cancellationToken).ConfigureAwait(false); }
                        finally { Interlocked.Decrement(ref _inFlight); }
                    }
                    continue;
                }

                Interlocked.Increment(ref _inFlight);
                try
                {
                    try
                    {
                        // Until ClamAV is released, the file is owed to it instead.
                        if (Volatile.Read(ref _clamAvReleased))
                            await ScanWithClamAvAsync(path, cancellationToken).ConfigureAwait(false);
                        else
                            Owe(path);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Unexpected failure scanning {Path}.", path);
                    }

                    // Independent of ClamAV availability.
                    await ScanWithAdditionalAsync(path, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    Interlocked.Decrement(ref _inFlight);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task ScanWithClamAvAsync(string path, CancellationToken cancellationToken)
    {
        var hits = await _scanner.ScanAsync(path, cancellationToken).ConfigureAwait(false);
        Interlocked.Increment(ref _scanned);
        Publish(hits);
    }

    private void Publish(IReadOnlyList<DetectionResult> hits)
    {
        if (hits.Count == 0)
            return;

        foreach (var hit in hits)
            Detected?.Invoke(hit);

        // Group by the file each detection was made in. Detections that name
        // no file are grouped together.
        foreach (var group in hits.GroupBy(h =>
            h.MatchedFields.TryGetValue("TargetFilename", out var f) ? f ?? "" : ""))
        {
            DetectedInFile?.Invoke([.. group]);
        }
    }

    private async Task ScanWithAdditionalAsync(string path, CancellationToken cancellationToken)
    {
        foreach (var extra in _additional)
        {
            // An unavailable detector is skipped without recording the file anywhere, so this
            // method does not itself retry it later.
            if (!extra.IsAvailable)
                continue;

            try
            {
                // Counted before the call, so a scan that throws still counts as a run.
                Interlocked.Increment(ref _additionalScans);
                var hits = await extra.ScanAsync(path, cancellationToken).ConfigureAwait(false);
                Publish(hits);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Detector} failed scanning {Path}.", extra.Name, path);
            }
        }
    }

    private async Task ScanBulkAsync(string directory, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Bulk scanning {Directory} now that writing has stopped.", directory);
        Interlocked.Increment(ref _bulkScansRun);

        try
        {
            if (Volatile.Read(ref _clamAvReleased))
            {
                // Non-recursive: only files directly in the directory are scanned; subdirectories
                // are not.
                var hits = await _scanner.ScanFolderAsync(directory, recursive: false, cancellationToken)
                    .ConfigureAwait(false);
                Publish(hits);
            }
            else
            {
                // Before the release, the directory's files are owed to ClamAV.
                foreach (var path in Directory.EnumerateFiles(directory))
                    Owe(path);
            }

            // The additional detectors see the directory's files too.
            if (_additional.Count > 0)
            {
                // The directory is listed a second time, so files added or removed between the two
                // listings may reach only one of ClamAV or the detectors.
                foreach (var path in Directory.EnumerateFiles(directory))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // This method itself swallows additional detector failures.
                    await ScanWithAdditionalAsync(path, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A directory removed or locked partway through ends its bulk scan here; cancellation
            // and other exceptions carry on to the worker.
            _logger.LogInformation(ex, "Bulk scan of {Directory} did not complete.", directory);
        }
    }

    /// <summary>
    /// Block until everything that has been observed so far has been scanned.
    /// Intended for tests; production callers should never need it.
    /// </summary>
    public async Task DrainAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;

        while (DateTimeOffset.UtcNow < deadline)
        {
            if (IsDrained())
            {
                // A file can still be in flight between the queue and the
                // daemon, so require two consecutive quiet observations.
                await Task.Delay(150, cancellationToken).ConfigureAwait(false);
                if (IsDrained())
                    return;
            }

            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        }
    }

    private bool IsDrained() =>
        _pending.IsEmpty
        && _queue.Depth == 0
        && _queue.PendingBulkCount == 0
        && Volatile.Read(ref _inFlight) == 0
        && (!ClamAvReleased || _owed.IsEmpty);

    /// <summary>Watcher events are signals, not proof that this process wrote the file.</summary>
    private void Observe(string path)
    {
        Interlocked.Increment(ref _eventsSeen);

        // The scanner's own scratch files are counted, not scanned.
        if (ScannerScratch.IsScratch(path)) { Interlocked.Increment(ref _scratchIgnored); return; }

        var isNew = true;

        // The add factory can run more than once under contention, which would skip arrival
        // numbers; the order is kept, only gaps appear. isNew is cleared only when an existing
        // entry was updated.
        _pending.AddOrUpdate(
            path,
            _ => new PendingPath(Interlocked.Increment(ref _arrivals), DateTimeOffset.UtcNow),
            (_, existing) =>
            {
                isNew = false;
                // Arrival is kept, so a path that keeps changing holds its place in the release
                // order while its quiet period starts over.
                return existing with { LastSeen = DateTimeOffset.UtcNow };
            });

        if (!isNew)
            Interlocked.Increment(ref _coalesced);
    }

    // Monotonic arrival stamp; the debounce pump releases paths in this order.
    private long _arrivals;

    private void OnChanged(object sender, FileSystemEventArgs e) => Observe(e.FullPath);
    private void OnRenamed(object sender, RenamedEventArgs e) => Observe(e.FullPath);

    /// <summary>
    /// Counted as an overflow for every watcher error, whatever its cause.
    /// </summary>
    private void OnError(object sender, ErrorEventArgs e)
    {
        Interlocked.Increment(ref _watcherOverflows);
        _logger.LogWarning(e.GetException(),
            "File watcher buffer overflowed; some file changes were not delivered. "
            + "Consider raising WatcherBufferSize or narrowing the watched paths.");
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // Event sources are stopped first, so no new Observe calls arrive while the pumps wind
        // down.
        foreach (var watcher in _watchers)
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
        _watchers.Clear();

        _shutdown.Cancel();
        try
        {
            // Bounded wait for the pumps; _shutdown is already cancelled.
            var pumps = new List<Task>(_scanWorkers);
            if (_debouncePump is not null) pumps.Add(_debouncePump);
            if (_owedPump is not null) pumps.Add(_owedPump);
            // After the timeout, pumps still running are abandoned; the disposals below can then
            // make their next semaphore call throw ObjectDisposedException.
            Task.WaitAll([.. pumps], TimeSpan.FromSeconds(5));
        }
        catch (AggregateException) { }

        _shutdown.Dispose();
        _work.Dispose();
        _owedGate.Dispose();
    }
}
