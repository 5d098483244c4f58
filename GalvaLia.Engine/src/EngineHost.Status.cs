using System.Runtime;
using System.Text.RegularExpressions;
using GalvaLia.Common.Events;
using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.ClamAV;
using GalvaLia.Detection.Llm;
using GalvaLia.Detection.Reasoning;
using GalvaLia.Detection.Sigma;
using GalvaLia.Detection.Yara;
using GalvaLia.Engine.Contract;
using GalvaLia.Reasoning.Schema;
using GalvaLia.Response;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Engine;

/// <summary>
/// The detection and reasoning engine, as a library.
/// </summary>
public sealed partial class EngineHost : IDisposable
{

    /// <summary>
    /// Flushes every window still open and waits for the responses it produced
    /// to be acted on, so a shutdown neither loses detections nor leaves their
    /// logs incomplete.
    ///
    /// The flush emits incidents as they would at the end of the day. But an
    /// incident is not written until its response has been decided, and a
    /// response still running when the process exits is written to neither
    /// log -- so the engine would go down having detected things and recorded
    /// nothing of it.
    ///
    /// Nothing changes on a normal run: responses finished while the events
    /// were streaming in, and the wait ends at once. It waits only on the
    /// pending-response count having reached zero.
    ///
    /// Called from <see cref="RequestStop"/>, and returns anyway after
    /// <paramref name="responseDrainBudget"/> rather than hanging a service
    /// stop.
    /// </summary>
    public int FlushOpenWindows(TimeSpan responseDrainBudget)
    {
        // Measures journal growth across both the flush and the drain, because an incident is only
        // written once its response has been decided.
        int before = Journal.Count;
        // The gate is held only for the flush and released before waiting, so the drain does not
        // keep the pipeline locked for the whole budget.
        using (var _ = _pipelineGate.EnterScope())
        {
            _pipeline?.Flush();
        }
        // A false result means the budget ran out. The method still returns, so a service stop
        // never hangs, and the count still pending is logged.
        if (!DrainResponses(responseDrainBudget))
        {
            _logger.LogWarning(
                "Responses were still being processed {Seconds:F0}s after the flush; {Count} not yet acted on.",
                responseDrainBudget.TotalSeconds, Interlocked.Read(ref _responsesPending));
        }

        // Anything appended to the journal during the flush and drain is counted, whichever path
        // wrote it.
        int produced = Journal.Count - before;
        if (produced > 0)
            _logger.LogInformation("Shutdown flush produced {Count} detection(s) that would otherwise have been lost.", produced);
        return produced;
    }

    /// <summary>Subsystem states, for the GUI status bar and the log.</summary>
    public EngineStatus Status()
    {
        string census = _rules is null
            ? "loading"
            : $"{_rules.Loadable.Count} active, {_rules.Degraded.Count} degraded, {_rules.Unloadable.Count} unloadable";

        var states = new[]
        {
            RulesSubsystem(census),
            TelemetrySubsystem(),
            new SubsystemState("Local reasoning model", _modelState, _modelDetail),
            TriageSubsystem(),
            RealTimeScanningSubsystem(),
            YaraSubsystem(),
            ScanQueueSubsystem(),
            ExplanationQueueSubsystem(),
            ServiceGuardSubsystem()
        };

        // Roll them up. A deployment with the signature database missing or
        // stale is directly exploitable -- a brand-new exploitation tool can't
        // be detected -- so an offline console would leave the operator with
        // what looks like a working engine and no way of knowing.
        CheckFullProtection(states);
        // Read after CheckFullProtection, so the rolled-up protection state reflects the subsystem
        // states just built.
        var (protection, protectionDetail) = ProtectionState();

        var core = _core?.Stats;
        var status = new EngineStatus
        {
            Subsystems = states,
            Protection = protection,
            ProtectionDetail = protectionDetail,
            EventsHeldDuringBuildUp = EventsHeldDuringBuildUp,
            FileHitsHeldDuringBuildUp = FileHitsHeldDuringBuildUp,
            EventsSeen = Interlocked.Read(ref _eventsSeen),
            EventsMatched = Interlocked.Read(ref _eventsMatched),
            EventsByKind = EventsByKindSnapshot(),
            EventsFolded = FoldedSnapshot(),
            QueueDepth = core is null ? 0 : (int)core.StillQueued,
            QueueRunning = core is null ? 0 : (int)core.Running,
            RuleCensus = census,
            ScanQueueState = (_watcher?.QueueStatus.State ?? ScanQueueState.Healthy).ToString().ToLowerInvariant(),
            ScanQueueDetail = _watcher?.QueueStatus.Detail ?? "",
            ScanDropped = _watcher?.QueueStatus.Dropped ?? 0,
            FilesScanned = _watcher?.FilesScanned ?? 0,
            RuleAuthors = _ruleAuthors,
            LocalRules = _localRules,
            AutoSuspend = _containment is null ? "" : AutoSuspendPolicy.WireName(_containment.AutoSuspend),
            YaraCensus = _yara is null
                ? _yaraState
                : $"{_yara.Rules.Compiled} compiled, {_yara.Rules.Failed.Count} failed",
            YaraAuthors = _yaraAuthors,
            Conserved = _core?.Stats.IsConserved ?? true,
            SysmonProbedAt = _sysmonProbedAt,

            UptimeSeconds = (_options.Clock.GetLocalNow() - _started).TotalSeconds,
            TypicalInferenceSeconds = _typicalInferenceSeconds,
            SecondsPerPromptToken = _secondsPerToken,
            ExplanationTimings = TimingsSnapshot(),

            // What the core works to, so the GUI can say why a queued task is
            // not running yet -- see ExplanationQueueSubsystem.
            PromptTokenBudget = _reasoner?.PromptTokenBudget ?? 0,
            ExplainingId = _core?.ExplainingNow ?? "",
            ExplanationsInterrupted = _core?.PreemptedCount ?? 0,

            // What the service will decide to do -- threshold, limits, and the
            // statements it will not act on silently.
            ResponsePolicy = PolicyLines(),
            ExplanationThreshold = _core is null ? "" : _core.MinimumSeverity.ToString()
        };
        return status;
    }

