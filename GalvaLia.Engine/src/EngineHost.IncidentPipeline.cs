/*
 * Turns formed reasoning candidates into journaled detection records and acts on them, re-probes
 * Sysmon so rules follow its state, and reports the health of the explanation and file scan
 * queues. Formed detections and early containment requests both go onto the `_responses` channel,
 * which a single worker drains. Every write to that channel raises `_responsesPending` first, and
 * either the worker's `finally` or a refused write lowers it again; `DrainResponses` waits on that
 * counter. Rule swaps are published under `_pipelineGate`, and the check of the reasoning core
 * together with the model-loading hold runs under `_awaitingGate`. Early containment outcomes are
 * kept under `_earlyGate`.
 */
using System.Security.Principal;
using GalvaLia.Common.Events;
using GalvaLia.Detection.ClamAV;
using GalvaLia.Detection.Sigma;
using GalvaLia.Detection.Yara;
using GalvaLia.Response;
using GalvaLia.Engine.Contract;
using GalvaLia.Detection.Reasoning;
using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.Llm;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;

namespace GalvaLia.Engine;

public sealed partial class EngineHost : IDisposable
{
    // The state of the reasoning core's queue, named so that "0 explained" means the model isn't
    // keeping up rather than being absent. Absence is a different, named state.
    private SubsystemState ExplanationQueueSubsystem()
    {
        // With no reasoning core there are no queue stats to read, so the state depends only on
        // the model: "loading" while it loads and "off" otherwise.
        if (_core == null)
        {
            return new SubsystemState(
                "Explanation queue",
                _modelState == "loading" ? "loading" : "off",
                "no reasoning core, so detections are reported without an explanation");
        }

        var stats = _core.Stats;
        // Queued work includes the items being explained, so the running ones are subtracted out.
        // For example, StillQueued 5 and Running 2 reads as "3 waiting, 2 being explained".
        var backlog = stats.StillQueued - stats.Running;
        var queue = stats.Running > 0
            ? $"{backlog} waiting, {stats.Running} being explained, explains {ThresholdPhrase()}"
            : $"{backlog} waiting, explains {ThresholdPhrase()}";
        // The checks run in a fixed order and the first failing one wins. Unaccounted submissions
        // therefore hide any burst drops or evictions that happened at the same time.
        if (!stats.IsConserved)
        {
            return new SubsystemState(
                "Explanation queue", "degraded",
                $"{queue}; submissions are not accounted for ({stats})");
        }

        if (stats.DroppedUnderLoad > 0)
        {
            return new SubsystemState(
                "Explanation queue", "degraded",
                $"{queue}; {stats.DroppedUnderLoad} detection(s) went unexplained during a burst");
        }

        var evicted = Journal.PendingEvicted;
        // Without a window store, nothing can have been trimmed, so the count is zero.
        var trimmed = _windows?.WaitingTrimmed ?? 0L;
        if (evicted > 0 || trimmed > 0L)
        {
            return new SubsystemState(
                "Explanation queue", "degraded",
                $"{queue}; {evicted} waiting detection(s) evicted from the journal and {trimmed} kept window(s) " +
                $"deleted, because more than {_options.PendingExplanationCeiling} were waiting");
        }

        // "live" is reported only when the counts are conserved and nothing was dropped, evicted
        // or trimmed.
        return new SubsystemState("Explanation queue", "live", queue);
    }

    // The state of the file scan queue, named so that a backlog reads as work still to do
    // rather than a queue that was clear.
    private SubsystemState ScanQueueSubsystem()
    {
        // Without the real-time watcher there is no queue to describe.
        if (_watcher is null)
        {
            return new SubsystemState(
                "File scan queue",
                "off", "the real-time watcher is not running");
        }

        var status = _watcher.QueueStatus;

        // Mapped explicitly rather than through the enum's name, so renaming a state cannot
        // silently change what the console says.
        return new SubsystemState(
            "File scan queue",
            status.State switch
            {
                GalvaLia.Detection.ClamAV.ScanQueueState.CatchingUp => "catching up",
                GalvaLia.Detection.ClamAV.ScanQueueState.Dropped => "degraded",
                _ => "live"
            },
            status.Detail);
    }

