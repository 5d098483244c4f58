/*
 * Runs an on-demand scan over a folder, or over a single file, in two phases. First, one pass
 * lists the files and drops those that are excluded, declared safe or declared unreadable, plus,
 * in quick mode, signed files under the Windows folder. Then dedicated threads drain a shared
 * queue of what remains. FolderScanSetup brings in the engine callbacks, size limits and caches.
 * FolderScanProgress is written by both phases and read by an observer at the same time, and every
 * worker adds to FolderScanReport's counters through Interlocked calls. A verdict is remembered in
 * the cache only when a file had no hits and no engine branch marked it unexamined.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Principal;
using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.ClamAV;
using GalvaLia.Detection.Sigma;
using GalvaLia.Detection.Yara;
using GalvaLia.Common.Platform;

namespace GalvaLia.Engine;

public sealed record FolderScanSetup
{
    /// <summary>
    /// Null turns ClamAV off: RunAsync leaves it out of Order and ScanOne skips it. The returned
    /// task is waited on synchronously from a worker thread.
    /// </summary>
    public Func<string, CancellationToken, Task<ClamFileVerdict>>? ClamAv { get; init; }

    /// <summary>
    /// 100 MiB. A file whose listed length is above this is counted as ClamAV too large without
    /// calling ClamAv, and it is then never remembered as clean.
    /// </summary>
    public long ClamAvMaxBytes { get; init; } = 100L * 1024 * 1024;

    /// <summary>
    /// Null turns YARA off. It is called synchronously on the worker thread.
    /// </summary>
    public Func<string, YaraFileVerdict>? Yara { get; init; }

    /// <summary>
    /// 64 MiB, checked against the length found during listing, as for ClamAV.
    /// </summary>
    public long YaraMaxBytes { get; init; } = 64L * 1024 * 1024;

    /// <summary>
    /// A file matches an entry when it equals Path (ignoring case) or lies under it. The first
    /// matching entry's Verdict becomes the key counted in FolderScanReport.Excluded.
    /// </summary>
    public IReadOnlyList<(string Path, string Verdict)> Exclusions { get; init; } = [];

    /// <summary>The quick check: operating system and programs only.</summary>
    public bool Quick { get; init; }
    /// <summary>
    /// Read only when Quick is set, to limit the signature skip to files under this folder.
    /// </summary>
    public string WindowsRoot { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    /// <summary>
    /// Used directly when SignatureCache is null, otherwise handed to the cache as the check it
    /// runs.
    /// </summary>
    public Func<string, bool> IsSignedByMicrosoft { get; init; } = Authenticode.IsSignedByMicrosoft;

    public SignatureVerdictCache? SignatureCache { get; init; }
    /// <summary>
    /// Both predicates run for each listed file. A true from either one counts the file under
    /// "declared safe", so unreadable files land in that same bucket.
    /// </summary>
    public Func<string, bool> DeclaredSafe { get; init; } = _ => false;
    public Func<string, bool> DeclaredUnreadable { get; init; } = _ => false;

    /// <summary>
    /// What other scans already decided about this exact file — see
    /// <see cref="ScanVerdictCache"/>.
    /// </summary>
    public ScanVerdictCache? Cache { get; init; }
    /// <summary>
    /// The signature set's stamp — the same for every file in one scan, so it is
    /// resolved once rather than queried per file.
    /// </summary>
    public string CacheStamp { get; init; } = "";

    /// <summary>
    /// Called with every result as it lands, before the scan ends: a hit should not
    /// wait for the accounting to finish.
    /// </summary>
    public Action<IReadOnlyList<DetectionResult>> OnHits { get; init; } = _ => { };

    /// <summary>
    /// Worker count — <see cref="DefaultWorkers"/> by default.
    /// </summary>
    public int Workers { get; init; } = DefaultWorkers;

    /// <summary>
    /// For example, 4 processors give 2 workers, 2 processors give 1 (the clamp floor) and 16
    /// processors give 8 (the ceiling).
    /// </summary>
    public static int DefaultWorkers => WorkersFor(Environment.ProcessorCount);

    /// <summary>The same rule for any count — what the start view offers as fitting choices.</summary>
    public static int WorkersFor(int processors)
        => Math.Clamp(processors - 2, 1, 8);

    /// <summary>
    /// Applied to each worker thread when it is created.
    /// </summary>
    public ThreadPriority WorkerPriority { get; init; } = ThreadPriority.BelowNormal;

    /// <summary>Live counts for an observer, shared with the scan in flight.</summary>
    public FolderScanProgress Progress { get; init; } = new();
}

/// <summary>What a running scan has found so far, readable while it scans.</summary>
public sealed class FolderScanProgress
{
    private long _listed;
    /// <summary>
    /// Stays -1 until Listing runs; Fraction reads -1 as "total not known yet".
    /// </summary>
    private long _total = -1;
    private long _done;
    private long _bytesTotal;
    private long _bytesDone;
    private long _hits;
    /// <summary>
    /// Stopwatch timestamp taken when listing ends. Zero means scanning has not begun, so
    /// ScanningSeconds reports 0.
    /// </summary>
    private long _listedAt;
    private int _listingStarted;
    /// <summary>
    /// The path most recently started by any worker. With several workers it is whichever one wrote
    /// last.
    /// </summary>
    private string _current = "";

    public long Listed => Interlocked.Read(ref _listed);
    public long Total => Interlocked.Read(ref _total);
    public long Done => Interlocked.Read(ref _done);
    public long BytesTotal => Interlocked.Read(ref _bytesTotal);
    public long BytesDone => Interlocked.Read(ref _bytesDone);
    public long Hits => Interlocked.Read(ref _hits);
    public string Current => Volatile.Read(ref _current);

    public double ScanningSeconds
    {
        get
        {
            var start = Interlocked.Read(ref _listedAt);
            return start != 0 ? Stopwatch.GetElapsedTime(start).TotalSeconds : 0;
        }
    }

    public bool ListingStarted => Volatile.Read(ref _listingStarted) != 0;

    internal void StartListing() => Volatile.Write(ref _listingStarted, 1);

    internal void OneListed() => Interlocked.Increment(ref _listed);

    /// <summary>
    /// Each Interlocked.Exchange is a full fence, and Total is written after BytesTotal. A reader
    /// that sees Total set therefore also sees BytesTotal.
    /// </summary>
    internal void Listing(long files, long bytes)
    {
        Interlocked.Exchange(ref _bytesTotal, bytes);
        Interlocked.Exchange(ref _total, files);
        Interlocked.Exchange(ref _listedAt, Stopwatch.GetTimestamp());
    }

    internal void Starting(string path) => Volatile.Write(ref _current, path);

    /// <summary>
    /// Called from ScanOne's finally, so absent and cached files also advance Done and BytesDone,
    /// using their listed length.
    /// </summary>
    internal void Finished(long bytes)
    {
        Interlocked.Add(ref _bytesDone, bytes);
        Interlocked.Increment(ref _done);
    }

    internal void Found(int hits) => Interlocked.Add(ref _hits, hits);

    /// <summary>Share of the work done, averaging files and bytes; null while the listing is unknown.</summary>
    public double? Fraction()
    {
        var total = Total;
        if (total < 0)
            return null;
        if (total == 0)
            return 1;
        // Example: Total 10, Done 5, BytesTotal 1000, BytesDone 100 gives byFiles 0.5 and byBytes
        // 0.1, so the result is 0.3. When every listed length is 0, byBytes falls back to byFiles.
        var byFiles = Math.Min(1d, (double)Done / total);
        var bytesTotal = BytesTotal;
        var byBytes = bytesTotal > 0 ? Math.Min(1d, (double)BytesDone / bytesTotal) : byFiles;
        return (byFiles + byBytes) / 2;
    }

    /// <summary>Estimated time remaining; null until there is enough progress to extrapolate from.</summary>
    public static double? SecondsLeft(double? fraction, double scanningSeconds)
    {
        // Below 1% done or under 2 seconds of scanning, the estimate is too noisy and null is
        // returned. Example: 0.25 done after 30 seconds gives 30 × 0.75 / 0.25 = 90 seconds.
        if (fraction is not double done || done < 0.01 || scanningSeconds < 2)
            return null;
        return done >= 1 ? 0 : scanningSeconds * (1 - done) / done;
    }
}

/// <summary>What a scan found — and, because "no findings" needs teeth, what it could not examine.</summary>
public sealed class FolderScanReport
{
    /// <summary>
    /// Engine names in fixed ClamAV-then-YARA order, holding only those configured.
    /// </summary>
    public IReadOnlyList<string> Order { get; internal set; } = [];
    /// <summary>
    /// -1 means no worker has reported yet; SawPriority replaces it only from that sentinel.
    /// </summary>
    private int _priority = -1;
    /// <summary>
    /// Incremented by FolderScanner through Interlocked; the public getters read these fields
    /// without it.
    /// </summary>
    internal long _found;
    internal long _absent;
    internal long _quickSkipped;
    /// <summary>
    /// Files whose unchanged stamp carried a remembered verdict.
    /// </summary>
    internal long _cached;
    /// <summary>
    /// Files that got past the cache check and were handed to the engines.
    /// </summary>
    internal long _notCachedFull;
    internal long _clamClean;
    internal long _clamDetected;
    internal long _clamNoVerdict;
    internal long _clamTooLarge;
    internal long _clamStreamed;
    internal long _yaraClean;
    internal long _yaraMatched;
    internal long _yaraNoVerdict;
    internal long _yaraTooLarge;
    internal long _yaraOther;
    /// <summary>
    /// Summed across all workers, so these totals can exceed ScanSeconds of wall-clock time.
    /// </summary>
    internal long _clamTicks;
    internal long _yaraTicks;
    internal long _responseTicks;

    /// <summary>
    /// Detections found.
    /// </summary>
    public long Found => _found;

    /// <summary>Paths given, by the way they were excluded.</summary>
    public ConcurrentDictionary<string, long> Excluded { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Sums every exclusion key, including "declared safe" and "excluded from ClamAV". The latter
    /// is added during scanning, after the file was already queued.
    /// </summary>
    public long ExcludedTotal => Excluded.Values.Sum();
    public long Absent => _absent;
    /// <summary>Files the quick check skipped because Microsoft's signature was present.</summary>
    public long QuickSkipped => _quickSkipped;
    /// <summary>Unchanged files that kept their remembered verdict — the main reason an incremental scan is fast.</summary>
    public long Cached => _cached;
    public long NotCachedFull => _notCachedFull;
    public long ClamClean => _clamClean;
    public long ClamDetected => _clamDetected;
    public long ClamNoVerdict => _clamNoVerdict;
    public long ClamTooLarge => _clamTooLarge;
    public long ClamStreamed => _clamStreamed;
    public long YaraClean => _yaraClean;
    public long YaraMatched => _yaraMatched;
    public long YaraNoVerdict => _yaraNoVerdict;
    public long YaraTooLarge => _yaraTooLarge;
    public long YaraOther => _yaraOther;

    /// <summary>Findings as they are reported.</summary>
    public ConcurrentQueue<DetectionResult> Hits { get; } = new();

    /// <summary>
    /// Files a detector worked on and gave up: engine, path, why.
    /// </summary>
    public ConcurrentQueue<UnexaminedFile> UnexaminedFiles { get; } = new();

    /// <summary>Gave-up lookups: ClamAV's and YARA's files without a verdict.</summary>
    public long Unexamined => ClamNoVerdict + YaraNoVerdict;

    /// <summary>What enumerating the folder cost.</summary>
    public double EnumerateSeconds { get; internal set; }
    /// <summary>
    /// Wall-clock time from starting the first worker until every worker task has completed.
    /// </summary>
    public double ScanSeconds { get; internal set; }
    public double ClamAvSeconds => TimeSpan.FromTicks(Interlocked.Read(ref _clamTicks)).TotalSeconds;
    public double YaraSeconds => TimeSpan.FromTicks(Interlocked.Read(ref _yaraTicks)).TotalSeconds;
    public double ResponseSeconds => TimeSpan.FromTicks(Interlocked.Read(ref _responseTicks)).TotalSeconds;
    /// <summary>Workers as resolved.</summary>
    public int Workers { get; internal set; }

    /// <summary>The first priority a worker reported running at; null if none did.</summary>
    public ThreadPriority? WorkerPriority
    {
        get
        {
            var priority = Volatile.Read(ref _priority);
            return priority < 0 ? null : (ThreadPriority)priority;
        }
    }

    /// <summary>
    /// The compare-exchange succeeds only while the field is still -1, so later reports from other
    /// workers are ignored.
    /// </summary>
    internal void SawPriority(ThreadPriority priority)
        => Interlocked.CompareExchange(ref _priority, (int)priority, -1);

    public string CacheNote { get; internal set; } = "";
}

/// <summary>A file a detector could not examine: where, which engine, why, and how long it tried.</summary>
public sealed record UnexaminedFile(string Path, string Engine, string Reason, double Seconds);

/// <summary>
/// The walk behind an on-demand scan: lists the target, then has <see cref="FolderScanSetup.Workers"/>
/// threads put every listed file through ClamAV and YARA, counting into a <see cref="FolderScanReport"/>
/// and the live <see cref="FolderScanProgress"/>. A file no engine could read is listed as unexamined,
/// never counted clean.
/// </summary>
public static class FolderScanner
{
    /// <summary>
    /// Cancellation during listing throws at once. During scanning, workers stop taking new files,
    /// and the method throws once they have all returned. Exceptions other than
    /// OperationCanceledException from a worker propagate out of the await.
    /// </summary>
    public static async Task<FolderScanReport> RunAsync(string target, bool singleFile, FolderScanSetup setup,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(setup);
        // The index filter keeps "ClamAV" (index 0) when ClamAv is set and "YARA" (index 1) when
        // Yara is set.
        var report = new FolderScanReport { Order = [.. new[] { "ClamAV", "YARA" }.Where((_, i) => i == 0 ? setup.ClamAv is not null : setup.Yara is not null)] };
        var progress = setup.Progress;
        var listing = Stopwatch.StartNew();
        progress.StartListing();

        var files = new List<(string Path, long Length)>();
        long bytes = 0;
        // With singleFile, target is taken as the only path without enumeration. Otherwise reparse
        // points are not followed and folders that cannot be opened are skipped.
        IEnumerable<string> candidates = singleFile
            ? [target]
            : Directory.EnumerateFiles(target, "*", new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint,
            });
        foreach (var file in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress.OneListed();
            // Checks run in order: exclusions, then declared predicates, then the quick skip. Each
            // file is counted in at most one of these.
            if (ExcludedBy(setup, file) is { } why)
            {
                report.Excluded.AddOrUpdate(why, 1, (_, n) => n + 1);
                continue;
            }
            if (setup.DeclaredSafe(file) || setup.DeclaredUnreadable(file))
            {
                report.Excluded.AddOrUpdate("declared safe", 1, (_, n) => n + 1);
                continue;
            }
            // The signature lookup only happens for files under WindowsRoot. When a SignatureCache
            // is present, it answers instead of calling the check directly.
            if (setup.Quick && EngineHost.IsUnderFolder(file, setup.WindowsRoot)
                && (setup.SignatureCache?.IsSignedByMicrosoft(file, setup.IsSignedByMicrosoft) ?? setup.IsSignedByMicrosoft(file)))
            {
                Interlocked.Increment(ref report._quickSkipped);
                continue;
            }
            long length;
            // A file whose length cannot be read is still queued with length 0, so the engines get
            // to report on it.
            try { length = new FileInfo(file).Length; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { length = 0; }
            files.Add((file, length));
            bytes += length;
        }
        progress.Listing(files.Count, bytes);
        report.EnumerateSeconds = listing.Elapsed.TotalSeconds;

        // The cache is used only when Cache is set and Begin returns true for this scan's stamp.
        var useCache = setup.Cache?.Begin(setup.CacheStamp) ?? false;
        var queue = new System.Collections.Concurrent.ConcurrentQueue<(string Path, long Length)>(files);
        // Example: Workers 6 with 3 files gives 3 threads, and no files still gives 1. A Workers
        // value of 0 or less is raised to 1.
        var workers = Math.Max(1, Math.Min(setup.Workers, Math.Max(1, files.Count)));
        report.Workers = workers;
        var scanning = Stopwatch.StartNew();
        var done = new List<Task>();
        for (var i = 0; i < workers; i++)
        {
            // Running continuations asynchronously keeps the awaiting code from continuing on a
            // worker thread when that worker completes the task.
            var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                try
                {
                    report.SawPriority(Thread.CurrentThread.Priority);
                    // Cancellation is checked before each dequeue; files not yet taken stay in the
                    // queue unscanned.
                    while (!cancellationToken.IsCancellationRequested && queue.TryDequeue(out var item))
                        ScanOne(item.Path, item.Length, setup, report, useCache, cancellationToken);
                    finished.TrySetResult();
                }
                catch (Exception e)
                {
                    // An exception from ScanOne ends only this worker. The others keep draining
                    // the queue, and Task.WhenAll reports the failure once all have finished.
                    finished.TrySetException(e);
                }
            })
            { IsBackground = true, Priority = setup.WorkerPriority, Name = "GalvaLia folder scan" };
            thread.Start();
            done.Add(finished.Task);
        }
        try
        {
            // A swallowed OperationCanceledException is rethrown below only if this token was
            // cancelled. Otherwise the report is returned.
            await Task.WhenAll(done).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        report.ScanSeconds = scanning.Elapsed.TotalSeconds;
        cancellationToken.ThrowIfCancellationRequested();
        return report;
    }

    /// <summary>
    /// Exclusions are tested in list order, and the first match wins.
    /// </summary>
    private static string? ExcludedBy(FolderScanSetup setup, string file)
    {
        foreach (var (path, verdict) in setup.Exclusions)
        {
            if (string.Equals(file, path, StringComparison.OrdinalIgnoreCase) || EngineHost.IsUnderFolder(file, path))
                return verdict;
        }
        return null;
    }

    private static void ScanOne(string file, long length, FolderScanSetup setup, FolderScanReport report,
        bool useCache, CancellationToken cancellationToken)
    {
        var progress = setup.Progress;
        progress.Starting(file);
        try
        {
            // The file may have been removed since it was listed.
            if (!File.Exists(file))
            {
                Interlocked.Increment(ref report._absent);
                return;
            }
            // Null when caching is off or the identity cannot be read; such files are neither
            // served from the cache nor remembered.
            var identity = useCache ? FileIdentity.TryRead(file) : null;
            // useCache is only true when Cache was non-null, so the null-forgiving access holds
            // here.
            if (identity is { } known && setup.Cache!.IsKnownClean(file, known))
            {
                Interlocked.Increment(ref report._cached);
                return;
            }
            Interlocked.Increment(ref report._notCachedFull);

            var hits = new List<DetectionResult>();
            var examined = true;
            if (setup.ClamAv is { } clam)
            {
                // Compared against the length recorded during listing, not a fresh read.
                if (length > setup.ClamAvMaxBytes)
                {
                    Interlocked.Increment(ref report._clamTooLarge);
                    examined = false;
                }
                else
                {
                    var clock = Stopwatch.StartNew();
                    // Blocks this dedicated worker thread until ClamAV answers.
                    var verdict = clam(file, cancellationToken).GetAwaiter().GetResult();
                    Interlocked.Add(ref report._clamTicks, clock.Elapsed.Ticks);
                    // Streamed is counted regardless of which outcome follows.
                    if (verdict.Streamed) Interlocked.Increment(ref report._clamStreamed);
                    switch (verdict.Outcome)
                    {
                        case ClamFileOutcome.Clean: Interlocked.Increment(ref report._clamClean); break;
                        case ClamFileOutcome.Detected:
                            Interlocked.Increment(ref report._clamDetected);
                            hits.AddRange(verdict.Hits);
                            break;
                        case ClamFileOutcome.TooLarge: Interlocked.Increment(ref report._clamTooLarge); examined = false; break;
                        // Returns before YARA runs and before any caching; the finally still marks
                        // the file finished.
                        case ClamFileOutcome.Absent: Interlocked.Increment(ref report._absent); return;
                        // YARA still runs afterwards, but the file is no longer eligible to be
                        // remembered as clean.
                        case ClamFileOutcome.Excluded: report.Excluded.AddOrUpdate("excluded from ClamAV", 1, (_, n) => n + 1); examined = false; break;
                        // Any other outcome counts as no verdict. It is recorded with ClamAV's own
                        // reason, or a fallback when that reason is empty.
                        default:
                            Interlocked.Increment(ref report._clamNoVerdict);
                            report.UnexaminedFiles.Enqueue(new UnexaminedFile(file, "ClamAV",
                                verdict.Why.Length > 0 ? verdict.Why : "clamd gave no verdict", clock.Elapsed.TotalSeconds));
                            examined = false;
                            break;
                    }
                }
            }
            if (setup.Yara is { } yara)
            {
                if (length > setup.YaraMaxBytes)
                {
                    Interlocked.Increment(ref report._yaraTooLarge);
                    examined = false;
                }
                else
                {
                    var clock = Stopwatch.StartNew();
                    var verdict = yara(file);
                    Interlocked.Add(ref report._yaraTicks, clock.Elapsed.Ticks);
                    switch (verdict.Outcome)
                    {
                        case YaraFileOutcome.Clean: Interlocked.Increment(ref report._yaraClean); break;
                        case YaraFileOutcome.Matched:
                            Interlocked.Increment(ref report._yaraMatched);
                            hits.AddRange(verdict.Hits);
                            break;
                        case YaraFileOutcome.TooLarge: Interlocked.Increment(ref report._yaraTooLarge); examined = false; break;
                        case YaraFileOutcome.NoVerdict:
                            Interlocked.Increment(ref report._yaraNoVerdict);
                            report.UnexaminedFiles.Enqueue(new UnexaminedFile(file, "YARA", "YARA could not read or finish it",
                                clock.Elapsed.TotalSeconds));
                            examined = false;
                            break;
                        // Unlisted YARA outcomes are counted in YaraOther but leave examined true,
                        // so the file can still be cached as clean.
                        default: Interlocked.Increment(ref report._yaraOther); break;
                    }
                }
            }

            // Hits from both engines are reported together. OnHits runs on this worker thread, its
            // time goes into ResponseSeconds, and an exception from it ends this worker.
            if (hits.Count > 0)
            {
                Interlocked.Add(ref report._found, hits.Count);
                progress.Found(hits.Count);
                foreach (var hit in hits) report.Hits.Enqueue(hit);
                var clock = Stopwatch.StartNew();
                setup.OnHits(hits);
                Interlocked.Add(ref report._responseTicks, clock.Elapsed.Ticks);
            }
            else if (examined && identity is { } read)
            {
                setup.Cache!.RememberClean(file, read, setup.CacheStamp);
            }
        }
        finally
        {
            // Uses the listed length, so BytesDone ends equal to BytesTotal once every queued file
            // is processed.
            progress.Finished(length);
        }
    }
}
