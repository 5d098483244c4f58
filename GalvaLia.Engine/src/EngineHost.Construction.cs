/*
 * Constructs the engine host and holds the state its partial parts share, plus several of its
 * operations. The constructor only stores the options, the logger and the start time, and opens
 * the detection journal. Named locks guard the fields whose comments point to them. Response work
 * and memory-scan requests go through bounded single-reader channels whose writers wait when full.
 * The telemetry reader's notes are kept as `Interlocked` tick counts that `CollectorBroken` reads.
 * Real-time watching starts only after clamd answers and YARA has compiled. An on-demand scan
 * builds a `FolderScanSetup` and turns the report into a command result. A detection's process
 * memory is scanned with YARA, and the result is written back to its journal record.
 */
using System.Collections.Concurrent;
using System.Security;
using System.Threading.Channels;
using GalvaLia.AICore.Scoring;
using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.ClamAV;
using GalvaLia.Detection.Reasoning;
using GalvaLia.Detection.Sigma;
using GalvaLia.Detection.Yara;
using GalvaLia.Engine.Contract;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalvaLia.Engine;

/// <summary>
/// The engine's construction, the state its other parts share, and the members the service and the
/// telemetry readers call.
/// </summary>
public sealed partial class EngineHost : IDisposable
{
    public EngineHost(EngineOptions options, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        // A missing logger becomes the no-op logger, so logging calls never need a null check.
        _logger = logger ?? NullLogger.Instance;
        // Taken from the injected clock rather than the system time, so tests that substitute the
        // clock see a matching start.
        _started = options.Clock.GetLocalNow();
        // The journal exists from construction onward, so `Journal` is never null for any caller.
        Journal = new DetectionJournal(options.JournalPath, options.JournalCapacity, _logger, options.PendingExplanationCeiling);
    }

    /// <summary>Every detection the engine holds; the pipes publish from it.</summary>
    public DetectionJournal Journal { get; }

    /// <summary>Something a status line shows changed.</summary>
    public event Action? StatusChanged;

    /// <summary>A declaration made the engine forget a file and its incidents.</summary>
    public event Action<ForgottenFile>? Forgot;

    /// <summary>The automatic response to this detection id is about to run.</summary>
    public event Action<string>? ResponseStarting;

    // ---- shared state ----

    private const int AwaitingModelCapacity = 500;

    /// <summary>
    /// One lock per concern. The field comments below name the lock that guards each shared
    /// collection.
    /// </summary>
    private readonly Lock _pipelineGate = new();
    private readonly Lock _awaitingGate = new();
    private readonly Lock _earlyGate = new();
    private readonly Lock _flowGate = new();
    private readonly Lock _timingGate = new();
    private readonly Lock _scanStateGate = new();
    private readonly Lock _logNewestGate = new();