    /// <summary>Plain-English lines describing what automatic response is set to do.</summary>
    private IReadOnlyList<string> PolicyLines()
    {
        // With no response policy there is nothing to describe, and an empty list tells the GUI to
        // show none.
        if (_policy is null)
        {
            return Array.Empty<string>();
        }

        return new[]
        {
            $"Automatic action starts at {_policy.MinimumSeverity} severity. Anything below it is " +
                "detected, explained and shown, and nothing is touched.",
            _policy.ActOnDegradedRules
                ? "A rule that matched with telemetry it was missing may still trigger automatic action."
                : "A rule that matched with telemetry it was missing never triggers automatic action, at any " +
                "severity. It is offered to an operator with the reason shown.",
            "The PROCESS is stopped before the file is touched, because moving a file does nothing to a " +
                "process already running from it.",
            _containment is not null
                ? "Processes are suspended automatically for " +
                  $"{AutoSuspendPolicy.Describe(_containment.AutoSuspend)}, at the moment the rule matches " +
                  "rather than when the incident has formed -- including when several rules in one process " +
                  "tree agree and, scored together, reach that severity. You choose this below; " +
                  "a process the machine needs is never suspended, whatever is chosen."
                : "Automatic suspension is not available: response is off in this engine.",
            "A validly signed file is never quarantined automatically, wherever it lives. A signed binary " +
                "abused by its command line is a process to stop, not a file to delete.",
            "In a protected system location a file is only quarantined when the match was clean, the " +
                "incident is critical, and the detection names that exact file.",
            _released is null
                ? "Restored files are NOT remembered: the quarantine store is not locked down, so a restored " +
                  "file may be quarantined again."
                : $"{_released.Count} file content(s) restored by an operator are not quarantined again " +
                  $"until they change ({Interlocked.Read(ref _releasedSkips)} match(es) let through since start).",
            "Only automatic suspension is configurable in this build. Everything else here is the default " +
                "the engine is running right now, read from the policy object rather than from a settings file."
        };
    }

    /// <summary>
    /// What real-time file scanning is doing, from its config -- the part the
    /// console is blind to, and the reason a deployment can miss the one
    /// install worth catching with nothing logged.
    /// </summary>
    public static SubsystemState DescribeWatcher(IReadOnlyList<string> watched, string version)
    {
        ArgumentNullException.ThrowIfNull(watched);
        // An empty watch list is degraded, not off. clamd is answering and on-demand scanning
        // still works.
        if (watched.Count == 0) {
            return new SubsystemState(
                "Real-time file scanning",
                "degraded",
                "clamd is answering, but no directory is being watched, so nothing is scanned in real time. " +
                "On-demand scanning still works.");
        }

        return new SubsystemState("Real-time file scanning", "live", WatchScope.Detail(version, watched));
    }

