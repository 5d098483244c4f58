using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using GalvaLia.AICore.Scoring;
using GalvaLia.Common.Events;
using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.ClamAV;
using GalvaLia.Detection.Llm;
using GalvaLia.Detection.Reasoning;
using GalvaLia.Detection.Sigma;
using GalvaLia.Detection.Yara;
using GalvaLia.Engine.Contract;
using GalvaLia.Reasoning.Schema;
using GalvaLia.Reasoning.Windowizing;
using GalvaLia.Response;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Engine;

/// <summary>
/// The detection engine: rules, the reasoning pipeline, response, and the
/// health of its subsystems.
/// </summary>
public sealed partial class EngineHost : IDisposable
{
    /// <summary>
    /// Reads the rule set, builds the detection pipeline and starts the
    /// engine's subsystems.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
{
        var rulesDir = Path.Combine(_options.ContentRoot, "rules");
    
    _telemetry = _options.Telemetry ?? SysmonProbe.Probe();
    _sysmonProbedAt = DateTimeOffset.Now;
    _logger.LogInformation("Telemetry sources: {Detail}", _telemetry.SysmonDetail);

    _rules = await Task.Run(() => new SigmaRuleLoader(_telemetry).LoadDirectory(rulesDir), cancellationToken).ConfigureAwait(false);

    var (authors, localRules) = Authorship(_rules);
    _ruleAuthors = authors;
    _localRules = localRules;

    _logger.LogInformation("Rules loaded from {Dir}: {Active} active, {Degraded} degraded, "
            + "{Unloadable} unloadable, {Authors} authors.", rulesDir,
        _rules.Loadable.Count, _rules.Degraded.Count, _rules.Unloadable.Count, _ruleAuthors);

    // Rules that ONLY needed Sysmon: warned about, never loaded, silently
    // uncovering exactly the techniques most associated with persistence.
    var sysmonless = _rules.Unloadable.Count(r =>
        r.Warnings.Any(w => w.Contains("supplied only by Sysmon", StringComparison.Ordinal)));
    if (sysmonless > 0)
    {
        _logger.LogWarning(
            "{Count} rule(s) are unloadable because Sysmon telemetry is not available. "
                + "Registry persistence, remote-thread injection and process-access detection "
                + "are NOT running on this machine. {Detail}",
            sysmonless, _telemetry.SysmonDetail);
    }

    if (_options.EnableResponse)
    {
        _audit = new ResponseAudit(_options.AuditPath, _logger);
        var store = new QuarantineStore(_options.QuarantineRoot, _logger);
        _response = new QuarantineService(store, _audit, null, _logger, null);
        // Release and forget records are kept only in a protected store; otherwise they stay null
        // and declared-safe filtering never applies.
        if (store.IsProtected)
        {
            _released = new ReleasedFiles(Path.Combine(store.Root, "released.jsonl"), _logger);
            _forgottenFiles = new ForgottenFiles(Path.Combine(store.Root, "forgotten.jsonl"), _logger);
        }
        _containment = new ProcessContainmentService(_options.SuspensionRegisterPath, _audit, null, _logger)
        {
            AutoSuspend = _options.AutoSuspend
        };
        _policy = new ResponsePolicy();
        // Recorded suspensions are those in the register; still held are those whose process still
        // exists. The difference is the processes that ended while suspended.
        var recorded = _containment.Active().Count;
        var stillHeld = _containment.StillHeld();
        _logger.LogInformation(
            "Response enabled. Quarantine store {Root} (protected={Protected}: {Detail}); "
                + "audit {Audit}; suspension register {Register} ({Held} process(es) still held).",
            store.Root, store.IsProtected, store.ProtectionDetail,
            _options.AuditPath, _options.SuspensionRegisterPath, stillHeld);
        if (stillHeld > 0)
        {
            _logger.LogWarning(
                "{Held} process(es) are suspended from a previous run and remain suspended. "
                    + "List them with 'aegis-service process list'.",
                stillHeld);
        }
        if (recorded > stillHeld)
        {
            _logger.LogInformation(
                "{Gone} recorded suspension(s) no longer have a process: it ended while "
                    + "held (a machine restart ends every suspended process). Nothing is held for "
                    + "them; 'aegis-service process list' shows each as gone.", recorded - stillHeld);
        }
    }
    else
    {
        _logger.LogWarning("Response is DISABLED. Detections will alert only; nothing will be quarantined.");
    }

    try
    {
        var modelsDir = Path.Combine(_options.ContentRoot, "models");
        var loading = Stopwatch.StartNew();
        var scorer = SharedScorer(modelsDir);
        _behaviour = scorer;
        _features = new WindowFeatureExtractor(new InMemoryImageFrequencyTable());
        _logger.LogInformation(
            "Behavioural scoring: behaviour model {Behaviour}, anomaly model {Anomaly}, from {Dir}.",
            scorer.BehaviourAvailable ? "loaded" : "MISSING",
            scorer.AnomalyAvailable ? "loaded" : scorer.AnomalyPending ? "loading in the background" : "MISSING",
            modelsDir);
        // The continuation is not cancellable and runs on the default scheduler, so the anomaly
        // model's final state is always logged once loading finishes, whatever the start token
        // does.
        scorer.AnomalyLoaded.ContinueWith(_ =>
            _logger.LogInformation(
                "Behavioural scoring: anomaly model {State} after {Seconds:F1}s; novelty is {Novelty}.",
                scorer.AnomalyAvailable ? "loaded" : "MISSING",
                loading.Elapsed.TotalSeconds,
                scorer.AnomalyAvailable ? "scored from now on" : "unknown for every incident"),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
    catch (Exception ex)
    {
        // Both are reset together so scoring never runs with a model but no extractor, or the
        // other way round.
        _behaviour = null; _features = null;
        _logger.LogWarning(ex, "Behavioural scoring is unavailable. Incidents will be scored on rules alone.");
    }

    _evaluator = new SigmaEvaluator(_rules);
    _pipeline = new DetectionReasoningPipeline(
        ReasoningWindowizer.MakeProvenance("aegis-engine", "telemetry_live", "none"),
        WindowizerOptions.Default with { MinEvents = 1 },
        foldNoise: true);
    // Started only once, so a second StartAsync on the same host does not start a second response
    // worker.
    if (_responseWorker is null)
    {
        _responseWorker = Task.Run(ResponseWorkerAsync);
    }
    // The handler is attached only after the worker exists, so no candidate is raised before
    // something is there to respond to it.
    _pipeline.CandidateReady += OnCandidateReady;

    OpenWindowStore();
    RecoverPendingExplanations();

    Raise();

    _inferenceGate = new InferenceGate(ReasoningThreadBudget());
    StartLiveTracker();

    if (_options.EnableReasoning)
    {
        SetModel("loading", "starting the local reasoning model");
        _ = Task.Run(() => LoadModelAsync(cancellationToken), cancellationToken);
    }
    else
    {
        SetModel("off", "reasoning disabled by configuration");
        SetTriage("off", "reasoning disabled by configuration");
    }

    StartYara();

    // Re-probing for Sysmon runs only when telemetry was probed here; telemetry given in the
    // options is kept as given.
    if (_options.Telemetry is null)
    {
        _ = Task.Run(() => SysmonReprobeLoopAsync(cancellationToken), cancellationToken);
    }

    if (_options.EnableFileWatcher)
    {
        SetWatcher("loading", "starting real-time file scanning");
        _ = Task.Run(() => StartWatcherAsync(cancellationToken), cancellationToken);
    }
    else
    {
        SetWatcher("off", "file watcher disabled by configuration");
    }

    StartBuildUpWatch(cancellationToken);
}

    /// <summary>
    /// One event off the wire. Sigma matching runs here; the event then feeds
    /// the reasoning pipeline, which forms the windows that are scored and
    /// responded to.
    /// </summary>
    public void Observe(EventEnvelope envelope)
{
    ArgumentNullException.ThrowIfNull(envelope);
    // The owner's liveness beat on this same frame type. A heartbeat is not an
    // event: counting it as one would mute exactly the alarm it exists to feed.
    if (envelope.Payload is InternalEventPayload { Operation: "heartbeat" })
    {
        Interlocked.Increment(ref _heartbeats);
        return;
    }
    // When the last event arrived, for the spoof guard noticing telemetry stopped.
    // Every event, including one held during a Sigma rebuild: that is feeding.
    Interlocked.Exchange(ref _lastEventTicks, _options.Clock.GetUtcNow().Ticks);
    if (envelope.Payload is SysmonEventPayload)
    {
        Interlocked.Exchange(ref _lastSysmonTicks, _options.Clock.GetUtcNow().Ticks);
    }

    // A marker from the sensor that its kernel session restarted: counted as a
    // telemetry gap.
    if (envelope.Payload is InternalEventPayload { Operation: "etw_session_restarted" })
    {
        Interlocked.Increment(ref _kernelGaps);
        Interlocked.Exchange(ref _lastKernelGapTicks, DateTimeOffset.UtcNow.Ticks);
    }

    // The kernel delivery path's own loss counter, extracted from the message it
    // writes for the owner's log.
    if (envelope.Payload is InternalEventPayload { Operation: "filter_stats" } stats)
    {
        Interlocked.Exchange(ref _etwLost, EtwLostFrom(stats.Message));
    }

    if (_evaluator is null || _pipeline is null)
    {
        return;
    }

    Interlocked.Increment(ref _eventsSeen);

    // Until protection starts, events still build windows but carry no matches, so nothing is
    // responded to from them; the provisional detector sees them either way.
    if (!IsProtecting)
    {
        // Not protecting yet: the event goes to the provisional detector and
        // into the pipeline without matches.
        Interlocked.Increment(ref _heldEvents);
        using (_pipelineGate.EnterScope())
        {
            _provisional.Observe(envelope);
            _pipeline.Observe(envelope, Array.Empty<DetectionResult>());
            _lastEvent = DateTimeOffset.Now;
            CountFlow(envelope, hits: 0);
        }
        return;
    }

    using (_pipelineGate.EnterScope())
    {
        // Own-program matches are dropped before declared-safe ones, so a match on the engine's
        // own image is counted only as an own-program match and never reaches the file checks
        // below.
        var hits = NotDeclaredSafe(NotOwnProgram(_evaluator.Inspect(envelope), envelope));
        ReportUnexamined(_evaluator);
        _provisional.Observe(envelope);

        // Recorded before the pipeline sees the event, so the incident's
        // detection latency can be measured from it.
        if (hits.Count > 0 && _matchSeen.Count < MatchSeenCapacity)
        {
            // The value pairs the telemetry timestamp with the local moment of the match;
            // TakeLatency reads both.
            _matchSeen[envelope.Sequence] = (envelope.Timestamp, DateTimeOffset.UtcNow);
        }

        if (hits.Count > 0)
        {
            // Early action: a match can stop the process now rather than when
            // the window-based incident is scored.
            RequestEarlyContainment(envelope, hits);
        }
        _pipeline.Observe(envelope, hits);
        _lastEvent = DateTimeOffset.Now;
        CountFlow(envelope, hits.Count);
    }
}

    /// <summary>
    /// Matches on the engine's own programs that were not raised.
    /// </summary>
    public long OwnProgramMatchesNotRaised => Interlocked.Read(ref _ownProgramMatches);

    /// <summary>
    /// Matches on programs a user declared safe that were not raised.
    /// </summary>
    public long DeclaredSafeMatchesNotRaised => Interlocked.Read(ref _declaredSafeMatches);

    /// <summary>
    /// Drops the matches whose image a user declared safe for its current bytes.
    /// Each rule and image pair is logged once; later ones are only counted.
    /// </summary>
    private IReadOnlyList<DetectionResult> NotDeclaredSafe(IReadOnlyList<DetectionResult> hits)
    {
        var released = _released;
        if (hits.Count == 0 || released is null || released.DeclaredCount <= 0)
        {
            return hits;
        }

        List<DetectionResult>? kept = null;
        for (var i = 0; i < hits.Count; i++)
        {
            var hit = hits[i];
            var image = hit.Subject?.ImagePath;
            if (string.IsNullOrEmpty(image) || !IsDeclaredSafeProgram(released, image))
            {
                kept?.Add(hit);
                continue;
            }

            // The kept list is built lazily: it is created at the first dropped hit and seeded
            // with every hit before it, so when nothing is dropped the caller's list is returned
            // unchanged with no allocation.
            kept ??= hits.Take(i).ToList();
            Interlocked.Increment(ref _declaredSafeMatches);
            var key = hit.RuleName + "|" + image;
            // The count check bounds the set: once it holds EarlyCapacity keys, new rule and image
            // pairs are still counted but no longer logged.
            if (_declaredSafeLogged.Count < EarlyCapacity && _declaredSafeLogged.Add(key))
            {
                _logger.LogInformation(
                    "Rule '{Rule}' matched {Image}, which a user declared safe for these bytes; not raised. "
                        + "Further matches of this rule on it are counted, not logged.",
                    hit.RuleName, image);
            }
        }
        return kept ?? hits;
    }

    /// <summary>
    /// Whether the file at <paramref name="image" /> is declared safe by its bytes
    /// and has nothing that keeps it from being trusted. Cached by size, write
    /// time and the declarations' version.
    /// </summary>
    private bool IsDeclaredSafeProgram(ReleasedFiles released, string image)
    {
        long length;
        long written;
        try
        {
            var info = new FileInfo(image);
            if (!info.Exists)
            {
                return false;
            }
            length = info.Length;
            written = info.LastWriteTimeUtc.Ticks;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return false;
        }

        var version = released.Version;
        // The cached verdict is reused only while size, last write time and the declarations'
        // version all match; any rewrite of the file or change to the declarations forces the
        // bytes to be read again.
        if (_declaredSafeSeen.TryGetValue(image, out var seen)
            && seen.Length == length && seen.Written == written && seen.Version == version)
        {
            return seen.Safe;
        }

        // A file declared safe by its bytes is still not trusted when FileFloor reports something
        // for it.
        var safe = released.IsDeclaredByBytes(image) && IncidentFacts.FileFloor(image) is null;
        // Cleared wholesale once it passes EarlyCapacity, which bounds memory at the cost of
        // re-hashing files that were already checked.
        if (_declaredSafeSeen.Count > EarlyCapacity)
        {
            _declaredSafeSeen.Clear();
        }
        _declaredSafeSeen[image] = (length, written, version, safe);
        return safe;
    }

    /// <summary>
    /// Drops the matches on the engine's own programs: those whose image lies in
    /// the own program folder, and those without a subject whose event is
    /// recognised as the engine's own activity.
    /// </summary>
    private IReadOnlyList<DetectionResult> NotOwnProgram(IReadOnlyList<DetectionResult> hits, EventEnvelope envelope)
    {
        var folder = _options.OwnProgramFolder;
        if (hits.Count == 0 || string.IsNullOrEmpty(folder))
        {
            return hits;
        }

        var ownActivity = RecognisedAsOwnWithoutSubject(envelope, folder);
        List<DetectionResult>? kept = null;
        for (var i = 0; i < hits.Count; i++)
        {
            var hit = hits[i];
            var ownImage = IsUnderFolder(hit.Subject?.ImagePath, folder);
            var ownWithoutSubject = hit.Subject is null && ownActivity;
            if (!ownImage && !ownWithoutSubject)
            {
                kept?.Add(hit);
                continue;
            }

            // Same lazy copy as in NotDeclaredSafe: created at the first dropped hit with the
            // earlier hits, and the original list is returned when nothing is dropped.
            kept ??= hits.Take(i).ToList();
            Interlocked.Increment(ref _ownProgramMatches);
            if (ownImage)
            {
                var subject = hit.Subject!.Value;
                var key = hit.RuleName + "|" + subject.ImagePath;
                if (_ownProgramLogged.Count < EarlyCapacity && _ownProgramLogged.Add(key))
                {
                    _logger.LogInformation(
                        "Not raised: {Rule} matched GalvaLia's own program {Image} (pid {Pid}). "
                            + "GalvaLia's own programs raise no incidents.",
                        hit.RuleName, subject.ImagePath, subject.ProcessId);
                }
            }
            else
            {
                var key = hit.RuleName + "|<own-activity-no-subject>";
                if (_ownProgramLogged.Count < EarlyCapacity && _ownProgramLogged.Add(key))
                {
                    _logger.LogInformation(
                        "Not raised: {Rule} matched GalvaLia's own activity under {Folder}; the match named no "
                            + "process with a kernel-sourced image, and it is recognised by the install path it "
                            + "wrote or by its process tree. GalvaLia's own programs raise no incidents.",
                        hit.RuleName, folder);
                }
            }
        }
        return kept ?? hits;
    }

    /// <summary>
    /// Whether an event is the engine's own activity although its match names no
    /// process: by the install path it wrote, or by a process in its tree whose
    /// kernel image lies in the own program folder.
    /// </summary>
    private bool RecognisedAsOwnWithoutSubject(EventEnvelope envelope, string folder)
    {
        if (envelope.Payload is RegistryEventPayload registry && IsUnderFolder(registry.ValueData, folder))
        {
            return true;
        }
        if (envelope.Payload is SysmonEventPayload sysmon
            && (sysmon.Data.TryGetValue("Image", out var image) && IsUnderFolder(image, folder)
                || sysmon.Data.TryGetValue("Details", out var details) && IsUnderFolder(details, folder)))
        {
            return true;
        }

        var lineage = _evaluator?.Lineage;
        if (lineage is null)
        {
            return false;
        }

        var pid = OwningPid(envelope);
        // The walk up the parent chain is capped at 16 levels and stops when a process names
        // itself as its parent, so a cycle or a long chain in the lineage cannot loop forever.
        for (var depth = 0; pid is > 0 && depth < 16; depth++)
        {
            if (lineage.Resolve(pid.Value) is not { } process)
            {
                break;
            }
            if (IsUnderFolder(process.KernelImagePath, folder))
            {
                return true;
            }
            if (process.ParentProcessId == pid.Value)
            {
                break;
            }
            pid = process.ParentProcessId;
        }
        return false;
    }

    /// <summary>
    /// The process an event belongs to, when its payload names one.
    /// </summary>
    private static int? OwningPid(EventEnvelope envelope) => envelope.Payload switch
    {
        ProcessEventPayload process => process.ProcessId,
        FileEventPayload file => file.ProcessId,
        RegistryEventPayload registry => registry.ProcessId,
        ImageEventPayload image => image.ProcessId,
        PowerShellEventPayload powerShell => powerShell.ProcessId,
        WfpFlowEventPayload flow => flow.ProcessId,
        SysmonEventPayload sysmon => sysmon.ProcessId,
        _ => null,
    };

    /// <summary>
    /// Whether <paramref name="imagePath" /> lies inside <paramref name="folder" />,
    /// compared on full paths and without regard to case.
    /// </summary>
    public static bool IsUnderFolder(string? imagePath, string? folder)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }
        try
        {
            var fullPath = Path.GetFullPath(imagePath);
            // The separator appended to the prefix stops a sibling folder sharing the name's start
            // from matching, for example a folder ending "Aegis2" against a folder ending "Aegis".
            // A path equal to the folder itself does not count as under it.
            var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

private ValueTuple<double?, double?> TakeLatency(ReasoningWindow window, DateTimeOffset formed)
{
    // Earliest telemetry moment any underlying event of this window matched.
    // Removed as it is read: a later override of the same window would
    // otherwise count the same match twice.
    (DateTimeOffset Telemetry, DateTimeOffset Seen)? first = null;
    foreach (var evt in window.Events)
    {
        // Removing each event's entry as it is read means a second window built over the same
        // events finds nothing and reports no latency, rather than counting one match twice. Of
        // several matched events the one seen earliest wins.
        if (_matchSeen.Remove(evt.Seq, out var seen) && (first is null || seen.Seen < first.Value.Seen))
        {
            first = seen;
        }
    }

    if (first is not { } match)
    {
        return (null, null);
    }

    // Detection latency is how long after its telemetry timestamp the match was seen; a negative
    // gap (a sensor clock ahead of this one) gives null rather than a negative figure. The second
    // value is time from match to window formation, floored at zero: a match seen at 10:00:02 on
    // an event stamped 10:00:00, in a window formed at 10:00:05, gives (2, 3).
    var detect = (match.Seen - match.Telemetry).TotalSeconds;
    double? detectSeconds = detect >= 0 ? detect : null;
    return (detectSeconds, Math.Max(0, (formed - match.Seen).TotalSeconds));
}

    /// <summary>
    /// The cross-process guard's view of this process, set after construction.
    /// When absent (a loose build run by hand) the line reads as off rather
    /// than guessing.
    /// </summary>
    public void SetServiceGuard(Func<ValueTuple<string, string>>? status)
    {
        _serviceGuard = status;
    }

    /// <summary>
    /// The service guard's subsystem line; off when no guard is wired.
    /// </summary>
    private SubsystemState ServiceGuardSubsystem()
    {
        var status = _serviceGuard;
        if (status is null)
        {
            return new SubsystemState("Service guard", "off",
                "not running: this engine is not an installed copy, so it guards no services");
        }
        var (state, detail) = status();
        // An empty detail from the guard is shown as "starting".
        return new SubsystemState("Service guard", state, detail.Length > 0 ? detail : "starting");
    }

    /// <summary>
    /// Why telemetry looks broken: the pipe is not connected, or no event has
    /// arrived for longer than the silence limit. Null when it looks healthy.
    /// </summary>
    public string? TelemetryProblem()
    {
        if (_telemetryState == "off")
        {
            return "the engine cannot connect to its telemetry pipe";
        }
        var lastTicks = Interlocked.Read(ref _lastEventTicks);
        // Zero means no event has arrived since start; that is not reported as silence, so a fresh
        // engine shows no problem until its first event sets the time.
        if (lastTicks == 0)
        {
            return null;
        }
        var silence = _options.Clock.GetUtcNow() - new DateTimeOffset(lastTicks, TimeSpan.Zero);
        return silence > TelemetrySilenceLimit ? $"no event from it for {silence.TotalSeconds:F0} s" : null;
    }

    /// <summary>
    /// Whether the configured clamd daemon answers PING. Null when it does, or
    /// when no ClamAV scanner is configured.
    /// </summary>
    public string? ClamdProblem()
    {
        var options = _clamOptions;
        if (options is null)
        {
            return null;
        }
        try
        {
            using var client = new TcpClient { SendTimeout = 5000, ReceiveTimeout = 5000 };
            client.Connect(options.Host, options.Port);
            using var stream = client.GetStream();
            // The leading "z" selects clamd's NUL-terminated command form, which is why the reply
            // is trimmed of NUL as well as newline before comparing with PONG.
            stream.Write("zPING\0"u8);
            var answer = new byte[16];
            // A single read of at most 16 bytes; a reply split across reads would show as a
            // mismatched answer rather than a timeout.
            var read = stream.Read(answer, 0, answer.Length);
            var text = System.Text.Encoding.ASCII
                .GetString(answer, 0, read).TrimEnd('\0', '\n');
            return text == "PONG"
                ? null
                : $"clamd on {options.Host}:{options.Port} answered PING with \"{text}\"";
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            return $"clamd on {options.Host}:{options.Port} does not answer PING ({ex.Message})";
        }
    }

    public void SetTelemetry(string state, string detail)
    {
        _telemetryState = state;
        _telemetryDetail = detail;
        Raise();
    }

    /// <summary>
    /// Periodic maintenance, called by the host's timer: expires idle windows,
    /// reconciles releases made outside the engine and refreshes the offered
    /// actions.
    /// </summary>
    public void Tick()
    {
        // Under the pipeline gate, so expiry never runs beside an observe.
        var pipeline = _pipeline; // capture once
        if (pipeline is not null)
        {
            using (_pipelineGate.EnterScope())
            {
                pipeline.ExpireIdle(_options.IdleFlushAfter);
            }
        }

        // The two bookkeeping views, reconciled on a slower cadence than the
        // flush. Each writes only when its source has something to report.
        var now = DateTimeOffset.UtcNow;
        // Runs at most once per ReconcileEvery however often Tick is called; the timestamp is set
        // before reconciling, so a throwing pass is not retried until the next interval.
        if (now - _reconciledAt >= ReconcileEvery)
        {
            _reconciledAt = now;
            ReconcileSuspensions();
            ReconcileQuarantine();
        }

        // Every tick: an offered action is only meaningful while it still holds.
        RefreshOfferedActions(force: false);
    }

    /// <summary>
    /// Detections whose quarantined item was released OUTSIDE the engine. A
    /// release made by another client changes what is actually held without
    /// touching the journal: the incident keeps offering an action it can only
    /// fail, and its recovery still reads as pending. Checked on the
    /// bookkeeping cadence.
    /// <para>
    /// Returns the number reconciled this pass.
    /// </para>
    /// </summary>
    public int ReconcileQuarantine()
    {
        if (_response is null)
        {
            return 0;
        }
        var reconciled = 0;
        foreach (var r in Journal.Snapshot().Where(
            r => r.QuarantineId.Length > 0 && !r.QuarantineReleased))
        {
            if (!QuarantineStore.IsValidId(r.QuarantineId))
            {
                continue;
            }
            var entry = _response.Store.Get(r.QuarantineId);
            // Anything but a released entry is skipped and retried on the next pass, so an
            // unreadable store never marks a detection released.
            if (entry is not { Released: true })
            {
                continue; // still held, or the vault is unreadable right now
            }
            // Whether the item was deleted or restored is read only from how the release note
            // starts; any other wording is recorded as restored.
            var deleted = entry.ReleaseNote.StartsWith("permanently deleted", StringComparison.Ordinal);
            Journal.Revise(r.Id, rec => rec with
            {
                QuarantineReleased = true,
                ResponseOutcome = deleted ? "deleted" : "restored",
                ResponseDetail =
                    $"outside this console: {entry.ReleaseNote}. The detection still stands."
            });
            _logger.LogInformation(
                "Quarantine {Id} on detection {Detection} was released outside the engine ({Note}); incident updated.",
                r.QuarantineId, r.Id, entry.ReleaseNote);
            reconciled++;
        }
        return reconciled;
    }

    /// <summary>
    /// Detections whose suspended process the engine's own register has since
    /// resumed or ended OUTSIDE the console: machine consoles and the CLI share
    /// the register, so a release they make changes what is actually held
    /// without touching the journal, and the incident kept reading as a still
    /// suspended process this console said nothing about. Reported as ended or
    /// resumed, with the time of the release attached.
    /// <para>
    /// Returns the number reconciled this pass.
    /// </para>
    /// </summary>
    public int ReconcileSuspensions()
    {
        var containment = _containment;
        if (containment is null)
        {
            return 0;
        }
        var unreleased = Journal.Snapshot()
            .Where(r => r.SuspensionId is not null && !r.SuspensionReleased)
            .ToList();
        if (unreleased.Count == 0)
        {
            return 0;
        }
        var releases = containment.Releases();
        var reconciled = 0;
        foreach (var r in unreleased)
        {
            if (!releases.TryGetValue(r.SuspensionId!, out var release))
            {
                continue;
            }
            // Any release action other than "end", in any case, is treated as a resume.
            var ended = string.Equals(release.Action, "end", StringComparison.OrdinalIgnoreCase);
            var verb = ended ? "ended" : "resumed";
            var act = ended ? "end" : "resume";
            Journal.Revise(r.Id, rec => rec with
            {
                SuspensionReleased = true,
                ResponseOutcome = act,
                ResponseDetail =
                    $"outside this console at {release.At:yyyy-MM-dd HH:mm:ss}. The detection still stands."
            });
            _logger.LogInformation(
                "Suspension {Id} on detection {Detection} was {Verb} outside the engine at {At}; incident updated.",
                r.SuspensionId, r.Id, verb, release.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            reconciled++;
        }
        return reconciled;
    }

    /// <summary>
    /// Closes every open window for shutdown, summaries given a bounded time in
    /// which to answer: past it a summary is recorded incomplete rather than
    /// holding the process open indefinitely.
    /// <para>
    /// Returns the number of windows flushed; zero when there was nothing open.
    /// </para>
    /// </summary>
    public int FlushOpenWindows()
    {
        return FlushOpenWindows(TimeSpan.FromSeconds(30));
    }
}