    /// <summary>
    /// The comparison the re-probe loop asks: whether Sysmon's state or the event ids it
    /// supplies differ between the profile the rules were loaded against and a fresh one.
    /// </summary>
    public static bool RulesDependOnChange(TelemetryProfile loadedAgainst, TelemetryProfile fresh)
    {
        ArgumentNullException.ThrowIfNull(loadedAgainst);
        ArgumentNullException.ThrowIfNull(fresh);
        // Only the Sysmon state and the set of event ids are compared, and the ids are compared as
        // sets. Ids {1,3} against {3,1} count as no change, while a missing or added id counts as
        // a change.
        return fresh.Sysmon != loadedAgainst.Sysmon
            || !fresh.SysmonEventIds.SetEquals(loadedAgainst.SysmonEventIds);
    }

    // A background loop re-probes Sysmon for as long as the engine runs, so Sysmon deployed,
    // removed or reconfigured after the engine started changes the rule set without a restart.
    // A new sysmon-verify proof wakes the loop early when its file can be watched.
    private async Task SysmonReprobeLoopAsync(CancellationToken cancellationToken)
    {
        var reason = "";
        // The `using` disposes the file watch when the loop ends. On failure `reason` holds the
        // explanation that gets logged.
        using var proof = FileChangeSignal.TryCreate(SysmonVerification.VerifiedPath, out reason);
        if (proof is null)
        {
            _logger.LogWarning(
                "Cannot watch {Path} ({Why}); a new sysmon-verify proof will be counted at the next two-minute Sysmon re-probe rather than at once.",
                SysmonVerification.VerifiedPath, reason);
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (proof is null)
                {
                    // With no watch, each pass simply waits the full interval. Cancelling the
                    // token throws OperationCanceledException, which ends the loop.
                    await Task.Delay(SysmonReprobeInterval, cancellationToken)
                        .ConfigureAwait(false);
                }
                else if (await proof
                             .WaitAsync(SysmonReprobeInterval, cancellationToken)
                             .ConfigureAwait(false))
                {
                    // After a proof signal, the probe runs half a second later. When `WaitAsync`
                    // times out instead, the code falls through and probes at once without this
                    // pause.
                    await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken)
                        .ConfigureAwait(false);
                    _logger.LogInformation(
                        "sysmon-verify wrote a new proof to {Path}; re-probing Sysmon now.",
                        SysmonVerification.VerifiedPath);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                // The probe runs on every pass, whether the wait was cut short by a proof or timed
                // out.
                var fresh = SysmonProbe.Probe();
                // The profile the current rules were loaded against; the loop relies on it having
                // been set before the loop starts.
                var loadedAgainst = _telemetry!;
                if (RulesDependOnChange(loadedAgainst, fresh))
                {
                    _logger.LogInformation(
                        "Sysmon changed (state {Old} -> {New}; ids {OldIds} -> {NewIds}); reloading rules. {Detail}",
                        loadedAgainst.Sysmon,
                        fresh.Sysmon,
                        string.Join(",", loadedAgainst.SysmonEventIds.Order()),
                        string.Join(",", fresh.SysmonEventIds.Order()),
                        fresh.SysmonDetail);
                    // `ReloadRules` also replaces `_telemetry`, so the next pass compares against
                    // this reading.
                    ReloadRules(fresh);
                }
                else
                {
                    // Even when the rules stay, the newer reading replaces the stored one under
                    // the gate. Later passes compare against it, and its other fields stay
                    // current.
                    using (_pipelineGate.EnterScope())
                        _telemetry = fresh;
                }

                // Stamped after `ReloadRules`, which publishes the same reading under the pipeline
                // gate before this line runs.
                _sysmonProbedAt = DateTimeOffset.Now;
            }
            catch (Exception ex)
            {
                // On failure the previous rules and `_sysmonProbedAt` stay as they were, and the
                // loop waits for the next pass.
                _logger.LogWarning(ex, "Sysmon re-probe failed; keeping the current rule set.");
            }
        }
    }

    /// <summary>
    /// Lets tests drive the same reload path the re-probe loop uses, with a chosen profile.
    /// </summary>
    public void ReloadRulesForTest(TelemetryProfile telemetry) => ReloadRules(telemetry);

    private void ReloadRules(TelemetryProfile telemetry)
    {
        var rulesDirectory = Path.Combine(_options.ContentRoot, "rules");
        // Loading and building the evaluator happen outside the gate. Only the swap itself holds
        // it, so readers under the gate never see rules from one load paired with an evaluator or
        // authorship from another.
        var report = new SigmaRuleLoader(telemetry).LoadDirectory(rulesDirectory);
        var evaluator = new SigmaEvaluator(report, null);
        var (authors, local) = Authorship(report);
        using (_pipelineGate.EnterScope())
        {
            _telemetry = telemetry;
            _rules = report;
            _evaluator = evaluator;
            _ruleAuthors = authors;
            _localRules = local;
        }

        _logger.LogInformation(
            "Rules reloaded: {Active} active, {Degraded} degraded, {Unloadable} unloadable, {Authors} authors.",
            report.Loadable.Count,
            report.Degraded.Count,
            report.Unloadable.Count,
            authors);
        // Notifies listeners once the new rule set is in place.
        Raise();
    }

    private void OnCandidateReady(ReasoningCandidate candidate)
    {
        // Hits are ordered from most to least severe, so the first hit is the top rule that the
        // log line below names.
        var hits = candidate.Detections
            .OrderByDescending(d => d.Severity)
            .Select(d => new RuleHit(d.RuleName, d.Author, d.Severity.ToString().ToLowerInvariant(), d.TechniqueIds,
                d.IsDegraded, d.DegradationReason, d.DetectorName))
            .ToList();

        var (behaviourScore, noveltyScore) = OnnxScoresFor(candidate.Window);
        // The incident's severity and confidence come from all of the candidate's detections
        // together with the behaviour score, not only from the top detection.
        var incidentScore = IncidentScorer.Score(candidate.Detections, behaviourScore);

        var (renamedImage, renamedTool) =
            FindRenamedBinary(candidate.Window, candidate.Detections);
        // `First()` throws on an empty list, so a candidate must carry at least one detection.
        var principal = candidate.Detections
            .OrderByDescending(d => d.Severity).First().Subject;
        // A window without completeness data gives no missing evidence. The record then has an
        // empty `MissingEvidence` and `IsIncomplete` false.
        var missing = candidate.Window.Completeness?.Missing
            ?? Array.Empty<GalvaLia.Reasoning.Schema.MissingEvidence>();

        // The UTC formation time is carried with the queued response so that `RecordLatency` can
        // measure from it.
        var formed = DateTimeOffset.UtcNow;
        var (collectSeconds, windowSeconds) = TakeLatency(candidate.Window, formed);

        // The record's subject is the process of the highest-severity detection.
        var subjectPid = principal?.ProcessId;
        var subjectPath = principal?.ImagePath ?? "";
        // The subject's start time and the files it wrote are looked up in the window by pid and
        // path. A principal without a process gives a null pid and an empty path.
        var subjectStarted = SubjectStartedFrom(candidate.Window, subjectPid, subjectPath);
        var writtenFiles = WrittenBy(candidate.Window, subjectPid, subjectPath, subjectStarted);

        // The record is keyed by the window id. Later `Journal.Revise` calls, including those in
        // `SubmitCounted` and `Hold`, use that same id.
        var record = new DetectionRecord
        {
            Id = candidate.Window.WindowId,
            Observed = DateTimeOffset.Now,
            Host = candidate.Window.Host,
            RootImage = candidate.Window.Anchor.RootImage ?? UnknownKind,
            RenamedImage = renamedImage,
            RenamedAs = renamedTool,
            Hits = hits,
            Severity = incidentScore.Severity.ToString().ToLowerInvariant(),
            Confidence = incidentScore.Confidence,
            SeverityRationale = incidentScore.Rationale,
            SeverityEscalated = incidentScore.WasEscalated,
            RulesFired = incidentScore.RulesFired,
            IndependentRules = incidentScore.IndependentRules,
            IsIncomplete = candidate.Window.Completeness is { Complete: false },
            MissingEvidence = missing.Count == 0
                ? ""
                : string.Join("; ", missing.Select(m => DescribeMissing(m.Reason, m.Count))),
            RenderedWindow = candidate.Prompt,
            State = ExplanationState.Pending,
            SubjectPath = subjectPath,
            SubjectPid = subjectPid,
            SubjectStarted = subjectStarted,
            WrittenFiles = writtenFiles,
            BehaviourScore = behaviourScore,
            NoveltyScore = noveltyScore,
            LatencyCollectSeconds = collectSeconds,
            LatencyWindowSeconds = windowSeconds
        };

        if (candidate.RestoredStarts > 0)
        {
            _logger.LogInformation(
                "Detection {Id}: {Count} process start(s) of its lineage restored from an earlier window the windowizer had cut them into",
                candidate.Window.WindowId, candidate.RestoredStarts);
        }
        // The record is journaled as pending before any response runs. The matches it covers are
        // then taken out of the provisional tree scores.
        Journal.Upsert(record);
        var retired = _provisional.Retire(candidate.Detections);
        if (retired > 0)
            _logger.LogDebug("Detection {Id}: {Count} match(es) retired from the provisional tree score.",
                record.Id, retired);
        // The subject is picked by the same ordering as `principal`, so it is the same detection's
        // subject.
        var subject = candidate.Detections.OrderByDescending(d => d.Severity).First().Subject;
        _logger.LogInformation(
            "Detection {Id}: [{Severity}] {Rule} on {Subject} (window root {Root}, {Count} rule(s)). {Rationale}",
            record.Id,
            record.Severity,
            hits.FirstOrDefault()?.RuleName,
            subject is { } s ? Path.GetFileName(s.ImagePath) : "no named process",
            record.RootImage,
            hits.Count,
            incidentScore.Rationale);

        // Counted before the work is queued; if the queue refuses it, the count is taken back
        // and the response runs here instead.
        Interlocked.Increment(ref _responsesPending);
        // When the channel refuses the work, the response runs synchronously on the caller's
        // thread.
        if (!_responses.Writer.TryWrite(new PendingResponse(candidate, record, incidentScore.Severity, formed)))
        {
            Interlocked.Decrement(ref _responsesPending);
            ProcessResponse(new PendingResponse(candidate, record, incidentScore.Severity, formed));
        }
    }

    private void RecordLatency(DetectionRecord record, DateTimeOffset formed)
    {
        // Retained, not only logged: a number that goes nowhere is no number.
        var response = Math.Max(0d, (DateTimeOffset.UtcNow - formed).TotalSeconds);
        // `Revise` supplies the stored record. If it returns null, the collect and window figures
        // read "not measured" and no total is given. For example, 1.2s plus 3.0s plus 0.4s logs a
        // total of 4.6s.
        var stored = Journal.Revise(record.Id, r => r with { LatencyResponseSeconds = response });
        var collectSeconds = stored?.LatencyCollectSeconds;
        var windowSeconds = stored?.LatencyWindowSeconds;
        _logger.LogInformation(
            "Detection {Id} latency: activity to engine {Collect}, first match to incident {Window}, incident to response {Response:F1}s; total {Total}.",
            record.Id,
            collectSeconds is { } c ? $"{c:F1}s" : "not measured",
            windowSeconds is { } w ? $"{w:F1}s" : "not measured",
            response,
            collectSeconds is { } c2 && windowSeconds is { } w2 ? $"{c2 + w2 + response:F1}s" : "not measured");
    }

    // Whether this envelope is the creation of the given process, announced by Windows and
    // by Sysmon under different payloads.
    private static bool IsStartOf(EventEnvelope envelope, int processId) => envelope.Payload switch
    {
        ProcessEventPayload p when p.Operation == "start" => p.ProcessId == processId,
        SysmonEventPayload s when s.SysmonEventId == 1 => s.ProcessId == processId,
        _ => false
    };

    // ---- containment and the rule verdict ----

    // Acts on queued responses one at a time, in the order they were queued.
    private async Task ResponseWorkerAsync()
    {
        // A single reader handles one item at a time, so early containment and formed detections
        // are acted on in the order they were written. The loop ends when the channel's writer
        // completes.
        await foreach (var work in _responses.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                // Work of any other type is skipped, but its pending count is still released in
                // `finally`.
                if (work is EarlyContainment early)
                {
                    ContainEarly(early);
                    continue;
                }

                if (work is PendingResponse pending)
                {
                    ProcessResponse(pending);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Acting on {Work} failed.",
                    work is PendingResponse p ? "detection " + p.Record.Id : "a rule match");
            }
            finally
            {
                // Runs for every item, including the `continue` path and failures, so each
                // increment made before a write is matched exactly once.
                Interlocked.Decrement(ref _responsesPending);
            }
        }
    }

    private void RequestEarlyContainment(EventEnvelope envelope, IReadOnlyList<DetectionResult> hits)
    {
        // The containment service is read once, so the same instance is used for every request
        // made in this call.
        var containment = _containment;
        if (containment == null)
        {
            return;
        }

        // The match is added to its provisional process tree before any containment is requested,
        // so the tree's score includes it.
        var tree = _provisional.Add(envelope, hits);
        foreach (var hit in hits)
        {
            // Each hit is asked about at its own severity.
            AskEarly(containment, envelope, hit, hit.Severity, null);
        }

        // A tree whose rules, scored together, outrank its top match is contained at that score.
        if (tree?.Score is { WasEscalated: true } && tree.Score.Severity > tree.Top.Severity)
        {
            // The escalated request names the tree's top match but carries the tree's higher
            // severity and the tree itself.
            AskEarly(containment, envelope, tree.Top, tree.Score.Severity, tree);
        }
    }

    private void AskEarly(ProcessContainmentService containment, EventEnvelope envelope, DetectionResult hit,
        DetectionSeverity severity, ProvisionalIncident? tree)
    {
        // Degraded matches never trigger automatic suspension, nor do severities that the
        // auto-suspend policy does not allow.
        if (hit.IsDegraded
            || !AutoSuspendPolicy.Allows(containment.AutoSuspend, severity.ToString().ToLowerInvariant()))
        {
            return;
        }

        // A hit without a process to act on cannot be contained.
        if (ResponseTarget(hit) is not { } subject)
        {
            return;
        }

        // One request per process every ten minutes.
        if (_earlyRequested.TryGetValue(subject.ProcessId, out var requested)
            && DateTimeOffset.UtcNow - requested < TimeSpan.FromMinutes(10))
        {
            return;
        }

        // When the map is full, it is emptied completely, so the ten-minute limit restarts for
        // every process.
        if (_earlyRequested.Count >= EarlyCapacity)
        {
            _earlyRequested.Clear();
        }

        // The time is stamped before the write, so a process stays limited for ten minutes even if
        // the channel refuses the request.
        _earlyRequested[subject.ProcessId] = DateTimeOffset.UtcNow;
        Interlocked.Increment(ref _responsesPending);
        if (!_responses.Writer.TryWrite(new EarlyContainment(hit, subject, envelope.Timestamp, envelope.Sequence,
                severity, tree, IsStartOf(envelope, subject.ProcessId))))
        {
            // A refused request releases its count and is not contained in any other way.
            Interlocked.Decrement(ref _responsesPending);
        }
    }

    private void ContainEarly(EarlyContainment work)
    {
        var containment = _containment;
        // Containment can be turned off after a request was queued, and queued requests then do
        // nothing.
        if (containment == null)
        {
            return;
        }

        var severity = work.Severity.ToString().ToLowerInvariant();
        var tree = work.Tree;
        // The reason text differs by case: a tree request explains the combined score and its
        // corroboration, and a single request names the clean match.
        var reason = tree != null
            ? $"{tree.Rules} rules matched in this process tree and, scored together, it is {severity} " +
              $"(corroboration {tree.Score.Corroboration:F1}); contained at the rule match that made it so"
            : work.Hit.RuleName + " matched cleanly at " + severity + "; contained at the rule match";
        // The request id is built from the envelope sequence, which ties the suspension to the
        // specific event that matched.
        var result = containment.Suspend(new ContainmentRequest(
            work.Subject.ProcessId,
            work.Subject.ImagePath,
            $"rule-match-{work.Sequence}",
            work.Hit.RuleName,
            work.Hit.Author,
            severity,
            reason,
            ResponseActor.Product,
            work.Hit.IsDegraded,
            work.Subject.ImagePath));
        var contained = DateTimeOffset.UtcNow;
        using (_earlyGate.EnterScope())
        {
            // The outcome map is bounded the same way as the request map: it is emptied entirely
            // when full.
            if (_earlyContained.Count >= EarlyCapacity)
            {
                _earlyContained.Clear();
            }

            _earlyContained[work.Subject.ProcessId] = new EarlyOutcome(
                result, work.Subject.ImagePath, contained, work.Activity, work.AtStart);
        }

        var basis = tree != null
            ? $"process tree provisionally {severity}: {tree.Score.RulesFired} rules fired, {tree.Score.IndependentRules} independent, " +
              $"top {work.Hit.RuleName} ({work.Hit.Severity.ToString().ToLowerInvariant()})"
            : work.Hit.RuleName + " (" + severity + ")";
        _logger.LogInformation(
            "Rule match: {Basis} on {Image} (pid {Pid}): {Outcome} {Seconds:F1}s after the activity, before the incident formed. {Detail}",
            basis,
            Path.GetFileName(work.Subject.ImagePath),
            work.Subject.ProcessId,
            WireName.For(result.Outcome),
            Math.Max(0d, (contained - work.Activity).TotalSeconds),
            result.Detail);
        Raise();
    }

    /// <summary>Waits until every queued response has been acted on, or the timeout passes.</summary>
    public bool DrainResponses(TimeSpan timeout)
    {
        // Polls every 10 ms. It returns true at once when nothing is pending, and with a zero
        // timeout it returns false whenever anything is pending.
        var deadline = DateTime.UtcNow + timeout;
        while (Interlocked.Read(ref _responsesPending) > 0)
        {
            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            Thread.Sleep(10);
        }

        return true;
    }

    // Acts on a formed detection, then hands it to the model, holds it while the model is
    // loading, or records that no model will explain it.
    private void ProcessResponse(PendingResponse work)
    {
        var candidate = work.Candidate;
        var record = work.Record;
        // `Respond` returns a pid only when the subject process was not observed. Such a detection
        // is closed as NotObserved and never reaches a model.
        var notObservedPid = Respond(candidate, record);
        // Latency is recorded after the response has run, so it covers the time from formation to
        // response.
        RecordLatency(record, work.Formed);
        QueueMemoryScan(candidate, record);
        if (notObservedPid is { } pid)
        {
            var note = NotObservedNote(record.SubjectPath, pid);
            Journal.Revise(record.Id, r => r with { State = ExplanationState.NotObserved, StateDetail = note });
            _logger.LogInformation("Detection {Id}: not sent to the models. {Note}", record.Id, note);
            Raise();
            return;
        }

        KeepWindow(candidate, record, work.Presented);
        // The candidate is sent or held with the severity that the response acted on.
        var presented = candidate with { PresentedSeverity = work.Presented };
        GalvaLia.Detection.Llm.ReasoningCore? core;
        bool held;
        // Reading the core and deciding to hold happen under one gate, so the decision is made
        // against a single consistent view of the core and the model state.
        using (_awaitingGate.EnterScope())
        {
            core = _core;
            // `Hold` always returns true, so `held` is true exactly when there is no core and the
            // model is loading.
            held = core == null && _modelState == "loading" && Hold(presented);
        }

        if (core != null)
        {
            SubmitForReasoning(core, presented);
        }
        else if (held)
        {
            Journal.Revise(record.Id, r => r with { StateDetail = "waiting for the model to finish loading" });
        }
        else
        {
            // With no core and no model loading, the detection is closed as having no explanation.
            Journal.Revise(record.Id, r => r with
            {
                State = ExplanationState.Unavailable,
                StateDetail = "no local model is loaded; the rule verdict stands alone"
            });
        }

        Raise();
    }

    private void SubmitCounted(ReasoningCore core, ReasoningCandidate candidate, int rank = 0)
    {
        // Recorded rather than only logged: the number explains a slow explanation.
        var tokens = 0;
        try
        {
            // Tokens stay zero when there is no reasoner or counting throws
            // InvalidOperationException. Other exceptions are not caught here.
            tokens = _reasoner?.ExpectedPromptTokens(candidate.Window) ?? 0;
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogDebug(ex, "Could not count the prompt tokens for {Id}.", candidate.Window.WindowId);
        }

        // A zero count leaves the journaled record as it was.
        if (tokens > 0)
        {
            Journal.Revise(candidate.Window.WindowId, r => r with { ExpectedPromptTokens = tokens });
        }

        // Submits with the given rank, which defaults to 0.
        core.Submit(candidate, rank);
    }

    // Keeps a candidate the model cannot be asked about yet. Bounded: when full, the oldest
    // is dropped and its record says why. Called under `_awaitingGate`.
    private bool Hold(ReasoningCandidate candidate)
    {
        // The hold list is first in, first out. For example, with a capacity of 3 holding A, B and
        // C, adding D drops A and marks it unavailable, leaving B, C and D.
        if (_awaitingModel.Count >= AwaitingModelCapacity)
        {
            var oldest = _awaitingModel[0];
            _awaitingModel.RemoveAt(0);
            _awaitingDropped++;
            Journal.Revise(oldest.Window.WindowId, r => r with
            {
                State = ExplanationState.Unavailable,
                StateDetail = "the model was still loading and the startup queue filled"
            });
        }

        _awaitingModel.Add(candidate);
        // The candidate is always kept, even when that means dropping the oldest one.
        return true;
    }
}