    /// <summary>
    /// Real-time scanning, as the watcher currently sees it.
    ///
    /// The console's own clamd probe is a minute stale and answers VERSION, so
    /// it goes on saying "live" after that socket stops accepting -- which is
    /// what lets a reloaded clamd leave every file written since nothing
    /// scanned while the console shows green. The watcher knows the live
    /// state, and this reports that instead.
    /// </summary>
    private SubsystemState RealTimeScanningSubsystem()
    {
        // Any state other than live is passed through exactly as the watcher set it. The checks
        // below refine only a live watcher.
        if (_watcher is null || _watcherState != "live")
        {
            return new SubsystemState("Real-time file scanning", _watcherState, _watcherDetail);
        }

        // Checked before signature age, because with clamd not answering no file is scanned at
        // all, whatever the signatures are.
        if (!_watcher.DaemonAnswering)
        {
            return new SubsystemState(
                "Real-time file scanning",
                "degraded",
                $"clamd stopped answering on {_watcher.DaemonEndpoint} after real-time scanning " +
                $"started. Files written now are NOT scanned yet ({_watcher.DaemonFailures} scan(s) " +
                "could not reach it so far); they are kept and retried, and scanning resumes by " +
                "itself when clamd answers again.");
        }

        // Stale signatures carry anything since the last freshclam, which is
        // exactly what an exploit tool introduced recently looks like.
        TimeSpan? age = SignatureAge(_watcherDetail, DateTime.Now);
        // Checked before the age test because a null age alone is ambiguous. It can mean "not
        // ClamAV" as well as "could not read it".
        if (age is null && SignatureDateUnreadable(_watcherDetail))
        {
            return new SubsystemState(
                "Real-time file scanning",
                "degraded",
                _watcherDetail + "; the signature date could not be read, so its age is unknown. " +
                "Treated as stale until proven otherwise -- run freshclam and confirm the version line.");
        }

        // Strictly more than 7 days. At 7.5 days the state is degraded, and F0 shows it as "8
        // days".
        if (age is { } known && known.TotalDays > MaxSignatureAgeDays)
        {
            return new SubsystemState(
                "Real-time file scanning",
                "degraded",
                $"{_watcherDetail}; signatures are {known.TotalDays:F0} days old. Run freshclam.");
        }

        var unknown = _watcher.UnknownNow;
        string held = DescribeHeldByWindows(unknown);
        // Files without a verdict are reported as unknown, never as clean, and they degrade the
        // subsystem while any are waiting.
        if (unknown.NeedingAttention > 0)
        {
            return new SubsystemState(
                "Real-time file scanning",
                "degraded",
                $"{_watcherDetail}; {unknown.NeedingAttention} file(s) {NoVerdictMarker} and are being retried. " +
                $"They are unknown, not clean: {DescribeUnknown(unknown)}{held}");
        }

        // A live state still carries the held-open note, so files Windows or signed applications
        // keep locked stay visible.
        return new SubsystemState("Real-time file scanning", "live", _watcherDetail + held + UserExclusionNote());
    }

    /// <summary>
    /// How old the signature database is, from the line a running clamd
    /// reports: "ClamAV 1.2.3/27338/Mon May 11 08:14:02 2026".
    ///
    /// Null when that line is not there to read.
    ///
    /// clamd writes the date in C's asctime form. The day of the month is
    /// space-padded, and there are two spellings of that padding.
    /// </summary>
    public static TimeSpan? SignatureAge(string watcherDetail, DateTime now)
    {
        if (string.IsNullOrWhiteSpace(watcherDetail))
        {
            return null;
        }

        // For "ClamAV 1.2.3/27338/Mon May 11 08:14:02 2026", fields[2] is "Mon May 11 08:14:02
        // 2026". With fewer than three fields there is no date to read.
        var fields = watcherDetail.Split('/');
        if (fields.Length < 3)
        {
            return null;
        }

        string raw = fields[2];
        // Cuts any " --" suffix appended after the date. end > 0 means a suffix at index 0 is left
        // alone, and that string then fails the parse and yields null.
        int end = raw.IndexOf(" --", StringComparison.Ordinal);
        if (end > 0)
        {
            raw = raw[..end];
        }

        // clamd writes the date in C's asctime form, with the day space-padded to two characters.
        // The three patterns cover a single space before a one-digit day, a two-digit day, and the
        // double space ("May  1"). The inner double space survives Trim, so the third pattern is
        // the one that matches it.
        string[] formats = ["ddd MMM d HH:mm:ss yyyy", "ddd MMM dd HH:mm:ss yyyy", "ddd MMM  d HH:mm:ss yyyy"];
        if (!DateTime.TryParseExact(
                raw.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime built))
        {
            return null;
        }

        // Both values are local-time DateTimes, so the age is plain subtraction. If the database
        // is stamped later than this clock, the age comes out negative and is never treated as
        // stale.
        return now - built;
    }

