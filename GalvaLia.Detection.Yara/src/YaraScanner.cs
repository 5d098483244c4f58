using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using GalvaLia.Detection.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalvaLia.Detection.Yara;

/// <summary>
/// YARA-X detector: scans files with the compiled YARA rule corpus through yara_x_capi
/// and turns rule matches into <see cref="DetectionResult"/>s carrying the rule's
/// metadata (licence, reference URL, score).
///
/// Scanner ownership model: each native scanner lives in a slot that carries its own
/// match collector, pinned by GC handle so the native callback can reach it. Slots are
/// created on demand and kept pooled; <see cref="ScanAsync"/> runs each file on a
/// thread-pool thread and takes a free slot, or creates one, for the duration of the scan.
/// </summary>
public sealed class YaraScanner : IFileDetector, ITracksUnknownFiles, IDisposable
{
    /// <summary>
    /// A rule's score at or above this is a high-severity finding; a rule that scores
    /// below 75 is a medium finding.
    /// </summary>
    public const int HighScore = 75;

    private readonly YaraRuleSet _rules;
    private readonly YaraOptions _options;
    private readonly ILogger _logger;

    private volatile bool _disposed;
    private int _inFlight;
    private long _scanned, _matchedFiles, _ownRulesSkipped, _excludedSkipped,
        _absentOrEmpty, _unreadable, _tooLarge, _timedOut, _scanErrors;
    /// <summary>Registry hive files passed over without being opened.</summary>
    private long _hivesSkipped;

