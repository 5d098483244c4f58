/*
 * Holds the detection engine's state and keeps it from acting during a build-up phase. While
 * HoldDetectionUntilFullyProtected is set, a background loop reads subsystem states once a second
 * and opens protection when each one is live or off, or when the deadline passes. Operator
 * commands enter through ExecuteAsync, which dispatches on the command kind and turns expected
 * I/O, access, state and argument exceptions into a "failed" refusal. It then audits the command
 * if an audit exists, logs it and calls Raise. The quarantine, release and declare-safe handlers
 * find detections by id in a Journal snapshot and write their outcome back through Journal.Revise.
 * Counters for held events and file hits are updated with Interlocked, so other threads can read
 * them.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using GalvaLia.AICore.Scoring;
using GalvaLia.Common.Platform;
using GalvaLia.Detection.Llm;
using GalvaLia.Detection.ClamAV;
using GalvaLia.Detection.Reasoning;
using GalvaLia.Detection.Sigma;
using GalvaLia.Detection.Yara;
using GalvaLia.Engine.Contract;
using GalvaLia.Response;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Engine;

/// <summary>
/// The detection engine, in a form that can run inside the service or inside a
/// console process. Everything that matters lives here so the production service
/// and the `--run` test host are the same code and cannot drift apart.
///
/// Start() wires the pipeline and opens the event stream. It returns almost
/// immediately: the Sigma ruleset, the LLM reasoner and the response actuator
/// each have to load a model or open a handle, and a protection engine that
/// takes its time about reaching "ready" is one nothing should need to wait on.
/// </summary>
public sealed partial class EngineHost : IDisposable
{
    private readonly EngineOptions _options;
    private readonly ILogger _logger;
    private readonly DateTimeOffset _started;

    private SigmaLoadReport? _rules;
    private SigmaEvaluator? _evaluator;
    private DetectionReasoningPipeline? _pipeline;
    private ILlmReasoner? _reasoner;
    private ReasoningCore? _core;
    private ClamAvScanner? _scanner;
    private ClamAvOptions? _clamOptions;
    private ResponseAudit? _audit;
    private FileScanWatcher? _watcher;
    private QuarantineService? _response;
    private DateTimeOffset? _sysmonProbedAt;

    /// <summary>False while the engine is building up and full protection has not been reached. Until it is,
    /// nothing is raised, quarantined, suspended or killed. See
    /// <see cref="EngineOptions.HoldDetectionUntilFullyProtected"/>.</summary>
    private volatile bool _protectingNow;
    private DateTimeOffset _buildUpStarted;
    private DateTimeOffset? _protectingSince;
    private long _heldEvents;
    private long _heldFileHits;
    /// <summary>
    /// Zero until the first held file hit is logged, then one. HoldFileHit sets it with
    /// Interlocked.Exchange and nothing here resets it, so only the first held hit is logged.
    /// </summary>
    private int _heldFileHitLogged;
    /// <summary>
    /// 100 × 1024 × 1024 = 104,857,600 bytes, which is 100 MiB.
    /// </summary>
    private const long ManualScanClamAvMaxBytes = 100L * 1024 * 1024;
    private const int UnexaminedNamedInDetail = 10;
    private OnnxBehaviourScorer? _behaviour;
    private WindowFeatureExtractor? _features;
    private ProcessContainmentService? _containment;
    private ResponsePolicy? _policy;
    private ReleasedFiles? _released;
    private ForgottenFiles? _forgottenFiles;
    private long _releasedSkips;
    private long _awaitingDropped;
    private long _eventsSeen;
    private long _ownProgramMatches;
    private int _ruleAuthors;
    private int _localRules;
    private long _lastEventTicks;
    /// <summary>
    /// When the Sigma channel took the most recent event. Kept separate from
    /// <c>_lastEventTicks</c>, the ETW reader's heartbeat.
    /// </summary>
    private long _lastSysmonTicks;
    private long _kernelGaps;
    private long _lastKernelGapTicks;
    private long _heartbeats;
    private long _readerWaitingSinceTicks;

    /// <summary>
    /// The ETW listener's own account of what it has lost. -1 means the reader has
    /// not reported it, and -2 means the loss is unknown.
    /// </summary>
    private long _sequenceLost = EtwLossNotReported;
    private long _sequenceGaps;
    private long _lastSequenceGapTicks;

    private const long EtwLossNotReported = -1;
    private const long EtwLossUnknown = -2;

    private double _typicalInferenceSeconds;

    private int _timedSamples;

    private double _secondsPerToken;

    private int _tokenSamples;

    private const int TimingCapacity = 50;

    private bool _disposed;

    private long _declaredSafeMatches;
    private const int MatchSeenCapacity = 10_000;

    private Func<(string State, string Detail)>? _serviceGuard;

    private const int MaxSignatureAgeDays = 7;

    private long _unexaminedReported;

    private DateTimeOffset? _logNewest;
    /// <summary>Carried verbatim on a FAILED DetectionRecord, which the GUI matches to show the sensor NAMED
    /// rather than merely broken.</summary>
    public const string SysmonConfigGapMarker = "were not found anywhere in the Sysmon log's retained history";

    /// <summary>A machine with no verdict in the retained incident record. Carried verbatim on a FAILED
    /// DetectionRecord, which the GUI matches to show the sensor NAMED rather than merely broken.</summary>
    public const string NoVerdictMarker = "have NO verdict right now";

    private const int ResponseQueueCapacity = 10_000;

    private long _responsesPending;
    private Task? _responseWorker;

    /// <summary>How many output files a process may drop before their writing is no
    /// longer recorded.</summary>
    private const int MaxHitsPerFileRecord = 20;

    private WindowStore _windows = null!;

    private const int EarlyCapacity = 1_000;

    public const string UnknownKind = "unknown";

    private long _eventsMatched;

    /// <summary>
    /// What the machine says about itself where Sigma cannot know it. Absent fields
    /// read as "unknown", never as "nobody" or "nothing".
    /// </summary>
    private MachineIncidentFacts? _facts;
    private readonly IIncidentFacts? _factsOverride;

    /// <summary>
    /// When the quarantine list and the startup-persistence baseline were last refreshed.
    /// </summary>
    private DateTimeOffset _actionsRefreshedAt;

    /// <summary>The scan the service is currently performing, null when there is none.</summary>
    private RunningScan? _runningScan;

    /// <summary>How many inferences the machine may run at once.</summary>
    private InferenceGate? _inferenceGate;

    /// <summary>The live model behind the Report window's button, or null when none has loaded.</summary>
    private ITriageReasoner? _triager;

    private TriageCore? _triageCore;

    /// <summary>The consumer's answer to "what is happening", maintained once per event rather than computed per reading.</summary>
    private ReasoningLiveTracker? _live;

    private const string KeptReadDetail = "first read kept from before the restart";

    /// <summary>The subsystem name shown on the Status page and in the startup log.
    /// A constant rather than a literal at each site, because Status looks the YARA
    /// subsystem up by THIS name and a second literal is a silent mismatch.</summary>
    public const string YaraSubsystemName = "YARA rules";

    private Task<YaraScanner>? _yaraLoad;
    private YaraScanner? _yara;
    private int _yaraAuthors;

    private Task? _memoryWorker;
    private long _memoryScansPending;

    /// <summary>
    /// When holding is turned off, this is true from the start whatever _protectingNow says. When
    /// holding is on, it stays false until CheckFullProtection opens protection.
    /// </summary>
    public bool IsProtecting => !_options.HoldDetectionUntilFullyProtected || _protectingNow;

    public long EventsHeldDuringBuildUp => Interlocked.Read(ref _heldEvents);

    public long FileHitsHeldDuringBuildUp => Interlocked.Read(ref _heldFileHits);

    /// <summary>
    /// The start time is recorded even when holding is off, but the polling loop only starts when
    /// holding is on. The task is discarded, so this returns at once and the loop's failures are
    /// not observed here.
    /// </summary>
    private void StartBuildUpWatch(CancellationToken cancellationToken)
    {
        _buildUpStarted = _options.Clock.GetUtcNow();
        if (!_options.HoldDetectionUntilFullyProtected)
        {
            return;
        }

        _logger.LogInformation("Building up to full protection: nothing is raised until every component is live (at most {Minutes} min).", _options.FullProtectionDeadline.TotalMinutes);
        _ = Task.Run(() => BuildUpLoopAsync(cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Polls once a second until CheckFullProtection sets _protectingNow or the token is cancelled.
    /// A cancellation during the delay ends the loop through the catch rather than throwing.
    /// </summary>
    private async Task BuildUpLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && !_protectingNow)
        {
            CheckFullProtection(Status().Subsystems);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// A subsystem counts as waiting unless its state is "live" or "off", and "Service guard" is
    /// never waited for. Protection opens when nothing is waiting or the deadline has passed.
    /// Example: with a 5 min deadline, a check at 300 s that still finds "YARA rules" loading opens
    /// protection WITHOUT it and logs an error instead of a warning.
    /// </summary>
    private void CheckFullProtection(IReadOnlyList<SubsystemState> subsystems)
    {
        // Once protection is open, later calls return here. The opening log and its Raise
        // therefore follow only the check that opened it.
        if (!_options.HoldDetectionUntilFullyProtected || _protectingNow)
        {
            return;
        }

        var waiting = subsystems
            .Where(s => s.Name != "Service guard" && s.State is not ("live" or "off"))
            .Select(s => s.Name)
            .ToList();
        // Refreshed on every check, so ProtectionState can name the components still awaited while
        // building.
        _buildUpWaiting = string.Join(", ", waiting);

        var elapsed = _options.Clock.GetUtcNow() - _buildUpStarted;
        if (waiting.Count > 0 && elapsed < _options.FullProtectionDeadline)
        {
            return;
        }

        // Copied before the flag flips, so the "without" list keeps the components that were
        // missing at the moment protection opened.
        _openedWithout = _buildUpWaiting;
        _protectingNow = true;
        _protectingSince = _options.Clock.GetLocalNow();
        if (waiting.Count == 0)
        {
            _logger.LogWarning("FULL PROTECTION reached after {Seconds:F0}s: every component is live and detection begins now. While building up, {Events} event(s) were taken in for context only and {Files} file hit(s) were not acted on.", elapsed.TotalSeconds, EventsHeldDuringBuildUp, FileHitsHeldDuringBuildUp);
        }
        else
        {
            _logger.LogError("Protection begins after {Seconds:F0}s WITHOUT {Waiting}: still not live at the {Minutes} min deadline. Detection runs with the components that are. While building up, {Events} event(s) were taken in for context only and {Files} file hit(s) were not acted on.", elapsed.TotalSeconds, _buildUpWaiting, _options.FullProtectionDeadline.TotalMinutes, EventsHeldDuringBuildUp, FileHitsHeldDuringBuildUp);
        }

        Raise();
    }

    /// <summary>
    /// Gives the Status pair. "protecting" carries the local opening time and any components opened
    /// without. "building" names what is awaited. When holding is off, _protectingSince stays null
    /// and the detail is just "protecting".
    /// </summary>
    private (string State, string Detail) ProtectionState()
    {
        if (IsProtecting)
        {
            var detail = _protectingSince is { } since
                ? $"protecting since {since:HH:mm:ss}" + (_openedWithout.Length > 0 ? ", without " + _openedWithout : "")
                : "protecting";
            return ("protecting", detail);
        }

        return ("building", _buildUpWaiting.Length > 0
            ? "building up its defences; waiting for " + _buildUpWaiting + ". Nothing is detected until every component is live."
            : "building up its defences. Nothing is detected until every component is live.");
    }

    /// <summary>
    /// Every held hit is counted. Exchange returns the earlier value, so only the caller that finds
    /// 0 writes the log line.
    /// </summary>
    private void HoldFileHit(string what)
    {
        Interlocked.Increment(ref _heldFileHits);
        if (Interlocked.Exchange(ref _heldFileHitLogged, 1) == 0)
        {
            _logger.LogInformation("Building up to full protection: {What} was not recorded or acted on (later ones are counted).", what);
        }
    }

    /// <summary>
    /// A ping is answered before anything else, with no audit, log or Raise. Declare-safe targets
    /// are resolved before dispatch so the audit can name them even when the handler refuses.
    /// </summary>
    public async Task<EngineCommandResult> ExecuteAsync(EngineCommand command, string caller, CancellationToken cancellationToken, Action<Action>? asCaller = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        // A blank caller is replaced, so the result details and the audit still read as a
        // sentence.
        caller = string.IsNullOrWhiteSpace(caller) ? "an unidentified caller" : caller;
        if (command.Kind == EngineCommandKind.Ping)
        {
            return new EngineCommandResult { Ok = true, Outcome = "pong", Detail = "the engine answered " + caller + "." };
        }

        IReadOnlyList<string> declared = command.Kind == EngineCommandKind.DeclareSafe ? DeclareTargets(command) : Array.Empty<string>();

        EngineCommandResult result;
        try
        {
            result = command.Kind switch
            {
                EngineCommandKind.Quarantine => QuarantineDetection(command.DetectionId, caller),
                EngineCommandKind.Restore => ReleaseQuarantine(command.QuarantineId, caller, false, asCaller),
                EngineCommandKind.Delete => ReleaseQuarantine(command.QuarantineId, caller, true, asCaller),
                EngineCommandKind.Dismiss => Dismiss(command, caller),
                EngineCommandKind.Resume => ResumeProcess(command.SuspensionId, caller),
                EngineCommandKind.Scan => await ScanFolderAsync(command.Path, caller, command.Quick, cancellationToken, asCaller, null).ConfigureAwait(false),
                EngineCommandKind.Explain => ExplainNow(command.DetectionId, caller),
                EngineCommandKind.SetAutoSuspend => SetAutoSuspend(command.Value, caller),
                EngineCommandKind.ScanCancel => CancelScan(caller),
                EngineCommandKind.RescanFile => await ScanFolderAsync(command.Path, caller, false, cancellationToken, asCaller, new ScanScope(true, command.Without)).ConfigureAwait(false),
                EngineCommandKind.Pause => PauseProcess(command.DetectionId, caller),
                EngineCommandKind.Stop => StopProcess(command.DetectionId, caller),
                EngineCommandKind.ForceKill => ForceKill(command.DetectionId, caller, false),
                EngineCommandKind.ForceKillTree => ForceKill(command.DetectionId, caller, true),
                EngineCommandKind.DeleteFile => DeleteFiles(command.DetectionId, caller, false, asCaller),
                EngineCommandKind.DeleteFileAndWritten => DeleteFiles(command.DetectionId, caller, true, asCaller),
                EngineCommandKind.DeclareSafe => DeclareSafe(declared, command, caller, asCaller),
                _ => Refuse("unknown_command", $"'{command.Kind}' is not a command this engine knows."),
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            result = Refuse("failed", "the engine could not do that: " + e.Message);
        }

        if (_audit is { } audit)
        {
            // For non-declare commands the target is the first non-blank id, path or value. For
            // declare-safe it is the single path, or a count. Example: three targets give "<first
            // path> and 2 more file(s)". With none resolved it falls back to the first non-blank
            // field.
            var target = declared.Count switch
            {
                0 => FirstNonEmpty(command.DetectionId, command.QuarantineId, command.SuspensionId, command.Path, command.Value),
                1 => declared[0],
                _ => $"{declared[0]} and {declared.Count - 1} more file(s)",
            };
            audit.Record(
                AuditAction(command.Kind),
                ResponseActor.Operator,
                target,
                result.Outcome,
                $"by {caller}: {result.Detail}{(result.AuditNote.Length > 0 ? " " + result.AuditNote : "")}",
                command.Kind == EngineCommandKind.DeclareSafe ? "" : command.DetectionId,
                FirstNonEmpty(command.QuarantineId, command.SuspensionId));
        }

        _logger.LogInformation("Command {Kind} from {Caller}: {Outcome}. {Detail} {AuditNote}", command.Kind, caller, result.Outcome, result.Detail, result.AuditNote);
        Raise();
        return result;
    }

    /// <summary>
    /// Audit action names are the command's wire name with a "gui_" prefix.
    /// </summary>
    public static string AuditAction(EngineCommandKind kind) => "gui_" + WireName.For(kind);

    /// <summary>
    /// The new choice is applied to containment before it is saved. If saving fails with an I/O,
    /// access or invalid-operation error, the change still holds until restart and the detail says
    /// so. If SaveAutoSuspend is null, nothing is saved and no note is added.
    /// </summary>
    private EngineCommandResult SetAutoSuspend(string value, string caller)
    {
        if (_containment is null)
        {
            return Refuse("response_disabled", "response is disabled in this engine's configuration.");
        }

        if (!AutoSuspendPolicy.TryParse(value, out var chosen))
        {
            return Refuse("invalid", "'" + value + "' is not a choice: use critical, high or both.");
        }

        var previous = _containment.AutoSuspend;
        _containment.AutoSuspend = chosen;
        var unsaved = "";
        try
        {
            _options.SaveAutoSuspend?.Invoke(chosen);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            unsaved = " It could NOT be saved (" + e.Message + "), so it applies until the service restarts.";
        }

        return new EngineCommandResult
        {
            Ok = true,
            Outcome = "set",
            Detail = $"automatic suspension changed from {AutoSuspendPolicy.Describe(previous)} to {AutoSuspendPolicy.Describe(chosen)} by {caller}.{unsaved}",
        };
    }

    /// <summary>
    /// Returns "" when every value is null, empty or whitespace.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    private static EngineCommandResult Refuse(string outcome, string detail) =>
        new() { Ok = false, Outcome = outcome, Detail = detail };

    /// <summary>
    /// Searches a fresh journal snapshot for the first record with this id. A blank id returns null
    /// without taking a snapshot.
    /// </summary>
    private DetectionRecord? Find(string id) =>
        string.IsNullOrWhiteSpace(id) ? null : Journal.Snapshot().FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// The checks run in order: response enabled, detection held, a subject path present, and the
    /// file neither in a protected location nor validly signed. Only then does it quarantine,
    /// naming the first hit's rule and author, or "" when there are no hits.
    /// </summary>
    private EngineCommandResult QuarantineDetection(string detectionId, string caller)
    {
        if (_response is null)
        {
            return Refuse("response_disabled", "response is disabled in this engine's configuration.");
        }

        var detection = Find(detectionId);
        if (detection is null)
        {
            return Refuse("not_found", "no detection with id " + detectionId + " is held.");
        }

        if (string.IsNullOrWhiteSpace(detection.SubjectPath))
        {
            return Refuse("no_target", "this detection names no file that can be acted on: the process it matched had no kernel-sourced image path. Nothing was touched.");
        }

        var path = detection.SubjectPath;
        if (QuarantineService.IsProtectedLocation(path) || Authenticode.IsValidlySigned(path))
        {
            return Refuse("refused", path + " is a signed file or lives in a protected system folder. The GUI will not remove it for any user; an administrator can, deliberately, with 'aegis-service quarantine' on the command line. Nothing was touched.");
        }

        var hit = detection.Hits.FirstOrDefault();
        var result = _response.Quarantine(
            new QuarantineRequest(path, detection.Id, hit?.RuleName ?? "", hit?.Author ?? "", detection.Severity, "requested by " + caller + " from the GUI", ResponseActor.Operator, detection.SubjectPid, false, path),
            false);
        // Only a Quarantined outcome counts as done. The revision keeps the old QuarantineId when
        // no entry came back. It clears QuarantineReleased on success and leaves it unchanged
        // otherwise.
        var done = result.Outcome == QuarantineOutcome.Quarantined;
        Journal.Revise(detection.Id, r => r with
        {
            ResponseOutcome = WireName.For(result.Outcome),
            ResponseDetail = "by " + caller + ": " + result.Detail,
            QuarantineId = result.Entry?.Id ?? r.QuarantineId,
            QuarantineReleased = !done && r.QuarantineReleased,
            ResponseWasAutomatic = false,
        });
        return new EngineCommandResult { Ok = done, Outcome = WireName.For(result.Outcome), Detail = result.Detail };
    }

    /// <summary>
    /// Both restore and delete count as successful when the result outcome is Quarantined. The word
    /// then reports "deleted" or "restored"; otherwise it reports the outcome's wire name.
    /// </summary>
    private EngineCommandResult ReleaseQuarantine(string quarantineId, string caller, bool delete, Action<Action>? asCaller)
    {
        if (_response is null)
        {
            return Refuse("response_disabled", "response is disabled in this engine's configuration.");
        }

        if (!QuarantineStore.IsValidId(quarantineId))
        {
            return Refuse("not_found", "'" + quarantineId + "' is not a quarantine id.");
        }

        // Read before the call, so the entry's hash and original path are still at hand afterward.
        var entry = _response.Store.Get(quarantineId);
        var result = delete
            ? _response.Delete(quarantineId, ResponseActor.Operator, true)
            : _response.Restore(quarantineId, ResponseActor.Operator, asCaller, null);
        var ok = result.Outcome == QuarantineOutcome.Quarantined;
        var word = ok ? (delete ? "deleted" : "restored") : WireName.For(result.Outcome);

        var releaseNote = "";
        // Only a successful restore whose entry carries a 64-character SHA-256 is remembered as
        // released. Deletions are never added here.
        if (ok && !delete && entry is not null && entry.Sha256 is { Length: 64 })
        {
            if (_released != null)
            {
                // Links the release to the first journal record that carries this quarantine id,
                // or "" when no record does.
                var detectionId = Journal.Snapshot().FirstOrDefault(r => r.QuarantineId == quarantineId)?.Id ?? "";
                _released.Add(new ReleasedFile(entry.Sha256, entry.OriginalPath, caller, detectionId, DateTimeOffset.Now, "restored"));
                releaseNote = " This content is released: it will not be quarantined again unless it changes.";
            }
            else
            {
                releaseNote = " The quarantine store is not locked down, so this release is not remembered and real-time scanning may take the file again.";
            }
        }

        if (ok)
        {
            // Every record that shares the quarantine id is marked released, not only the first
            // one.
            foreach (var record in Journal.Snapshot().Where(r => r.QuarantineId == quarantineId))
            {
                Journal.Revise(record.Id, r => r with
                {
                    QuarantineReleased = true,
                    ResponseOutcome = word,
                    ResponseDetail = "by " + caller + ": " + result.Detail,
                });
            }
        }

        return new EngineCommandResult { Ok = ok, Outcome = word, Detail = result.Detail + releaseNote };
    }

    /// <summary>
    /// A command path takes precedence over ids. Ids are de-duplicated for lookup, ids with no
    /// record are dropped, and requested order is kept. Paths are then made full and de-duplicated
    /// case-insensitively. Example: ids a, b, a, where both map to C:\x.exe, yield one target. A
    /// path that GetFullPath rejects is silently skipped.
    /// </summary>
    private IReadOnlyList<string> DeclareTargets(EngineCommand command)
    {
        var named = new List<string>();
        if (!string.IsNullOrWhiteSpace(command.Path))
        {
            named.Add(command.Path);
        }
        else
        {
            var requested = new[] { command.DetectionId }.Concat(command.DetectionIds ?? Array.Empty<string>());
            var ids = requested.Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.Ordinal);
            if (ids.Count > 0)
            {
                var byId = Journal.Snapshot()
                    .Where(r => ids.Contains(r.Id))
                    .ToDictionary(r => r.Id, StringComparer.Ordinal);
                named.AddRange(requested
                    .Where(id => !string.IsNullOrWhiteSpace(id) && byId.ContainsKey(id))
                    .Select(id => byId[id].SubjectPath));
            }
        }

        var targets = new List<string>();
        foreach (var path in named.Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            try
            {
                var full = Path.GetFullPath(path);
                if (!targets.Contains(full, StringComparer.OrdinalIgnoreCase))
                {
                    targets.Add(full);
                }
            }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
            {
            }
        }

        return targets;
    }

    /// <summary>
    /// With no targets, it refuses as "not_found" only when no path was given and a detection id
    /// was. Any other empty request is "invalid". One target returns DeclareOne's result as it
    /// stands. Several targets are combined: three paths with two declared give Ok false,
    /// "partly_declared" and "2 of 3 files declared safe.", and none declared reports the first
    /// result's outcome.
    /// </summary>
    private EngineCommandResult DeclareSafe(IReadOnlyList<string> paths, EngineCommand command, string caller, Action<Action>? asCaller)
    {
        if (paths.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(command.Path) || string.IsNullOrWhiteSpace(command.DetectionId))
            {
                return Refuse("invalid", "no file was named to declare safe.");
            }

            return Refuse("not_found", "there is no incident " + command.DetectionId + " naming a file to declare safe.");
        }

        if (_released == null)
        {
            return Refuse("unavailable", "a declaration is kept beside the quarantine, and this engine has none: response is off, or the quarantine store could not be locked to SYSTEM and Administrators. Nothing was declared.");
        }

        if (paths.Count == 1)
        {
            return DeclareOne(paths[0], caller, asCaller);
        }

        var results = paths.Select(path => DeclareOne(path, caller, asCaller)).ToList();
        var declaredCount = results.Count(r => r.Ok);
        return new EngineCommandResult
        {
            Ok = declaredCount == results.Count,
            Outcome = declaredCount == results.Count ? "declared_safe" : declaredCount > 0 ? "partly_declared" : results[0].Outcome,
            Detail = $"{declaredCount} of {results.Count} files declared safe. " + string.Join(" ", results.Select(r => r.Detail)),
            AuditNote = string.Join(" ", results.Select(r => r.AuditNote).Where(n => n.Length > 0)),
        };
    }
}