    /// <summary>
    /// A ClamAV line whose date could not be read. That is different from an
    /// engine that is not ClamAV at all, which has neither a date nor a right
    /// to be called stale.
    /// </summary>
    public static bool SignatureDateUnreadable(string watcherDetail)
    {
        if (string.IsNullOrWhiteSpace(watcherDetail))
        {
            return false;
        }

        var fields = watcherDetail.Split('/');
        // Only a ClamAV line can have an unreadable date. Any other engine has no date at all and
        // must not be called stale.
        if (fields.Length < 3 || !fields[0].Contains("ClamAV", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only the null result matters here, so the clock passed in has no effect on the answer.
        return SignatureAge(watcherDetail, DateTime.Now) is null;
    }

    /// <summary>
    /// Logs the last evaluation that could not finish, once a minute at most,
    /// for as long as the count is still climbing.
    ///
    /// Warning, not error: an event skipped by a full worker is skipped, never
    /// judged clean, so this is about detection latency and detail rather than
    /// about letting anything through -- and an error log has to mean
    /// something.
    /// </summary>
    private void ReportUnexamined(SigmaEvaluator evaluator)
    {
        // Logs nothing when no new unexamined evaluation has happened since the last warning, or
        // when there is no detail to name.
        long total = evaluator.EvaluationsUnexamined;
        if (total == _unexaminedReported || evaluator.LastUnexamined is not { } last)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Throttled to one warning a minute. _unexaminedReported is left alone here, so the
        // skipped evaluations are added to the count in the next warning rather than lost.
        if (now - _unexaminedWarnedAt < TimeSpan.FromMinutes(1))
        {
            return;
        }

        _logger.LogWarning(
            "Rule '{Rule}' could not finish on the {Category} event at {EventTime:HH:mm:ss} within {Retry:0.###} s, even on a retry, so that event was NOT fully examined by it and is not judged clean. {Count} such evaluation(s) since the last warning.",
            last.RuleTitle, last.Category, last.EventTime.ToLocalTime(), evaluator.RetryBudget.TotalSeconds, total - _unexaminedReported);
        // Recording the total only after logging makes the next warning count from this point.
        _unexaminedReported = total;
        _unexaminedWarnedAt = now;
    }

    /// <summary>
    /// How much evaluation could not finish on an event, for the status line,
    /// in the same sentence shape as the rest of the subsystem detail.
    ///
    /// Empty when nothing was unfinished recently, because a permanent
    /// degraded state would train the operator to ignore the word that now
    /// carries a behavioural meaning.
    /// </summary>
    public static string UnexaminedCoverage(SigmaEvaluator evaluator, DateTimeOffset now)
    {
        if (evaluator?.LastUnexamined is not { } last)
        {
            return "";
        }

        // Only evaluations inside UnexaminedShownFor count. Once they age out, the string goes
        // empty and the degraded state clears by itself.
        int recent = evaluator.UnexaminedSince(now - UnexaminedShownFor);
        if (recent == 0)
        {
            return "";
        }

        return $" {recent} event(s) in the last hour were NOT fully examined: a rule ran out of time even on a " +
               $"{evaluator.RetryBudget.TotalSeconds:0.###} s retry (most recently '{last.RuleTitle}' on a {last.Category} event " +
               $"at {last.EventTime.ToLocalTime():HH:mm:ss}). Those events were not judged clean.";
    }

    private SubsystemState RulesSubsystem(string census)
    {
        if (_rules is null)
        {
            // Nothing is wrong, but nothing is watching either. "live" here
            // while the rule set is still being loaded lets the tray icon and
            // the build-up accounting claim the engine is running before it
            // has decided what it is running.
            return new SubsystemState("Sigma rules", "loading", census);
        }

        if (_rules.Loadable.Count == 0)
        {
            return new SubsystemState(
                "Sigma rules",
                "off",
                $"no rules loaded, so no behavioural detection is possible. " +
                $"Checked {_rules.Rules.Count} rule file(s). {census}");
        }

        string coverage = MissingSourceCoverage(_rules, _telemetry);
        string unexamined = UnexaminedCoverage(_evaluator, DateTimeOffset.UtcNow);
        // A missing-source note alone never degrades, because those rules are already counted in
        // Unloadable.
        bool degraded = _rules.Unloadable.Count > 0 || unexamined.Length > 0;
        return new SubsystemState("Sigma rules", degraded ? "degraded" : "live", census + coverage + unexamined);
    }

    /// <summary>
    /// Empty when every unloadable rule is off for an unrelated reason (a
    /// broken modifier), because naming a missing source there would send the
    /// operator hunting for telemetry they already have.
    /// </summary>
    public static string MissingSourceCoverage(SigmaLoadReport rules, TelemetryProfile telemetry)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(telemetry);

        // Only unloadable rules whose category has Missing telemetry are named. A rule off for
        // another reason is left out, so the operator is not sent looking for telemetry.
        var lost = rules.Unloadable
            .Where(r => telemetry.StateFor(r.LogsourceCategory, out _) == SourceState.Absent)
            .ToList();
        if (lost.Count == 0)
        {
            return "";
        }

        // Categories are folded into families and deduplicated without regard to case, so
        // registry_* rules read as one "registry persistence" entry.
        var families = lost.Select(r => Family(r.LogsourceCategory))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return $". {lost.Count} of them are off because Sysmon telemetry is missing, so " +
               $"{string.Join(", ", families)} detection is NOT running on this machine. " +
               telemetry.SysmonDetail;
    }

    private static string Family(string category) => category switch
    {
        "create_remote_thread" => "remote-thread injection",
        "process_access" => "process-access",
        _ when category.StartsWith("registry_", StringComparison.OrdinalIgnoreCase) => "registry persistence",
        _ => category
    };

    private SubsystemState TelemetrySubsystem()
    {
        if (_telemetryState != "live")
        {
            return new SubsystemState("Telemetry", _telemetryState, _telemetryDetail);
        }

        long seen = Interlocked.Read(ref _eventsSeen);
        long lastTicks = Interlocked.Read(ref _lastEventTicks);
        // Either counter being zero means no event has been timestamped yet, so silence cannot be
        // measured. This is reported as connected-but-empty.
        if (seen == 0 || lastTicks == 0)
        {
            return new SubsystemState("Telemetry", "degraded", _telemetryDetail + "; connected, but no event has arrived yet");
        }

        DateTimeOffset now = _options.Clock.GetUtcNow();
        // The ticks are read as UTC, to match GetUtcNow.
        TimeSpan silence = now - new DateTimeOffset(lastTicks, TimeSpan.Zero);
        if (silence > TelemetrySilenceLimit)
        {
            return new SubsystemState(
                "Telemetry",
                "degraded",
                $"{_telemetryDetail}; connected, but silent for {silence.TotalSeconds:F0}s. " +
                "Nothing is being inspected.");
        }

        if (_rules is null)
        {
            return new SubsystemState(
                "Telemetry",
                "degraded",
                $"{_telemetryDetail}; {seen:N0} event(s) seen, but the rule set has not loaded yet, " +
                "so telemetry scope cannot be reported");
        }

        var (sysmon, sysmonDetail) = SysmonScope(_rules, _telemetry);
        long lastSysmon = Interlocked.Read(ref _lastSysmonTicks);
        var lastSysmonEvent = lastSysmon != 0 ? new DateTimeOffset(lastSysmon, TimeSpan.Zero) : (DateTimeOffset?)null;
        DateTimeOffset? logNewest = null;
        // Sysmon's log is read only once the pipe has been silent past SysmonSilenceLimit, so a
        // healthy machine never pays for the read. Before any Sysmon event arrives, engine start
        // is the baseline.
        if (now - (lastSysmonEvent ?? _started.ToUniversalTime()) > SysmonSilenceLimit)
        {
            logNewest = SysmonLogNewestCached(now);
        }
        var (targeting, flowDetail) = SysmonFlow(_rules.RequiredSysmonEventIds.Count, _telemetry.Sysmon,
            lastSysmonEvent, _started.ToUniversalTime(), now, logNewest);
        // SysmonFlow only overrides the scope state when it finds a problem. A live flow never
        // hides a scope gap.
        if (targeting != "live")
        {
            sysmon = targeting;
        }
        if (flowDetail.Length > 0)
        {
            sysmonDetail = flowDetail + "; " + sysmonDetail;
        }

        // A gap in the kernel session is telemetry that was never delivered, so it belongs in
        // the engine's own account of its coverage rather than only in the log.
        long gaps = Interlocked.Read(ref _kernelGaps);
        string gapNote = gaps == 0
            ? ""
            : $"; kernel telemetry was interrupted {gaps} time(s) (ETW session restarted), so some " +
              "kernel events in those windows were not seen";
        long lost = Interlocked.Read(ref _etwLost);
        // -2 is the same sentinel EtwLostFrom returns when the heartbeat carried no count. -1 adds
        // no note at all.
        string lostNote = lost switch
        {
            EtwLossNotReported => "",
            EtwLossUnknown => "; ETW kernel buffers: the loss count could not be read",
            _ when lost == 0 => "; ETW kernel buffers: none lost",
            _                => $"; ETW kernel buffers: {lost:N0} event(s) lost before the collector could read them"
        };

        // A gap in the sequence the collector stamps on every event is the one
        // loss none of the above report: a record that never reached the
        // pipeline at all, with nothing on the kernel side to show for it.
        long missed = Interlocked.Read(ref _sequenceLost);
        string missedNote = "";
        if (missed > 0)
        {
            // Read separately from _sequenceLost, so the time shown can belong to a gap counted
            // after that read.
            var lastGap = new DateTimeOffset(Interlocked.Read(ref _lastSequenceGapTicks), TimeSpan.Zero);
            missedNote = $"{missed:N0} event(s) NEVER REACHED THE ENGINE since it started ({Interlocked.Read(ref _sequenceGaps):N0} gap(s) " +
                         $"in the collector's numbering, the last at {lastGap.ToLocalTime():HH:mm:ss}), so nothing inspected them; ";
            // The lifetime count stays in the detail, but it degrades the state only while the
            // last gap is within TelemetryLossDegradedFor.
            if (now - lastGap < TelemetryLossDegradedFor)
            {
                sysmon = "degraded";
            }
        }

        long heartbeats = Interlocked.Read(ref _heartbeats);
        string collectorNote = heartbeats > 0
            ? $"; collector heartbeat: {heartbeats:N0} received"
            : "; no collector heartbeat received";
        return new SubsystemState(
            "Telemetry",
            sysmon,
            $"{missedNote}{_telemetryDetail}; {seen:N0} event(s) seen; {sysmonDetail}{gapNote}{lostNote}{collectorNote}{FileCreationNote(_evaluator, now)}");
    }

    /// <summary>
    /// Plainly worded because it is about the signal's completeness: during
    /// the handover, measure what the rule sees create and not what Sysmon
    /// happened to report that interval.
    /// </summary>
    public static string FileCreationNote(SigmaEvaluator evaluator, DateTimeOffset now)
    {
        // No evaluator adds nothing, rather than claiming either source.
        if (evaluator is null)
        {
            return "";
        }

        long kernelOpensIgnored = evaluator.KernelFileOpensIgnored;
        // The note depends on which source is currently feeding file-creation rules: Sysmon while
        // event 11 is live, otherwise the kernel. It also says whether Sysmon went quiet or was
        // never seen.
        if (evaluator.SysmonFileCreatesLiveAt(now))
        {
            return $"; file creation rules fed by Sysmon event 11 ({evaluator.SysmonFileCreatesRouted:N0} seen; " +
                   $"{evaluator.KernelFileCreatesDeferred:N0} kernel create(s) left to it, {kernelOpensIgnored:N0} kernel open(s) ignored)";
        }
        if (evaluator.LastSysmonFileCreate.HasValue)
        {
            return $"; file creation rules fed by the kernel: no Sysmon event 11 for over {SigmaEvaluator.SysmonFileCreateQuiet.TotalSeconds:F0} s " +
                   $"({evaluator.KernelFileCreatesRouted:N0} kernel create(s) inspected, {kernelOpensIgnored:N0} open(s) ignored)";
        }
        return $"; file creation rules fed by the kernel: no Sysmon event 11 seen yet " +
               $"({evaluator.KernelFileCreatesRouted:N0} kernel create(s) inspected, {kernelOpensIgnored:N0} open(s) ignored)";
    }

    /// <summary>
    /// The collector's running count from its own heartbeat, or -2 when it is
    /// not there to read.
    ///
    /// The collector owns the kernel session and so owns the only reading of
    /// it; quoting it here rather than re-learning it is what keeps the two
    /// windows agreeing about how long they have been losing audit data.
    /// </summary>
    internal static long EtwLostFrom(string? message)
    {
        // NumberStyles.None rejects signs and whitespace. A number too large for a long fails
        // TryParse and comes back as -2, the same as no match.
        Match match = Regex.Match(message ?? "", @"\betw_lost=(\d+)\b");
        return match.Success && long.TryParse(match.Groups[1].Value,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out long lost)
            ? lost
            : EtwLossUnknown;
    }

    /// <summary>
    /// The question <see cref="SysmonFlow"/> cannot answer for itself: what
    /// Sysmon last put in its own log, independently of what reached this
    /// engine.
    ///
    /// Asked of the log rather than of the pipeline because the two can
    /// disagree -- a quiet machine and a broken delivery path both look like
    /// the Flow pipe being silent -- and Sysmon's Operational log says which
    /// one it is. Cached for 30s.
    /// </summary>
    private DateTimeOffset? SysmonLogNewestCached(DateTimeOffset now)
    {
        // The gate keeps concurrent Status calls from reading the log at the same moment, and from
        // tearing the cached pair.
        using var _ = _logNewestGate.EnterScope();
        // At most one log read every 30 s. Between reads, the last answer is returned even if it
        // was null.
        if (now - _logNewestAsked >= TimeSpan.FromSeconds(30))
        {
            _logNewestAsked = now;
            _logNewest = _options.SysmonLogNewest();
        }
        return _logNewest;
    }

    /// <summary>
    /// Whether detailed telemetry is getting to the engine, which is what the
    /// process-start and process-access rules depend on.
    /// </summary>
    /// <remarks>
    /// <paramref name="sysmonLogNewest"/> is only meant to arrive when the Flow pipe
    /// has been silent for <see cref="SysmonSilenceLimit"/>, so healthy
    /// machines never pay the log read. Absent, the state is degraded, because
    /// a quiet Sysmon cannot then be told from events not arriving.
    /// </remarks>
    public static (string State, string Detail) SysmonFlow(
        int requiredSysmonIds,
        SourceState sysmon,
        DateTimeOffset? lastSysmonEvent,
        DateTimeOffset engineStarted,
        DateTimeOffset now,
        DateTimeOffset? sysmonLogNewest = null)
    {
        // With nothing needing Sysmon, or Sysmon missing, the flow has nothing to judge here. A
        // missing Sysmon is reported by SysmonScope.
        if (requiredSysmonIds == 0 || sysmon == SourceState.Absent)
        {
            return ("live", "");
        }

        DateTimeOffset seen = lastSysmonEvent ?? engineStarted;
        TimeSpan silence = now - seen;
        string basis = lastSysmonEvent is null
            ? "no Sysmon event has reached the engine yet"
            : $"last Sysmon event {Age(silence)} ago";
        if (silence <= SysmonSilenceLimit)
        {
            return ("live", basis);
        }

        // Without the log, a quiet Sysmon and a broken delivery path look the same, so this is
        // degraded rather than live.
        if (sysmonLogNewest is null)
        {
            return ("degraded",
                $"{basis}, and Sysmon's own log could not be read to tell a quiet Sysmon from events not arriving");
        }
        if (sysmonLogNewest.Value <= seen + SysmonDeliveryAllowance)
        {
            return ("live", $"{basis}; Sysmon has written nothing since, so it is quiet, not lost");
        }

        return ("degraded",
            $"{basis}, but Sysmon wrote events as recently as {Age(now - sysmonLogNewest.Value)} ago and none " +
            "arrived, so the rules that need Sysmon cannot fire");
    }

    /// <summary>
    /// Seconds below 2 minutes, whole minutes from then on: 90 s shows "90 s", 150 s shows "2 min".
    /// Negative spans from clock skew show as "0 s".
    /// </summary>
    private static string Age(TimeSpan span) =>
        span.TotalMinutes >= 2 ? $"{(int)span.TotalMinutes} min" : $"{Math.Max(0, (int)span.TotalSeconds)} s";

    /// <summary>
    /// Per-event evidence that Sysmon itself is feeding this engine, measured rather than assumed.
    ///
    /// A machine whose rules need Sysmon must have each of the event ids those rules match on;
    /// <see cref="TelemetryProfile.SysmonEventIds"/> is what the engine has actually been handed.
    /// Ids that are missing while others arrive is not "Sysmon missing"; its configuration
    /// probably excludes them.
    /// </summary>
    public static (string State, string Detail) SysmonScope(SigmaLoadReport rules, TelemetryProfile telemetry)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(telemetry);

        // Only the event ids something has to produce.
        var required = rules.RequiredSysmonEventIds.Order().ToList();
        if (required.Count == 0)
        {
            return ("live", "no rule needs Sysmon");
        }
        if (telemetry.Sysmon == SourceState.Absent)
        {
            // Already reported as its own subsystem; this is the consequence.
            return ("degraded",
                $"Sysmon event id(s) {string.Join(", ", required)} are needed by the rules and " +
                telemetry.SysmonDetail);
        }

        // Ids are only ever counted as seen once Sysmon has actually delivered them. A configured
        // id that has not fired yet is reported as unconfirmed.
        var unconfirmed = required.Where(id => !telemetry.SysmonEventIds.Contains(id)).ToList();
        if (unconfirmed.Count == 0)
        {
            return ("live",
                "Sysmon on this machine has recorded every event id the rules need (" +
                $"{string.Join(", ", required)})");
        }

        var affected = rules.Rules
            .Where(r => TelemetryProfile.CategoryEventIds.TryGetValue(r.LogsourceCategory, out var ids)
                     && ids.All(unconfirmed.Contains))
            .Select(r => r.Title)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // At most three titles are named, so a large gap does not flood the status line.
        string scope = affected.Count == 0
            ? ""
            : $", which {affected.Count} rule(s) match on, including {string.Join("; ", affected.Take(3))}";

        string probe = string.IsNullOrWhiteSpace(telemetry.SysmonRetained) ? "" : $" ({telemetry.SysmonRetained})";
        return ("degraded",
            $"Sysmon event id(s) {string.Join(", ", unconfirmed)} {SysmonConfigGapMarker}{probe}{scope}. " +
            "Its configuration probably excludes them. " +
            "Run 'aegis-service sysmon-verify' to cause each one and find out.");
    }