    private readonly List<ReasoningCandidate> _awaitingModel = [];
    private readonly ProvisionalIncidents _provisional = new();
    /// <summary>
    /// Bounded at `ResponseQueueCapacity` in `Wait` mode: a full queue makes writers wait instead
    /// of dropping work. Exactly one reader drains it.
    /// </summary>
    private readonly Channel<ResponseWork> _responses = Channel.CreateBounded<ResponseWork>(
        new BoundedChannelOptions(ResponseQueueCapacity) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });
    /// <summary>
    /// Holds at most 32 pending memory scans, with writers waiting when full. Each item carries the
    /// record id that `ScanMemory` revises.
    /// </summary>
    private readonly Channel<(DetectionSubject Subject, string RecordId)> _memoryScans = Channel.CreateBounded<(DetectionSubject, string)>(
        new BoundedChannelOptions(32) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });

    /// <summary>Per pid, when early containment was last asked for it. Under the pipeline gate.</summary>
    private readonly Dictionary<int, DateTimeOffset> _earlyRequested = [];
    /// <summary>Per pid, what early containment did, until an incident adopts it. Under the early gate.</summary>
    private readonly Dictionary<int, EarlyOutcome> _earlyContained = [];
    /// <summary>Per event sequence, its telemetry time and when it matched. Under the pipeline gate.</summary>
    private readonly Dictionary<long, (DateTimeOffset Telemetry, DateTimeOffset Seen)> _matchSeen = [];
    /// <summary>
    /// Keyed ignoring case, so paths that differ only in letter case share one entry.
    /// </summary>
    private readonly HashSet<string> _declaredSafeLogged = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (long Length, long Written, int Version, bool Safe)> _declaredSafeSeen = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _ownProgramLogged = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed ordinally: event kind names that differ in case are counted apart.
    /// </summary>
    private readonly Dictionary<string, long> _eventsByKind = new(StringComparer.Ordinal);
    private readonly List<TimingSample> _timings = [];
    /// <summary>
    /// Concurrent dictionaries, so these three are read and written without any of the named locks.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _goneSeen = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _shownActions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _withdrawn = new(StringComparer.Ordinal);

    /// <summary>One on-demand scan at a time.</summary>
    private readonly SemaphoreSlim ScanGate = new(1, 1);
    /// <summary>
    /// Starts empty, so a client asking before any scan gets a blank scan state rather than null.
    /// </summary>
    private ScanLive _lastScan = new();
    private readonly ScanVerdictCache _scanCache = new();
    private readonly SignatureVerdictCache _signatureCache = new();

    private TelemetryProfile? _telemetry;
    /// <summary>
    /// Starts at the `EtwLossNotReported` marker; a loss report or a sequence gap replaces it with
    /// a real count.
    /// </summary>
    private long _etwLost = EtwLossNotReported;
    private DateTimeOffset _lastEvent;
    private DateTimeOffset _reconciledAt;
    /// <summary>
    /// `MinValue` is earlier than any clock reading, so the first comparison against it always
    /// finds enough time has passed.
    /// </summary>
    private DateTimeOffset _unexaminedWarnedAt = DateTimeOffset.MinValue;
    private DateTimeOffset _logNewestAsked = DateTimeOffset.MinValue;

    private string _buildUpWaiting = "";
    private string _openedWithout = "";
    /// <summary>
    /// Status shown until telemetry reports for the first time.
    /// </summary>
    private string _telemetryState = "loading";
    private string _telemetryDetail = "no telemetry source has reported yet";
    /// <summary>
    /// Model, triage, watcher and YARA all start as "off" with a reason, and their start-up code
    /// overwrites these values.
    /// </summary>
    private string _modelState = "off";
    private string _modelDetail = "not started";
    private string _triageState = "off";
    private string _triageDetail = "the triage tier starts after the deep model has loaded";
    private string _triageModel = "";
    private string _watcherState = "off";
    private string _watcherDetail = "not started";
    private string _yaraState = "off";
    private string _yaraDetail = "not started";
    private string _reasoningThreadsText = "not measured yet";

    // ---- telemetry reader notes ----

    /// <summary>The telemetry reader is blocked waiting for the collector's next frame.</summary>
    public void NoteReaderWaiting() =>
        Interlocked.CompareExchange(ref _readerWaitingSinceTicks, _options.Clock.GetUtcNow().Ticks, 0);

    /// <summary>A frame arrived, or the reader stopped reading.</summary>
    public void NoteReaderNotWaiting() => Interlocked.Exchange(ref _readerWaitingSinceTicks, 0);

    /// <summary>The collector's sequence shows <paramref name="missing"/> events that never arrived.</summary>
    public void NoteTelemetryGap(long missing)
    {
        // A zero or negative gap changes nothing and raises no status change.
        if (missing <= 0) return;
        // Replaces the not-reported marker with 0 before adding, so the first gap counts from
        // zero. Example: marker, then a gap of 3, gives a total of 3. Later gaps just add.
        Interlocked.CompareExchange(ref _sequenceLost, 0, EtwLossNotReported);
        Interlocked.Add(ref _sequenceLost, missing);
        Interlocked.Increment(ref _sequenceGaps);
        // Stored as UTC ticks, matching the other tick fields.
        Interlocked.Exchange(ref _lastSequenceGapTicks, _options.Clock.GetUtcNow().Ticks);
        // Raised so status lines pick up the new loss count.
        Raise();
    }

    /// <summary>
    /// For the service guard: the collector is connected but has sent nothing, not even its heartbeat,
    /// for longer than <see cref="CollectorSilentLimit"/>. Null while it is delivering.
    /// </summary>
    public string? CollectorBroken()
    {
        // Zero means the reader is not waiting. `NoteReaderWaiting` only writes when the value is
        // 0, so this holds the start of the current wait until a frame resets it.
        var since = Interlocked.Read(ref _readerWaitingSinceTicks);
        if (since == 0) return null;
        // Ticks are rebuilt with a zero offset because they were stored from UTC time. Example: a
        // wait that began 12 s ago, with a 10 s limit, yields the message "… for 12 s".
        var silent = _options.Clock.GetUtcNow() - new DateTimeOffset(since, TimeSpan.Zero);
        return silent > CollectorSilentLimit
            ? $"the collector is connected but has sent nothing, not even its heartbeat, for {silent.TotalSeconds:F0} s"
            : null;
    }

    /// <summary>The files forgotten by declarations, for a client that connects later.</summary>
    public IReadOnlyList<ForgottenFile> ForgottenSnapshot() => _forgottenFiles?.Snapshot() ?? [];

    // ---- start-up helpers ----

    /// <summary>Distinct rule authors, and the rules written locally.</summary>
    private static (int Authors, int LocalRules) Authorship(SigmaLoadReport rules) =>
        (rules.Rules.Select(r => r.Author).Where(a => !string.IsNullOrWhiteSpace(a))
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count(),
         rules.Rules.Count(r => r.IsLocal));

    /// <summary>One scorer per model folder for the whole process: the ONNX sessions are large and shared.</summary>
    private OnnxBehaviourScorer SharedScorer(string modelsDir) =>
        Scorers.GetOrAdd(Path.GetFullPath(modelsDir),
            dir => new Lazy<OnnxBehaviourScorer>(() => new OnnxBehaviourScorer(dir, null, loadAnomalyInBackground: true))).Value;

    /// <summary>Whether the account asking can read <paramref name="path"/>, tried under its own identity.</summary>
    private static bool CanCallerRead(string path, bool file, Action<Action> asCaller)
    {
        // The probe runs inside `asCaller`, so the open or listing happens under the asking
        // account's identity, not the engine's.
        var readable = false;
        asCaller(() =>
        {
            try
            {
                if (file)
                {
                    // Opened with read, write and delete sharing, so a file that another process
                    // holds open still counts as readable.
                    using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                }
                else
                {
                    // Fetching the first entry is enough to prove the listing is allowed; an empty
                    // folder still counts as readable.
                    using var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
                    entries.MoveNext();
                }
                // Reached only when the probe did not throw. I/O, access and security exceptions
                // leave the result false, and any other exception propagates.
                readable = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException) { }
        });
        return readable;
    }

    /// <summary>
    /// Real-time scanning: waits for clamd, then for the YARA compile, starts the watcher and lets ClamAV
    /// work go, which the watcher defers while YARA is still loading.
    /// </summary>
    private async Task StartWatcherAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Extra watched folders replace the defaults rather than adding to them. The defaults
            // apply only when the option asks for them; otherwise nothing is watched.
            var watched = _options.ExtraWatchedDirectories.Count > 0 ? _options.ExtraWatchedDirectories
                : _options.WatchDefaultDirectories ? new ClamAvOptions().WatchedPaths
                : [];
            // The program's own folder is removed from the watch list, and the product's state
            // folders and the user's exclusions are added to the default exclusions.
            var clam = new ClamAvOptions
            {
                Port = _options.ClamdPort ?? new ClamAvOptions().Port,
                WatchedPaths = [.. watched.Where(w => !IsUnderFolder(w, _options.OwnProgramFolder))],
                ExcludedPaths = [.. new ClamAvOptions().ExcludedPaths, .. ProductStateExclusions(), .. _options.UserScanExclusions],
            };
            _clamOptions = clam;
            // The probe reports clamd as up when `ClamdProblem` finds nothing. State changes along
            // the way go to the watcher status through `SetWatcher`.
            var gate = new ClamdGate(
                _ => Task.Run(() => ClamdProblem() is null),
                SetWatcher, $"{clam.Host}:{clam.Port}", _options.ClamdStartupGrace, TimeSpan.FromSeconds(1));
            // A false result means clamd never came up within the grace time, and the watcher is
            // not started at all.
            if (!await gate.WaitAsync(cancellationToken).ConfigureAwait(false)) return;

            var scanner = new ClamAvScanner(clam);
            // The watcher starts only once the YARA rules are available. ClamAV work is released
            // only after that, so both engines are ready for the first files.
            var yara = await AwaitYaraAsync().ConfigureAwait(false);
            StartFileWatcher(clam, scanner, yara);
            _watcher!.ReleaseClamAv();
            // The clamd version is asked for after start-up and goes into the watcher's status
            // detail.
            var state = DescribeWatcher(_watcher.WatchedDirectories, await scanner.VersionAsync(cancellationToken).ConfigureAwait(false));
            SetWatcher(state.State, state.Detail);
            _logger.LogInformation("Real-time file scanning: {Detail}", state.Detail);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            SetWatcher("degraded", "real-time file scanning could not start: " + ex.Message);
            _logger.LogError(ex, "Real-time file scanning could not start.");
        }
    }

    // ---- on-demand scanning ----

    private async Task<EngineCommandResult> ScanFolderCoreAsync(string path, string caller, bool quick, ScanScope scope,
        FolderScanProgress progress, CancellationToken cancellationToken)
    {
        // Each engine is used only if the scope asks for it and it is loaded; a null engine plays
        // no part.
        var clam = scope.UseClamAv ? _scanner : null;
        var yara = scope.UseYara ? _yara : null;
        if (clam is null && yara is null)
            return Refuse("unavailable", "neither ClamAV nor YARA is ready in this engine, so nothing can be scanned now.");

        // Read once, so the whole scan judges declarations against one snapshot even if it changes
        // mid-scan.
        var released = _released;
        // The signature set behind a remembered clean verdict: clamd's database version and the YARA rules.
        // Unknown (clamd not answering) means no verdict is remembered or reused.
        string stamp;
        try
        {
            // Example: ClamAV version `V` with rules hash `h` gives `V|h`. A YARA-only scan gives
            // `|h`, which is still a usable stamp.
            stamp = (clam is null ? "" : await clam.VersionAsync(cancellationToken).ConfigureAwait(false)) + "|" + (yara?.Rules.SourceSha256 ?? "");
        }
        catch (Exception e) when (e is IOException or System.Net.Sockets.SocketException)
        {
            stamp = "";
        }
        // A single-file scan gets no verdict cache. Without a released-file store, nothing counts
        // as declared safe or unreadable.
        var setup = new FolderScanSetup
        {
            ClamAv = clam is null ? null : clam.ScanWithOutcomeAsync,
            ClamAvMaxBytes = ManualScanClamAvMaxBytes,
            Yara = yara is null ? null : yara.ScanFileWithOutcome,
            YaraMaxBytes = yara?.MaxFileBytes ?? 0,
            Exclusions = [.. ProductStateExclusions().Select(p => (p, "GalvaLia's own state")),
                          .. _options.UserScanExclusions.Select(p => (p, "excluded in config.json"))],
            Quick = quick,
            SignatureCache = _signatureCache,
            DeclaredSafe = released is null ? _ => false : released.IsDeclaredSafe,
            DeclaredUnreadable = released is null ? _ => false : released.IsDeclaredUnreadable,
            Cache = scope.File ? null : _scanCache,
            CacheStamp = stamp,
            OnHits = OnFileThreats,
            Progress = progress,
        };

        var report = await FolderScanner.RunAsync(path, scope.File, setup, cancellationToken).ConfigureAwait(false);

        // Materialised once, because the list is logged, trimmed and counted below.
        var unexamined = report.UnexaminedFiles.ToList();
        foreach (var file in unexamined)
            _logger.LogWarning("On-demand scan of {Path}: {Engine} could not examine {File}: {Reason}", path, file.Engine, file.Path, file.Reason);
        var engines = clam is not null && yara is not null ? "ClamAV and YARA" : clam is not null ? "ClamAV" : "YARA";
        // Incomplete outranks found, which outranks clean. Example: 2 detections with 1 unexamined
        // file gives "incomplete".
        var outcome = report.Unexamined > 0 ? "incomplete" : report.Found > 0 ? "found" : "clean";
        // Example: "1,204 file(s) in C:\x read by ClamAV and YARA in 3.2s: nothing found."
        var detail = $"{Grouped(progress.Done)} file(s) in {path} read by {engines} in {report.EnumerateSeconds + report.ScanSeconds:F1}s: "
            + (report.Found > 0 ? $"{Grouped(report.Found)} detection(s), recorded and acted on" : "nothing found")
            + (report.Unexamined > 0 ? $"; {Grouped(report.Unexamined)} file(s) could NOT be examined and are unknown, not clean" : "")
            + (report.Cached > 0 ? $"; {Grouped(report.Cached)} unchanged file(s) kept their earlier clean verdict" : "")
            + ".";
        _logger.LogInformation("On-demand scan of {Path} for {Caller}: {Outcome}. {Detail}", path, caller, outcome, detail);

        // `Detections` is clamped to the range of `int`. The findings and unexamined lists are
        // capped, while `UnexaminedFileCount` counts distinct paths, ignoring case, because one
        // path can be listed by both engines.
        return new EngineCommandResult
        {
            Ok = true,
            Outcome = outcome,
            Detail = detail,
            Scanned = progress.Done,
            Detections = (int)Math.Min(int.MaxValue, report.Found),
            Unexamined = report.Unexamined,
            TooLarge = report.ClamTooLarge + report.YaraTooLarge,
            Excluded = report.ExcludedTotal,
            Absent = report.Absent,
            Cached = report.Cached,
            QuickSkipped = report.QuickSkipped,
            Findings = [.. report.Hits.Take(EngineCommandResult.MaxFindingsListed).Select(h => new ScanFinding
            {
                Path = h.MatchedFields.TryGetValue("TargetFilename", out var file) ? file : "",
                Signature = h.RuleName,
                Severity = h.Severity.ToString().ToLowerInvariant(),
                Detector = h.DetectorName,
                Author = h.Author,
            })],
            UnexaminedFiles = [.. unexamined.Take(EngineCommandResult.MaxUnexaminedFilesListed).Select(u => new ScanUnexaminedFile
            {
                Path = u.Path, Engine = u.Engine, Reason = u.Reason, Seconds = u.Seconds,
            })],
            UnexaminedFileCount = unexamined.Select(u => u.Path).Distinct(StringComparer.OrdinalIgnoreCase).LongCount(),
            SkippedBecause = [.. report.Excluded.OrderBy(e => e.Key, StringComparer.Ordinal)
                .Select(e => new ScanSkipCount { Because = e.Key, Count = e.Value })],
            Timing = new ScanTiming
            {
                Files = progress.Total, ListSeconds = report.EnumerateSeconds, ScanSeconds = report.ScanSeconds,
                Workers = report.Workers, ClamAvSeconds = report.ClamAvSeconds, YaraSeconds = report.YaraSeconds,
                ResponseSeconds = report.ResponseSeconds,
            },
            Limits = (clam is null ? "" : $"ClamAV reads files up to {ManualScanClamAvMaxBytes / (1024 * 1024)} MB; ")
                + (yara is null ? "" : $"YARA reads files up to {yara.MaxFileBytes / (1024 * 1024)} MB; ")
                + $"{Grouped(report.ExcludedTotal)} path(s) excluded"
                + (quick ? $", {Grouped(report.QuickSkipped)} Microsoft-signed system file(s) passed by the quick check" : "")
                + ".",
        };
    }

    // ---- process memory ----

    /// <summary>Scans the detection's process memory with YARA and records what that found on it.</summary>
    private void ScanMemory(DetectionSubject subject, string recordId)
    {
        // With YARA not loaded, the record is told why, citing YARA's current state and detail,
        // and no scan runs.
        if (_yara is not { } yara)
        {
            Journal.Revise(recordId, r => r with { MemoryScan = $"not scanned: YARA is {_yaraState} ({_yaraDetail})" });
            return;
        }
        // Uses the default memory limits; the scanner itself checks that the pid still runs the
        // detection's image.
        var scan = ProcessMemoryScanner.Scan(yara, subject.ProcessId, subject.ImagePath, new MemoryScanLimits());
        // The default arm covers `AccessDenied` and any other outcome not named here.
        var text = scan.Outcome switch
        {
            MemoryScanOutcome.Scanned => $"scanned {scan.Regions} region(s), {scan.BytesScanned / (1024 * 1024)} MB",
            MemoryScanOutcome.Truncated => $"partly scanned: {scan.Regions} region(s), {scan.BytesScanned / (1024 * 1024)} MB before the limit",
            MemoryScanOutcome.NotRunning => "not scanned: the process had already exited",
            MemoryScanOutcome.IdentityMismatch => "not scanned: the process id now belongs to another program",
            _ => "not scanned: access to its memory was denied",
        };
        text += scan.RegionsUnreadable > 0 ? $"; {scan.RegionsUnreadable} region(s) unreadable" : "";
        // "nothing matched" appears only after a complete scan; a truncated scan with no hits adds
        // nothing, since the unread memory was never checked.
        text += scan.Hits.Count > 0 ? $"; {scan.Hits.Count} YARA match(es) in memory" : scan.Outcome == MemoryScanOutcome.Scanned ? "; nothing matched" : "";
        if (scan.Detail.Length > 0) text += " (" + scan.Detail + ")";

        // Memory hits are tagged `yara-memory` and appended to the record's hits; with none, the
        // existing hits are kept as they are.
        var memoryHits = scan.Hits.Select(h => new RuleHit(h.RuleName, h.Author, h.Severity.ToString().ToLowerInvariant(),
            h.TechniqueIds, h.IsDegraded, h.DegradationReason, "yara-memory")).ToList();
        Journal.Revise(recordId, r => r with { MemoryScan = text, Hits = memoryHits.Count > 0 ? [.. r.Hits, .. memoryHits] : r.Hits });
        // A warning is logged and a status change raised only when memory matched.
        if (memoryHits.Count > 0)
        {
            _logger.LogWarning("Detection {Id}: YARA matched in the memory of {Image} (pid {Pid}): {Rules}",
                recordId, Path.GetFileName(subject.ImagePath), subject.ProcessId, string.Join(", ", memoryHits.Select(h => h.RuleName)));
            Raise();
        }
    }
}
