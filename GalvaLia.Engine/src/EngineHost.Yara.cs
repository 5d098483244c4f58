/*
 * Loads the YARA rule file into a scanner, reports the YARA subsystem's health, and runs
 * process-memory scans for detections in the background. LoadYara records its outcome through
 * SetYara, and YaraSubsystem falls back on that stored state and detail only while no scanner
 * exists; once one does, the status comes from the scanner's own counters. QueueMemoryScan starts
 * the worker on first use and feeds it through the _memoryScans channel. _memoryScansPending
 * counts scans that are queued or running, so DrainMemoryScans can wait until it reaches zero. The
 * file also holds shared timing constants and the private records that describe scan scope and
 * response work.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using GalvaLia.Common.Events;
using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.ClamAV;
using static GalvaLia.Detection.Llm.ReasoningCore;
using GalvaLia.Detection.Reasoning;
using GalvaLia.AICore.Scoring;
using GalvaLia.Detection.Sigma;
using GalvaLia.Detection.Yara;
using GalvaLia.Engine.Contract;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Engine;

public sealed partial class EngineHost : IDisposable
{
    private YaraScanner? LoadYara()
    {
        // A missing rule file is not an error: the subsystem is marked degraded, null is returned
        // and _yara is left as it was.
        string path = YaraRuleFile;
        if (!File.Exists(path))
        {
            SetYara("degraded", "no YARA rule file at " + path + ", so YARA examines nothing");
            _logger.LogWarning("YARA is unavailable: no rule file at {Path}.", path);
            return null;
        }
        try
        {
            YaraRuleSet rules = YaraRuleSet.Load(path);
            // YARA skips the same paths ClamAV's defaults skip, plus the product's own state files
            // and any folders the user excluded in config.json.
            YaraOptions options = new()
            {
                ExcludedPaths = [.. new ClamAvOptions().ExcludedPaths, .. ProductStateExclusions(), .. _options.UserScanExclusions],
            };
            YaraScanner scanner = new(rules, options, _logger);
            // Authors that differ only in letter case are counted once.
            _yaraAuthors = rules.Catalog.Values.Select(r => r.Author).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            _yara = scanner;
            _logger.LogInformation(
                "YARA: {Compiled} of {Declared} rules compiled in {Seconds:F1}s from {Path} (sha256 {Sha}); {Failed} could not be compiled.",
                rules.Compiled, rules.Declared, rules.CompileTime.TotalSeconds, path, rules.SourceSha256.Substring(0, 12), rules.Failed.Count);
            if (_options.UserScanExclusions.Count > 0)
            {
                _logger.LogWarning(
                    "config.json excludes {Count} path(s) from file scanning by YARA and ClamAV: {Paths}. Nothing under them is scanned.",
                    _options.UserScanExclusions.Count, string.Join(", ", _options.UserScanExclusions));
            }
            _logger.LogInformation(
                "YARA: {StringOnly} string-only rule(s) report a match in a plain text file as a quotation, at Medium; every rule does so for a Windows event log in {EventLogs}.",
                rules.StringOnly.Count, options.EventLogFolder);
            // Only the first 20 failures are logged one by one; the summary line above already
            // gives the full count.
            foreach (YaraRuleFailure failure in rules.Failed.Take(20))
            {
                _logger.LogWarning("YARA rule {Rule} could not be compiled: {Error}", failure.Rule, failure.Error);
            }
            // The state is "live" even when some rules failed, because YaraSubsystem reports those
            // failures as degraded once the scanner exists.
            SetYara("live", $"{rules.Compiled} rules compiled");
            return scanner;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DllNotFoundException
            or BadImageFormatException or EntryPointNotFoundException or InvalidOperationException
            or PlatformNotSupportedException)
        {
            // Only the listed exception types are caught here; any other exception propagates out
            // of LoadYara without setting a state.
            SetYara("degraded", "YARA could not load: " + ex.GetType().Name + ": " + ex.Message);
            _logger.LogError(ex, "YARA could not load {Path}.", path);
            return null;
        }
    }

    /// <summary>The product's own state files, which no scan examines.</summary>
    private string[] ProductStateExclusions()
    {
        // The journal's ".tmp" sibling is listed alongside it, so the file written next to the
        // journal is skipped too.
        List<string> paths = new()
        {
            _options.JournalPath,
            _options.JournalPath + ".tmp",
            _options.AuditPath,
            _options.SuspensionRegisterPath,
            _options.QuarantineRoot,
        };
        // GetDirectoryName gives null or empty for a bare root or a file name with no folder, and
        // in that case the Sysmon position files and the ClamAV temp folder are not added.
        string? stateDirectory = Path.GetDirectoryName(_options.JournalPath);
        if (!string.IsNullOrEmpty(stateDirectory))
        {
            paths.Add(Path.Combine(stateDirectory, "sysmon-position.txt"));
            paths.Add(Path.Combine(stateDirectory, "sysmon-position.txt.tmp"));
            paths.Add(Path.Combine(stateDirectory, "clamav-tmp"));
        }
        // The Windows root is excluded only while it reports itself as protected.
        if (_windows is { IsProtected: true } windows)
        {
            paths.Add(windows.Root);
        }
        return paths.ToArray();
    }

    /// <summary>
    /// The result starts with "; " so it can be appended straight onto a detail string; it is empty
    /// when nothing is excluded.
    /// </summary>
    private string UserExclusionNote()
    {
        if (_options.UserScanExclusions.Count != 0)
        {
            return $"; {_options.UserScanExclusions.Count} path(s) excluded by config.json and NOT scanned: "
                + string.Join(", ", _options.UserScanExclusions);
        }
        return "";
    }

    /// <summary>
    /// Gives null when no load was ever started; otherwise it waits for the load task and returns
    /// its scanner, which may itself be null.
    /// </summary>
    private async Task<YaraScanner?> AwaitYaraAsync() =>
        _yaraLoad is { } load ? await load.ConfigureAwait(false) : null;

    /// <summary>
    /// The checks run in a fixed order, and the first one that applies decides the result: no
    /// scanner, no compiled rule, failed rules, files needing attention, then a missing watcher.
    /// Only when none applies is the state "live".
    /// </summary>
    private SubsystemState YaraSubsystem()
    {
        if (_yara is not { } yara)
        {
            return new SubsystemState(YaraSubsystemName, _yaraState, _yaraDetail);
        }
        YaraRuleSet rules = yara.Rules;
        if (rules.Compiled == 0)
        {
            return new SubsystemState(YaraSubsystemName, "degraded", "no rule in " + rules.SourcePath + " compiled, so YARA can match nothing");
        }
        string coverage = _watcher is { } watcher && watcher.WatchedDirectories.Count > 0
            ? "real-time over " + string.Join(", ", watcher.WatchedDirectories) + " and on-demand scans"
            : "on-demand scans only; the real-time watcher is not running";
        // The size limit is shown in whole MB by integer division, so 67,108,864 bytes shows as 64
        // and any fraction is dropped.
        string detail = $"{rules.Compiled} of {rules.Declared} rules compiled (YARA Forge core, BSD/MIT/Apache/DRL); {coverage}; {yara.Scanned} file(s) examined, {yara.MatchedFiles} matched"
            + (yara.TooLarge > 0 ? $", {yara.TooLarge} over the {yara.MaxFileBytes / (1024L * 1024)} MB limit and not scanned" : "");
        if (rules.Failed.Count > 0)
        {
            // This detail stops before the unknown-file and exclusion notes, which are only
            // appended further down.
            return new SubsystemState(YaraSubsystemName, "degraded",
                $"{detail}; {rules.Failed.Count} rule(s) could NOT be compiled and can never match: "
                + string.Join(", ", rules.Failed.Take(5).Select(f => f.Rule)));
        }
        detail = detail + DescribeHeldByWindows(yara.Unknown) + UserExclusionNote();
        if (yara.Unknown.NeedingAttention > 0)
        {
            return new SubsystemState(YaraSubsystemName, "degraded",
                $"{detail}; {yara.Unknown.NeedingAttention} file(s) {NoVerdictMarker} and are being retried. "
                + $"They are unknown, not clean: {DescribeUnknown(yara.Unknown)}");
        }
        if (_watcher is null)
        {
            return new SubsystemState(YaraSubsystemName, "degraded", detail);
        }
        return new SubsystemState(YaraSubsystemName, "live", detail);
    }

    private void QueueMemoryScan(ReasoningCandidate candidate, DetectionRecord record)
    {
        if (!_options.EnableYara || !_options.ScanProcessMemory)
        {
            return;
        }
        // Detections must not be empty, since First is called on them. Among detections of equal
        // severity, the stable sort keeps the earliest one in the list.
        if (candidate.Detections.OrderByDescending(d => d.Severity).First().Subject is not { } subject)
        {
            Journal.Revise(record.Id, r => r with { MemoryScan = "not scanned: the detection named no process with a kernel-sourced image" });
            return;
        }
        _memoryWorker ??= Task.Run(MemoryWorkerAsync);
        // The counter is raised before the write so that a drain can never see zero while an item
        // sits in the channel; it is lowered again if the channel refuses the item.
        Interlocked.Increment(ref _memoryScansPending);
        if (!_memoryScans.Writer.TryWrite((subject, record.Id)))
        {
            Interlocked.Decrement(ref _memoryScansPending);
            Journal.Revise(record.Id, r => r with { MemoryScan = "not scanned: 32 memory scans were already waiting" });
        }
    }

    private async Task MemoryWorkerAsync()
    {
        // Scans run one after another in queue order. A failure is logged and written to that
        // detection's journal record, and the finally block lowers the pending count whether the
        // scan succeeded or failed.
        await foreach ((DetectionSubject subject, string recordId) in _memoryScans.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                ScanMemory(subject, recordId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Memory scan for detection {Id} failed.", recordId);
                Journal.Revise(recordId, r => r with { MemoryScan = "not scanned: " + ex.GetType().Name + ": " + ex.Message });
            }
            finally
            {
                Interlocked.Decrement(ref _memoryScansPending);
            }
        }
    }

    /// <summary>
    /// Polls every 10 ms, so a 1 s timeout checks about 100 times. It returns false at the deadline
    /// while scans remain, and it does not stop the worker.
    /// </summary>
    public bool DrainMemoryScans(TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (Interlocked.Read(in _memoryScansPending) > 0)
        {
            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }
            Thread.Sleep(10);
        }
        return true;
    }

    /// <summary>
    /// Stores the state and detail that YaraSubsystem reports while no scanner exists, then calls
    /// Raise.
    /// </summary>
    private void SetYara(string state, string detail)
    {
        _yaraState = state;
        _yaraDetail = detail;
        Raise();
    }

    /// <summary>
    /// Keys compare case-insensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<OnnxBehaviourScorer>> Scorers = new(StringComparer.OrdinalIgnoreCase);

    public static readonly TimeSpan CollectorSilentLimit = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan TelemetryLossDegradedFor = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ReconcileEvery = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan TelemetrySilenceLimit = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan UnexaminedShownFor = TimeSpan.FromHours(1);
    public static readonly TimeSpan SysmonSilenceLimit = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan SysmonDeliveryAllowance = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan SysmonReprobeInterval = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Maps each payload type to its JSON type discriminator, read once from EventPayload's
    /// attributes. Discriminators that are not strings are left out, and a derived type listed
    /// twice would make ToDictionary throw during type initialization.
    /// </summary>
    private static readonly IReadOnlyDictionary<Type, string> KindNames = typeof(EventPayload)
        .GetCustomAttributes<JsonDerivedTypeAttribute>()
        .Where(a => a.TypeDiscriminator is string)
        .ToDictionary(a => a.DerivedType, a => (string)a.TypeDiscriminator!);

    public static readonly TimeSpan ActionsRefreshEvery = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan ScanTick = TimeSpan.FromMilliseconds(250);
    internal static readonly TimeSpan ScanHeartbeat = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Uses the invariant culture, so 1234567 becomes "1,234,567" whatever the machine's culture
    /// is.
    /// </summary>
    internal static string Grouped(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// An entry for a window that is not queued gets rank 0 and is marked as not requested.
    /// </summary>
    private ReasoningQueueEntry UnqueuedEntry(string id) => Entry(id, 0, false);

    private ReasoningQueueEntry QueuedEntry(QueuedWindow queued) => Entry(queued.WindowId, queued.Rank, queued.Requested);

    /// <summary>
    /// Without names one engine to leave out, compared ignoring case. Any other value, including
    /// "", keeps both, so "clamav" turns off only ClamAV.
    /// </summary>
    private sealed record ScanScope(bool File, string Without)
    {
        public bool UseClamAv => !Without.Equals("ClamAV", StringComparison.OrdinalIgnoreCase);

        public bool UseYara => !Without.Equals("YARA", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A folder scan uses both engines.
        /// </summary>
        public static readonly ScanScope Folder = new(false, "");
    }

    /// <summary>
    /// Base type for the two kinds of response work, so one queue can carry either.
    /// </summary>
    private abstract record ResponseWork;

    private sealed record PendingResponse(ReasoningCandidate Candidate, DetectionRecord Record, DetectionSeverity Presented, DateTimeOffset Formed) : ResponseWork;

    private sealed record EarlyContainment(
        Detection.Abstractions.DetectionResult Hit,
        DetectionSubject Subject,
        DateTimeOffset Activity,
        long Sequence,
        DetectionSeverity Severity,
        ProvisionalIncident Tree,
        bool AtStart) : ResponseWork;
}