    private List<TimingSample> TimingsSnapshot()
    {
        lock (_timingGate)
        {
            // Copied under the lock so callers can enumerate the samples while timings are still
            // being added.
            return _timings.ToList();
        }
    }

    /// <summary>
    /// Names a few of the files still without a verdict, with the reason and
    /// the number of attempts, and says how many more there are.
    /// </summary>
    internal static string DescribeUnknown(UnknownFiles unknown)
    {
        var examples = unknown.RecentNeedingAttention(3)
            .Select(f => $"{f.Path} ({f.Reason}; tried {f.Attempts} time(s))")
            .ToList();
        // Whatever is not named is summed up as "and N more", so the total is never lost.
        long unshown = unknown.NeedingAttention - examples.Count;
        return string.Join("; ", examples) + (unshown > 0 ? $"; and {unshown} more" : "");
    }

    /// <summary>
    /// Unknown verdicts down to a file being held open, either by Windows
    /// itself or by a signed application.
    /// </summary>
    internal static string DescribeHeldByWindows(UnknownFiles unknown)
        => DescribeHeld(unknown, HolderVerdict.HeldByWindows, unknown.HeldByWindows,
               "held open by Windows itself and cannot be read")
           + DescribeHeld(unknown, HolderVerdict.HeldBySignedApplication, unknown.HeldBySignedApplication,
               "held open by signed applications and cannot be read until they let go");