    /// <summary>Plain-text documents whose verdict is a quotation.</summary>
    public static readonly IReadOnlySet<string> PlainTextExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // Notes about attackers and their tooling name every capability word in the book.
        ".txt", ".md", ".markdown", ".json", ".jsonl", ".ndjson", ".log", ".yar", ".yara", ".csv", ".tsv",
        ".yml", ".yaml", ".ini", ".cfg", ".conf", ".toml", ".xml", ".rst"
    };
    private const string PlainTextQuotation = "string-only rule in a plain text file";
    private const string EventLogQuotation = "a match in a Windows event log";

    /// <summary>
    /// Held in a static field so the delegate handed to native code is never collected while any
    /// scanner can still call it; a delegate created per slot could be reclaimed under a live
    /// callback.
    /// </summary>
    private static readonly YaraXNative.RuleCallback OnMatch = CollectMatch;

    private readonly ConcurrentBag<Slot> _pool = [];
    private readonly ConcurrentBag<Slot> _all = [];
    /// <summary>Paths recently found unreadable, with the exception that stopped the read.</summary>
    private readonly ConcurrentQueue<string> _recentUnreadable = [];

    /// <summary>What this scanner examined and what it could not examine, per path.</summary>
    public UnknownFiles Unknown { get; } = new();

    /// <param name="rules">The compiled corpus.</param>
    /// <param name="options">Scan options.</param>
    /// <param name="logger">Diagnostic logger.</param>
    public YaraScanner(YaraRuleSet rules, YaraOptions? options = null, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(rules);
        _rules = rules;
        _options = options ?? new YaraOptions();
        _logger = logger ?? NullLogger.Instance;
    }

    /// <inheritdoc/>
    public string Name => "yara";

    /// <inheritdoc/>
    public bool IsAvailable => !_disposed && _rules.Compiled > 0;

    /// <summary>The compiled corpus in use.</summary>
    public YaraRuleSet Rules => _rules;

    /// <summary>Files successfully scanned so far.</summary>
    public long Scanned => Interlocked.Read(ref _scanned);

    /// <summary>Files that produced at least one scored hit.</summary>
    public long MatchedFiles => Interlocked.Read(ref _matchedFiles);

    /// <summary>
    /// Files passed over because their content is the rule corpus's own source, which
    /// matches the rules it contains.
    /// </summary>
    public long OwnRulesSkipped => Interlocked.Read(ref _ownRulesSkipped);

    /// <summary>
    /// Files found absent or zero-length — never scanned, so they stay out of the examined
    /// count.
    /// </summary>
    public long AbsentOrEmpty => Interlocked.Read(ref _absentOrEmpty);

    /// <summary>Registry hive files passed over; they are also part of <see cref="ExcludedSkipped"/>.</summary>
    public long HivesSkipped => Interlocked.Read(ref _hivesSkipped);

    /// <summary>
    /// The ten paths most recently found unreadable, each with its exception type and
    /// message — the message tells a sharing violation from an access denial.
    /// </summary>
    public IReadOnlyList<string> RecentUnreadable => [.. _recentUnreadable];

    /// <summary>
    /// Files the scan never opened: either set aside by <see cref="YaraOptions.ExcludedPaths"/>,
    /// or a registry hive file. It has no verdict on what they hold.
    /// </summary>
    public long ExcludedSkipped => Interlocked.Read(ref _excludedSkipped);

    /// <summary>
    /// Files passed over without a verdict: locked or otherwise unreadable, hit by the
    /// per-file timeout, or failed by the native scanner.
    /// </summary>
    public long Unexamined => Interlocked.Read(ref _unreadable) + Interlocked.Read(ref _timedOut)
                                                                + Interlocked.Read(ref _scanErrors);

    /// <summary>The per-file size ceiling in bytes.</summary>
    public long MaxFileBytes => _options.MaxFileBytes;

    /// <summary>
    /// Files bigger than <see cref="MaxFileBytes"/> passed over unread — named apart from
    /// <see cref="Unexamined"/> so a batch of huge logs is not reported as an access-denied
    /// abnormality.
    /// </summary>
    public long TooLarge => Interlocked.Read(ref _tooLarge);

    /// <summary>How many files this pass could not examine for one reason.
    /// <see cref="Unexamined"/> stays the one-number sum.</summary>
    public long UnexaminedFor(YaraUnexaminedReason reason) => reason switch
    {
        YaraUnexaminedReason.Unreadable => Interlocked.Read(ref _unreadable),
        YaraUnexaminedReason.TooLarge => Interlocked.Read(ref _tooLarge),
        YaraUnexaminedReason.TimedOut => Interlocked.Read(ref _timedOut),
        _ => Interlocked.Read(ref _scanErrors),
    };

    /// <summary>
    /// Maps a rule score onto a severity: <see cref="HighScore"/> and above is high, everything
    /// else medium.
    /// </summary>
    public static DetectionSeverity SeverityFor(int score) =>
        score >= HighScore ? DetectionSeverity.High : DetectionSeverity.Medium;

    /// <inheritdoc/>
    public Task<IReadOnlyList<DetectionResult>> ScanAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The token only stops a scan that has not started yet; once ScanFile is running it runs
        // to completion.
        return Task.Run(() => ScanFile(path), cancellationToken);
    }

    /// <inheritdoc/>
    public IReadOnlyList<DetectionResult> ScanFile(string path)
    {
        return ScanFileWithOutcome(path).Hits;
    }

    /// <summary>ScanFile with the per-file outcome, so a caller running its own passes can
    /// say which folders were genuinely examined rather than treating an empty hit list as
    /// a clean scan.</summary>
    public YaraFileVerdict ScanFileWithOutcome(string path) => ScanFileWithOutcome(path, Unknown);

    /// <summary>As <see cref="ScanFileWithOutcome(string)"/>, recording what could not be
    /// examined into the supplied <see cref="UnknownFiles"/> rather than the scanner's own
    /// sink — so a caller making more than one pass over the same files can keep the passes
    /// apart and count each once.</summary>
    public YaraFileVerdict ScanFileWithOutcome(string path, UnknownFiles sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Exclusion is checked before anything touches the disk, so an excluded path is never
        // opened or probed.
        if (IsExcluded(path))
        {
            Interlocked.Increment(ref _excludedSkipped);
            // Named rather than silent: it is not finished and it is not in the count.
            sink.Known(path);
            return Verdict(YaraFileOutcome.Excluded);
        }
        // Registry hive files are never opened.
        if (RegistryHiveFiles.IsHiveFile(path))
        {
            Interlocked.Increment(ref _excludedSkipped);
            Interlocked.Increment(ref _hivesSkipped);
            sink.Known(path);
            return Verdict(YaraFileOutcome.Excluded);
        }
        // Checked before opening the path, because opening a directory as a file would fail and be
        // counted as unreadable.
        if (Directory.Exists(path))
        {
            // A directory is not a file to scan, so it never reaches the unreadable count.
            return Verdict(YaraFileOutcome.Absent);
        }
        // A file whose bytes are only held by a cloud provider would be downloaded on read,
        // so a dehydrated path is not opened.
        if (CloudPlaceholder.IsDehydrated(path))
        {
            Interlocked.Increment(ref _absentOrEmpty);
            sink.Known(path);
            return Verdict(YaraFileOutcome.Absent);
        }

        byte[]? rented = null;
        try
        {
            var (stream, outcome, error) = Abstractions.RetryingOpen.Open(path);
            if (outcome == Abstractions.OpenOutcome.Absent)
            {
                // Absent between the walk and this open — a routine race on any
                // live filesystem (installed apps updating, temp files cycling):
                // not there, so not examined.
                Interlocked.Increment(ref _absentOrEmpty);
                sink.Known(path);
                return Verdict(YaraFileOutcome.Absent);
            }
            if (outcome == Abstractions.OpenOutcome.Unreadable || stream is null)
            {
                // Locked, or an ACL denial: not examined, and named with whoever holds the file.
                Interlocked.Increment(ref _unreadable);
                string reason = $"unreadable ({error?.GetType().Name})";
                sink.Locked(path, reason, Abstractions.FileHolders.Judge(path));
                _recentUnreadable.Enqueue($"{path} ({error?.GetType().Name}: {error?.Message})");
                // Keeps the queue at ten entries; concurrent scans can briefly push it past ten,
                // and the loop also stops if another thread empties it first.
                while (_recentUnreadable.Count > 10 && _recentUnreadable.TryDequeue(out _))
                {
                }
                _logger.LogDebug(error, "YARA could not read {Path}.", path);
                return Verdict(YaraFileOutcome.NoVerdict);
            }
            int n;
            try
            {
                using (stream)
                {
                    // Checked before anything is rented, so an oversized file never costs a buffer
                    // of its own size.
                    if (stream.Length > _options.MaxFileBytes)
                    {
                        Interlocked.Increment(ref _tooLarge);
                        sink.Known(path);
                        return Verdict(YaraFileOutcome.TooLarge);
                    }
                    if (stream.Length == 0)
                    {
                        Interlocked.Increment(ref _absentOrEmpty);
                        sink.Known(path);
                        return Verdict(YaraFileOutcome.Absent);
                    }
                    // The cast cannot overflow only while the MaxFileBytes ceiling stays within
                    // int range; a larger ceiling would make n wrap for files over 2 GiB.
                    n = (int)stream.Length;
                    // The pool may hand back a larger array, so only the first n bytes are valid;
                    // every later use passes n, never the array's length. The floor of 1 is never
                    // reached here because empty files have already returned.
                    rented = ArrayPool<byte>.Shared.Rent(Math.Max(1, n));
                    stream.ReadExactly(rented.AsSpan(0, n));
                }
            }
            catch (EndOfStreamException)
            {
                // The file shrank between reading its length and reading its bytes, so it is
                // treated like a file that vanished, not like a locked one.
                Interlocked.Increment(ref _absentOrEmpty);
                sink.Known(path);
                return Verdict(YaraFileOutcome.Absent);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Interlocked.Increment(ref _unreadable);
                string reason = $"unreadable mid-read ({ex.GetType().Name})";
                sink.Locked(path, reason, Abstractions.FileHolders.Judge(path));
                _recentUnreadable.Enqueue($"{path} ({ex.GetType().Name}: {ex.Message})");
                while (_recentUnreadable.Count > 10 && _recentUnreadable.TryDequeue(out _))
                {
                }
                _logger.LogDebug(ex, "YARA could not finish reading {Path}.", path);
                return Verdict(YaraFileOutcome.NoVerdict);
            }

            ReadOnlySpan<byte> data = rented.AsSpan(0, n);
            // Checked after the read but before the native scan, so the corpus's own source is
            // never counted as scanned or matched.
            if (_rules.IsOwnSource(data))
            {
                // The corpus's own source matches nearly every rule in it:
                // those strings are what they scan for.
                Interlocked.Increment(ref _ownRulesSkipped);
                sink.Known(path);
                return Verdict(YaraFileOutcome.OwnRules);
            }
            // The bytes are scanned from the rented array directly, so the buffer must not go back
            // to the pool until this call has returned.
            var (matches, result) = ScanCounted(rented, n, path,
                "TargetFilename", sink);
            YaraFileVerdict verdict;
            // A timeout or native error gives no verdict at all, rather than an empty, clean
            // result.
            if (result == YrxResultPublic.Ok)
            {
                verdict = new YaraFileVerdict(matches.Count > 0 ? YaraFileOutcome.Matched : YaraFileOutcome.Clean, matches);
            }
            else
            {
                verdict = Verdict(YaraFileOutcome.NoVerdict);
            }
            return verdict;
        }
        finally
        {
            if (rented is not null)
            {
                // Returned on every path, including early returns and exceptions thrown after the
                // rent.
                ArrayPool<byte>.Shared.Return(rented);
            }
        }
    }

    private static YaraFileVerdict Verdict(YaraFileOutcome outcome) =>
        new(outcome, Array.Empty<DetectionResult>());

    /// <summary>Scans an in-memory buffer under the supplied label. For callers that already
    /// hold the bytes, such as a future memory-targeted pipeline.</summary>
    /// <param name="data">The bytes.</param>
    /// <param name="length">How many leading bytes of <paramref name="data"/> are valid.</param>
    /// <param name="label">The value recorded under <paramref name="subjectField"/> in each result.</param>
    /// <param name="subjectField"><c>TargetFilename</c> for a file; <c>MemoryOf</c> for memory.</param>
    public IReadOnlyList<DetectionResult> Scan(byte[] data, int length, string label,
        string subjectField = "TargetFilename") => ScanCounted(data, length, label, subjectField, Unknown).Matches;

    private (IReadOnlyList<DetectionResult> Matches, YrxResultPublic Result) ScanCounted(
        byte[] data, int length, string label, string subjectField, Abstractions.UnknownFiles sink)
    {
        var outcome = ScanCore(data, length, label, subjectField);
        switch (outcome.Result)
        {
            case YrxResultPublic.Ok:
                Interlocked.Increment(ref _scanned);
                if (outcome.Matches.Count > 0)
                {
                    Interlocked.Increment(ref _matchedFiles);
                }
                sink.Known(label);
                break;
            case YrxResultPublic.TimedOut:
                Interlocked.Increment(ref _timedOut);
                // Named: a timed-out file is absent from the verdict entirely.
                sink.Unknown(label, "the YARA scan timed out");
                break;
            default:
                Interlocked.Increment(ref _scanErrors);
                sink.Unknown(label, "YARA-X returned an error");
                break;
        }
        return (outcome.Matches, outcome.Result);
    }

    /// <summary>
    /// Scans a process memory region through the whole corpus — the same transport the file path
    /// uses, so a memory region gets no smaller a rule set than a disk file.
    /// </summary>
    internal (IReadOnlyList<DetectionResult> Matches, YrxResultPublic Result) ScanRegion(
        byte[] data, int length, string label) =>
        ScanCore(data, length, label, subjectField: "MemoryOf");

    private (IReadOnlyList<DetectionResult> Matches, YrxResultPublic Result) ScanCore(
        byte[] data, int length, string label, string subjectField)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Counted before the disposed check so Dispose either sees this scan in flight and waits,
        // or has already set the flag and this scan throws before touching a native scanner.
        Interlocked.Increment(ref _inFlight);
        Slot? slot = null;
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            slot = Rent();
            // A pooled slot still holds the previous scan's matches; clearing first keeps one
            // file's hits out of the next file's results.
            slot.Matches.Clear();
            var code = YaraXNative.yrx_scanner_scan(slot.Scanner, data, (nuint)length);
            switch (code)
            {
                case YrxResult.Success:
                    {
                        if (slot.Matches.Count > 0)
                        {
                            break;
                        }
                        return ([], YrxResultPublic.Ok);
                    }
                case YrxResult.ScanTimeout:
                    _logger.LogWarning("YARA scan of {Label} timed out after {Timeout}.", label, _options.ScanTimeout);
                    return (Array.Empty<DetectionResult>(), YrxResultPublic.TimedOut);
                default:
                    _logger.LogWarning("YARA scan of {Label} failed: {Result} {Error}",
                        label, code, YaraXNative.LastError());
                    return (Array.Empty<DetectionResult>(), YrxResultPublic.Failed);
            }
            var results = new List<DetectionResult>(slot.Matches.Count);
            // Event-log and plain-text softening apply only to file subjects; a memory region
            // labelled with MemoryOf keeps the rule's full severity.
            bool eventLog = subjectField == "TargetFilename"
                && IsEventLog(label, data, length, _options.EventLogFolder);
            // An event log is never also checked as plain text, so each hit gets at most one
            // quotation kind, and the event-log wording wins.
            bool plainText = subjectField == "TargetFilename" && !eventLog && IsPlainText(label, data, length);
            foreach (var key in slot.Matches)
            {
                var hit = ToResult(key, label, subjectField);
                // In an event log every hit is quoted; in plain text only rules listed as
                // string-only are quoted, so a rule with byte or condition logic keeps its
                // severity.
                results.Add(eventLog ? AsQuotation(hit, EventLogQuotation)
                    : plainText && _rules.StringOnly.Contains(hit.RuleName) ? AsQuotation(hit)
                    : hit);
            }
            return (results, YrxResultPublic.Ok);
        }
        finally
        {
            if (slot is not null)
            {
                Return(slot);
            }
            // Decremented only after the slot is back in the pool, so Dispose never frees a
            // scanner that a finishing scan still holds.
            Interlocked.Decrement(ref _inFlight);
        }
    }

    /// <summary>A file counts as plain text when its extension is in <see cref="PlainTextExtensions"/>,
    /// it does not start with an executable's magic bytes, and its first 4096 bytes hold no NUL.</summary>
    internal static bool IsPlainText(string path, byte[] data, int length)
    {
        if (!PlainTextExtensions.Contains(Path.GetExtension(path)))
        {
            return false;
        }
        // Extensions lie: an attacker names a binary .txt to slip past this check.
        // A file that says MZ or \x7fELF is not text, whatever its name.
        if ((length >= 2 && data[0] == 0x4D && data[1] == 0x5A)
            || (length >= 4 && data[0] == 0x7F && data[1] == 0x45 && data[2] == 0x4C && data[3] == 0x46))
        {
            return false;
        }
        // Only the first 4096 bytes are searched for a NUL, so a 10 000-byte file with a NUL at
        // byte 5000 still counts as text.
        return Array.IndexOf(data, (byte)0, 0, Math.Min(length, 4096)) < 0;
    }

    private static ReadOnlySpan<byte> EvtxMagic => "ElfFile\0"u8;

    /// <summary>A file is an event log when it has the .evtx extension, sits in the folder the OS
    /// keeps them in and carries the format's magic: a matching name alone is not enough.</summary>
    internal static bool IsEventLog(string path, byte[] data, int length, string logFolder)
    {
        if (!string.Equals(Path.GetExtension(path), ".evtx", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        string? directory = Path.GetDirectoryName(path);
        // An empty log folder means no file is ever treated as an event log, instead of matching
        // every directory.
        if (directory is null || logFolder.Length == 0
            || !string.Equals(directory.TrimEnd('\\', '/'), logFolder.TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // A file shorter than the eight-byte magic is not an event log, even with the right name
        // and folder.
        return length >= EvtxMagic.Length && data.AsSpan(0, EvtxMagic.Length).SequenceEqual(EvtxMagic);
    }

    /// <summary>Marks a hit as a quotation: the file describes the indicator rather than
    /// running it, so the finding stays but its severity is capped at medium.</summary>
    internal static DetectionResult AsQuotation(DetectionResult hit,
        string kind = PlainTextQuotation)
    {
        // Copied so the quotation marker never changes the original hit's field dictionary.
        var fields = new Dictionary<string, string>(hit.MatchedFields, StringComparer.Ordinal)
        {
            ["Quotation"] = kind
        };
        // Severity is never raised — a rule already scored below High stays where it was.
        string why = kind == EventLogQuotation
            ? "the file is a Windows event log, a record of what ran on this computer, never something that runs. "
            : "this rule matches text strings only, and the file is plain text, not something that runs. ";
        string description = "The file quotes a known malware indicator: " + why + hit.Description;
        return hit with
        {
            Severity = hit.Severity > DetectionSeverity.Medium ? DetectionSeverity.Medium : hit.Severity,
            Description = description,
            MatchedFields = fields
        };
    }

    /// <summary>Directory-boundary prefix match so <c>C:\</c> never excludes every drive.</summary>
    private bool IsExcluded(string path)
    {
        foreach (string excluded in _options.ExcludedPaths)
        {
            string prefix = excluded.TrimEnd('\\', '/');
            // The trailing separator is trimmed and the next character must be a separator, so
            // excluding C:\Temp also covers C:\Temp\a.txt but leaves C:\Temporary alone. An entry
            // that is only separators trims to nothing and is skipped.
            if (prefix.Length > 0 && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                                  && (path.Length == prefix.Length || path[prefix.Length] is '/' or '\\'))
            {
                return true;
            }
        }
        return false;
    }

    private DetectionResult ToResult(string key, string label, string subjectField)
    {
        YaraRuleInfo info = _rules.Catalog.TryGetValue(key, out var found)
            ? found
            : new YaraRuleInfo("", key, "unknown", "", HighScore, key, Array.Empty<string>(), "");
        var matched = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [subjectField] = label,
            ["YaraRule"] = info.Identifier,
            ["Score"] = info.Score.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        // A licence given as N/A or left empty is left out of the matched fields entirely.
        if (info.LicenseUrl.Length > 0 && info.LicenseUrl != "N/A")
        {
            matched["License"] = info.LicenseUrl;
        }
        return new DetectionResult(
            DetectorName: Name,
            RuleId: info.Id,
            RuleName: info.Identifier,
            Author: info.Author,
            Severity: SeverityFor(info.Score),
            Description: info.Description.Length > 0
                ? info.Description
                : "YARA rule " + info.Identifier + " matched.",
            TechniqueIds: Array.Empty<string>(),
            MatchedFields: matched,
            References: info.References);
    }

    private Slot Rent() =>
        _pool.TryTake(out var slot) ? slot : CreateSlot();

    private Slot CreateSlot()
    {
        var slot = new Slot(_rules.Handle, _options.ScanTimeout);
        _all.Add(slot);
        return slot;
    }

    private void Return(Slot slot)
    {
        // Once disposed, a returned slot stays out of the pool; it is still in the full list, so
        // Dispose frees it exactly once.
        if (!_disposed)
        {
            _pool.Add(slot);
        }
    }

    /// <summary>Native callback: runs on the scanning thread for every matching rule.</summary>
    private static void CollectMatch(nint rule, nint userData)
    {
        // A throw across the FFI boundary would unwind native code and fail the process;
        // collecting is best-effort, so it must contain its own failures.
        try
        {
            if (GCHandle.FromIntPtr(userData).Target is Slot slot)
            {
                YaraXNative.yrx_rule_identifier(rule, out nint idPtr, out nuint idLen);
                YaraXNative.yrx_rule_namespace(rule, out nint nsPtr, out nuint nsLen);
                // Keys are namespace:identifier, the form the catalog lookup in ToResult expects.
                slot.Matches.Add(
                    YaraXNative.Utf8(nsPtr, nsLen) + ":" + YaraXNative.Utf8(idPtr, idLen));
            }
        }
        catch (Exception)
        {
            // Nothing to do across the boundary.
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Wait out scans already between native calls: freeing a scanner mid-scan - or
        // its pinned rules buffer - is undefined behaviour, not a recoverable error.
        // Bounded by the per-file timeout, which cuts every scan off.
        var deadline = DateTime.UtcNow + _options.ScanTimeout + TimeSpan.FromSeconds(5);
        while (Volatile.Read(ref _inFlight) > 0 && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(10);
        }
        // Past the deadline a scan still holds a slot, and freeing the scanners or the rules under
        // it would be undefined behaviour, so they are left allocated.
        if (Volatile.Read(ref _inFlight) > 0)
        {
            _logger.LogWarning("YARA scanner disposed with a scan still running; native scanners were not freed.");
            return; // process teardown reaps them
        }
        foreach (var slot in _all)
        {
            slot.Dispose();
        }
        _rules.Dispose();
    }

    /// <summary>One native scanner plus its own match collector, pinned by GC handle.</summary>
    private sealed class Slot : IDisposable
    {
        /// <summary>The matches collected by the scan this slot is running.</summary>
        public List<string> Matches { get; } = new();
        /// <summary>
        /// Allocated once per slot and freed only in Dispose; the native callback turns the pointer
        /// back into this slot, so it must outlive every scan the slot runs.
        /// </summary>
        private GCHandle _self;

        public Slot(nint rules, TimeSpan timeout)
        {
            // On failure nothing has been allocated yet and the slot is never added to the full
            // list, so there is nothing to free.
            if (YaraXNative.yrx_scanner_create(rules, out nint handle) != YrxResult.Success)
            {
                throw new InvalidOperationException(
                    "YARA-X could not create a scanner: " + YaraXNative.LastError());
            }
            Scanner = handle;
            _self = GCHandle.Alloc(this);
            // The native side takes whole seconds; at least one, so a sub-second timeout is not 0.
            YaraXNative.yrx_scanner_set_timeout(handle, (ulong)Math.Max(1, timeout.TotalSeconds));
            YaraXNative.yrx_scanner_on_matching_rule(handle, OnMatch, GCHandle.ToIntPtr(_self));
        }

        public nint Scanner { get; private set; }

        public void Dispose()
        {
            if (Scanner != 0)
            {
                YaraXNative.yrx_scanner_destroy(Scanner);
                Scanner = 0;
            }
            if (_self.IsAllocated)
            {
                _self.Free();
            }
        }
    }
}