    private static string DescribeHeld(UnknownFiles unknown, HolderVerdict holder, long count, string what)
    {
        if (count == 0) {
            return "";
        }

        // The example may be missing even when the count is non-zero. The sentence then carries
        // only the count.
        var example = unknown.Recent(1, holder).FirstOrDefault();
        return $"; {count} file(s) are {what}, retried: " +
               (example is null ? "" : $"{example.Path} ({example.Reason})") +
               (count > 1 ? $" and {count - 1} more" : "");
    }

    /// <summary>What a missing-evidence reason means to someone reading the incident report.</summary>
    public static string DescribeMissing(MissingEvidenceReason reason, int count)
    {
        // Unrecognised reasons still produce a line naming the enum value, so a new reason is
        // never silently dropped from the report.
        string noun = reason switch
        {
            MissingEvidenceReason.Sampled => "file(s) dropped from the scan queue before they were scanned",
            MissingEvidenceReason.FileUnavailable => "file(s) removed by another security product before they could be scanned",
            MissingEvidenceReason.ProcessContextExpired => "process(es) whose details had aged out, so their program and command line are unknown",
            MissingEvidenceReason.CollectionFault => "kernel event buffer overflow(s): some system events were never delivered",
            MissingEvidenceReason.FileTooLarge => "file(s) too large to scan",
            MissingEvidenceReason.ExecutableUnreadable => "process(es) whose program file could not be identified when they started, so their signature and hash are unknown",
            MissingEvidenceReason.BudgetExceeded => "event(s) collected but not shown to the model, because the incident was too large to fit",
            _ => $"piece(s) of evidence missing ({reason})"
        };
        return $"{count} {noun}";
    }
}
