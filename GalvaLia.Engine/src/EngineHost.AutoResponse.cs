/*
 * Carries a detection from the reasoning queue through automatic response and on to its recorded
 * explanation, keeping the Journal record keyed by window id up to date at each step. StartCore
 * builds the ReasoningCore, attaches its Started, Preempted and Completed handlers, then drains
 * candidates parked in _awaitingModel under _awaitingGate while the model loaded;
 * AbandonAwaitingModel instead marks them Unavailable. Respond asks the policy, takes the
 * top-severity detection's subject as the target, and consumes any early containment outcome from
 * _earlyContained under _earlyGate before suspending and quarantining. OnExplained maps the
 * model's outcome onto the record and keeps running inference-time averages plus a bounded
 * _timings list under _timingGate.
 */
using System.Globalization;
using GalvaLia.AICore;
using GalvaLia.AICore.Scoring;
using GalvaLia.Common.Platform;
using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.ClamAV;
using GalvaLia.Detection.Llm;
using GalvaLia.Detection.Reasoning;
using GalvaLia.Detection.Sigma;
using GalvaLia.Detection.Yara;
using GalvaLia.Engine.Contract;
using GalvaLia.Response;
using GalvaLia.Reasoning.Schema;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Engine;

public sealed partial class EngineHost : IDisposable
{
    public string ReasoningThreadsText => _reasoningThreadsText;

    /// <summary>
    /// Move the detections set aside while the model loaded into the queue, most severe first.
    /// </summary>
    private void DrainAwaitingModel()
    {
        // The list is copied and cleared in one locked step so each parked candidate is taken
        // once, and submission then runs outside the lock.
        List<ReasoningCandidate> drained;
        lock (_awaitingGate)
        {
            drained = _awaitingModel.OrderByDescending(PresentedOf).ToList();
            _awaitingModel.Clear();
        }

        foreach (var candidate in drained)
        {
            // The only caller shown is StartCore, which assigns _core before draining.
            SubmitForReasoning(_core!, candidate);
        }

        if (drained.Count > 0)
        {
            // _awaitingDropped is reported as it stands and is not reset here.
            _logger.LogInformation(
                "Submitted {Count} detection(s) that fired while the model was loading ({Dropped} dropped).",
                drained.Count, _awaitingDropped);
        }
    }

    /// <summary>What a candidate is presented at; the max of its detections if it was never relabelled.</summary>
    private static DetectionSeverity PresentedOf(ReasoningCandidate candidate)
        => candidate.PresentedSeverity
           ?? (candidate.Detections.Count > 0
               ? candidate.Detections.Max(d => d.Severity)
               : DetectionSeverity.Informational);

    /// <summary>
    /// The model failed to load, so nothing waiting on it can ever arrive.
    /// </summary>
    private void AbandonAwaitingModel(string reason)
    {
        List<ReasoningCandidate> abandoned;
        lock (_awaitingGate)
        {
            // Copied and cleared under the lock, then revised outside it, so the Journal is never
            // touched while _awaitingGate is held.
            abandoned = [.. _awaitingModel];
            _awaitingModel.Clear();
        }

        foreach (var candidate in abandoned)
        {
            Journal.Revise(candidate.Window.WindowId, r => r with
            {
                State = ExplanationState.Unavailable,
                StateDetail = reason,
            });
        }
    }

    /// <summary>
    /// Find the process behind a detection whose image has been renamed away.
    /// </summary>
    /// <param name="window">The window the detection fired on.</param>
    /// <param name="detections">Its detection set.</param>
    /// <param name="signature">How a process's image is signed.</param>
    /// <param name="isWindowsBinary">Whether an image path is one of the operating system's own.</param>
    public static (string? ImagePath, string? Method) FindRenamedBinaryForTest(
        ReasoningWindow window,
        IReadOnlyList<DetectionResult> detections,
        Func<string, SignatureState>? signature = null,
        Func<string, bool>? isWindowsBinary = null)
        => FindRenamedBinary(window, detections, signature, isWindowsBinary);

    /// <summary>
    /// Searches in two passes and returns the first view that Credential accepts: first the events
    /// whose pid a detection subject named, then every event with a process view. With nothing
    /// accepted it returns empty strings, not nulls.
    /// </summary>
    private static (string? ImagePath, string? Method) FindRenamedBinary(
        ReasoningWindow window,
        IReadOnlyList<DetectionResult> detections,
        Func<string, SignatureState>? signature = null,
        Func<string, bool>? isWindowsBinary = null)
    {
        // Detections with no subject or no process id add nothing, and duplicate pids collapse
        // into one entry.
        var matched = detections
            .Select(d => d.Subject?.ProcessId)
            .Where(pid => pid.HasValue)
            .Select(pid => pid!.Value)
            .ToHashSet();

        if (matched.Count > 0)
        {
            // Events are tried in the window's order, so the earliest matching event wins.
            foreach (var candidate in window.Events.Where(e => matched.Contains(e.Pid)))
            {
                if (Credential(candidate.Process, out var image, out var method)) return (image, method);
            }
        }

        // This fallback can return a process that no detection named.
        foreach (var view in window.Events.Select(e => e.Process).Where(v => v is not null))
        {
            if (Credential(view!, out var image, out var method)) return (image, method);
        }

        return ("", "");

        // Only a Windows binary may be handed back, because the caller acts on the file.
        bool Credential(ProcessView view, out string? windowsPath, out string method)
        {
            // Assigns both out values before returning, as the compiler requires on every path.
            if (string.IsNullOrWhiteSpace(view.Path)) { windowsPath = null; method = ""; return false; }

            // Without an isWindowsBinary predicate nothing qualifies, so a call with the defaults
            // returns empty strings.
            if (isWindowsBinary is null || !isWindowsBinary(view.Path))
            {
                windowsPath = null; method = "";
                return false;
            }

            windowsPath = view.Path;
            method = "image is one of the operating system's own";
            return true;
        }
    }

    /// <summary>
    /// Returns the pid of a process that an adopted suspension caught as it started, and null
    /// otherwise, including when response or policy is not configured, in which case the record is
    /// not touched.
    /// </summary>
    private int? Respond(ReasoningCandidate candidate, DetectionRecord record)
    {
        if (_response is null || _policy is null)
        {
            return null;
        }

        // Raised before the policy decides, so listeners hear of every configured response
        // attempt, including ones that end as offered or no_target.
        ResponseStarting?.Invoke(record.Id);

        // The decision weighs every detection, but the target comes only from the most severe one;
        // First requires at least one detection, and ties keep list order because the sort is
        // stable.
        var decision = _policy.Decide(candidate.Detections);
        var top = candidate.Detections.OrderByDescending(d => d.Severity).First();
        var target = ResponseTarget(top);
        if (target is null)
        {
            // Nothing is suspended or quarantined here; the record alone says why.
            Journal.Revise(record.Id, r => r with
            {
                ResponseOutcome = "no_target",
                ResponseDetail = top.RuleName + " did not name a process we can act on: no kernel-sourced image path for the process it matched. Nothing was touched. argv[0] is attacker-controlled and is never used to choose a file, and neither is any other process in the window.",
            });
            _logger.LogInformation(
                "Detection {Id}: no response target. {Rule} named no process with a kernel path.",
                record.Id, top.RuleName);
            return null;
        }

        EarlyOutcome? early;
        lock (_earlyGate)
        {
            // Removing the entry means an early outcome is used by one incident at most, even when
            // it is only recorded rather than adopted.
            _earlyContained.Remove(target.Value.ProcessId, out early);
        }

        // Adopted only when the early attempt actually suspended the same image, compared
        // case-insensitively; for example C:\x\a.exe and c:\X\A.EXE match.
        var adopted = early?.Result is { Outcome: ContainmentOutcome.Suspended }
                      && string.Equals(early.ImagePath, target.Value.ImagePath, StringComparison.OrdinalIgnoreCase)
            ? early
            : null;

        int? beforeItActed = null;
        if (adopted is not null)
        {
            beforeItActed = AdoptEarlySuspension(record, target.Value, adopted);
        }
        else if (early is not null)
        {
            RecordEarlyAttempt(record, early);
        }

        // When the policy holds back, an adopted suspension stays in place and the response is
        // only offered.
        if (!decision.Act)
        {
            Journal.Revise(record.Id, r => r with
            {
                ResponseOutcome = "offered",
                ResponseDetail = decision.Reason,
                ResponseWasAutomatic = false,
            });
            _logger.LogInformation(
                "Detection {Id}: not acted on automatically. {Reason}{Held}",
                record.Id, decision.Reason,
                adopted is null ? "" : " Its process stays suspended from the rule match, recorded on the incident.");
            return beforeItActed;
        }

        // Suspending again is skipped when the early suspension was adopted; otherwise the early
        // outcome goes along so its text prefixes the new detail.
        if (adopted is null)
        {
            SuspendAtIncident(record, top, target.Value, decision, early);
        }

        // Quarantine follows whether or not the suspension above succeeded.
        var result = _response.Quarantine(
            new QuarantineRequest(
                target.Value.ImagePath, record.Id, top.RuleName, top.Author, record.Severity, decision.Reason,
                ResponseActor.Product, target.Value.ProcessId, top.IsDegraded, target.Value.ImagePath),
            false);
        // QuarantineId stays empty when the result has no entry.
        Journal.Revise(record.Id, r => r with
        {
            ResponseOutcome = WireName.For(result.Outcome),
            ResponseDetail = result.Detail,
            QuarantineId = result.Entry?.Id ?? "",
            ResponseWasAutomatic = true,
        });
        Raise();
        return beforeItActed;
    }

    private void SuspendAtIncident(
        DetectionRecord record,
        DetectionResult top,
        DetectionSubject target,
        ResponseDecision decision,
        EarlyOutcome? earlier)
    {
        // With no containment service, nothing is suspended and the record keeps whatever
        // RecordEarlyAttempt wrote.
        var contained = _containment?.Suspend(new ContainmentRequest(
            target.ProcessId, target.ImagePath, record.Id, top.RuleName, top.Author, record.Severity, decision.Reason,
            ResponseActor.Product, top.IsDegraded, target.ImagePath));
        if (contained is not null)
        {
            Journal.Revise(record.Id, r => r with
            {
                ContainmentOutcome = WireName.For(contained.Outcome),
                ContainmentDetail = (earlier is null ? "" : EarlyAttemptText(earlier) + " ") + contained.Detail,
                SuspensionId = contained.Entry?.Id ?? "",
            });
        }
    }

    private int? AdoptEarlySuspension(DetectionRecord record, DetectionSubject target, EarlyOutcome adopted)
    {
        // A pid comes back only for a suspension made at process start, which is what makes the
        // not-observed note apply.
        int? beforeItActed = adopted.AtStart ? target.ProcessId : null;
        // Clamped at zero so a timestamp slightly ahead of now cannot yield a negative gap; a
        // suspension 2.34s ago reads as 2.3s.
        var ahead = Math.Max(0d, (DateTimeOffset.UtcNow - adopted.At).TotalSeconds);

        var entry = adopted.Result.Entry;
        if (entry is not null)
        {
            // Hands the existing suspension entry over to this incident's id and severity instead
            // of creating a new one.
            _containment?.Adopt(entry.Id, record.Id, record.Severity);
        }

        Journal.Revise(record.Id, r => r with
        {
            ContainmentOutcome = WireName.For(adopted.Result.Outcome),
            ContainmentDetail = $"Suspended at the rule match, {ahead:F1}s before this incident. {adopted.Result.Detail}".TrimEnd(),
            SuspensionId = adopted.Result.Entry?.Id ?? "",
            StateDetail = beforeItActed is { } pid ? NotObservedNote(adopted.ImagePath, pid) : r.StateDetail,
        });
        return beforeItActed;
    }

    private void RecordEarlyAttempt(DetectionRecord record, EarlyOutcome early)
    {
        // These values can later be overwritten by SuspendAtIncident, which carries this text
        // forward as its prefix.
        Journal.Revise(record.Id, r => r with
        {
            ContainmentOutcome = WireName.For(early.Result.Outcome),
            ContainmentDetail = EarlyAttemptText(early),
        });
        _logger.LogInformation("Detection {Id}: {Attempt}", record.Id, EarlyAttemptText(early));
    }

    /// <summary>
    /// Measures the gap from the activity to the attempt, clamped at zero; activity at 10.0s and
    /// attempt at 10.8s give 0.8s. TrimEnd drops the trailing space when the detail is empty.
    /// </summary>
    private static string EarlyAttemptText(EarlyOutcome early)
        => $"Suspension tried at the rule match, {Math.Max(0d, (early.At - early.Activity).TotalSeconds):F1}s after the activity: "
           + (WireName.For(early.Result.Outcome) + ". " + early.Result.Detail).TrimEnd();

    private (double? Behaviour, double? Novelty) OnnxScoresFor(ReasoningWindow window)
    {
        // Scoring is skipped when either component is missing or neither the behaviour nor the
        // anomaly model is available.
        if (_behaviour is null || _features is null
            || (!_behaviour.BehaviourAvailable && !_behaviour.AnomalyAvailable))
        {
            return (null, null);
        }

        try
        {
            var scores = _behaviour.Score(_features.Extract(window));
            // Each score is reported only when its own model produced it, so one side can be null
            // while the other has a value.
            double? behaviour = _behaviour.BehaviourAvailable ? scores.Behaviour : null;
            double? novelty = scores.NoveltyScored ? scores.Novelty : null;
            return (behaviour, novelty);
        }
        catch (Exception ex)
        {
            // A failure in extraction or scoring costs only this window's scores and never stops
            // the detection.
            _logger.LogWarning(ex, "Behavioural scoring failed for this window; scoring on rules alone.");
            return (null, null);
        }
    }

    private static DetectionSubject? ResponseTarget(DetectionResult detection) => detection.Subject;

    private void OnExplanationStarted(ReasoningCandidate candidate)
    {
        if (IsWithdrawn(candidate.Window.WindowId))
        {
            return;
        }

        // Clearing StateDetail removes an earlier interruption note when the same candidate starts
        // again.
        Journal.Revise(candidate.Window.WindowId, r => r with
        {
            ExplainingSince = DateTimeOffset.Now,
            StateDetail = "",
        });
        Raise();
    }

    private void OnExplanationPreempted(ReasoningCandidate candidate)
    {
        if (IsWithdrawn(candidate.Window.WindowId))
        {
            return;
        }

        // ExplainingSince is cleared so the record no longer shows as in progress while it waits
        // to be re-queued.
        Journal.Revise(candidate.Window.WindowId, r => r with
        {
            ExplainingSince = null,
            StateDetail = "interrupted by a more severe detection; it will be explained again from the start",
        });
        _logger.LogInformation(
            "Explanation of {Id} interrupted for a more severe detection; re-queued.",
            candidate.Window.WindowId);
        Raise();
    }

    public static string NotObservedNote(string subjectPath, int processId)
    {
        // Falls back to a generic subject when there is no path; C:\t\a.exe with pid 42 begins
        // "a.exe (pid 42) was suspended".
        var name = string.IsNullOrEmpty(subjectPath) ? "The process" : Path.GetFileName(subjectPath);
        return $"{name} (pid {processId}) was suspended by GalvaLia as it started, when its rule matched, so it never "
               + "got to act. As a result the model will not provide an explanation of this event, as it did not observe its behaviour. The rule verdict stands.";
    }

    private void OnExplained(ExplainedWindow result)
    {
        var windowId = result.Candidate.Window.WindowId;
        if (IsWithdrawn(windowId))
        {
            return;
        }

        // Cleared first, in its own revision, so the in-progress marker goes even if the main
        // revision below finds no record.
        Journal.Revise(windowId, r => r with { ExplainingSince = null });

        if (result.Outcome == ExplanationOutcome.Explained)
        {
            // The stored window is deleted only after a full explanation; every other outcome
            // leaves it in place.
            _windows?.Delete(windowId);
        }

        // Unmapped outcomes become Unavailable, and when the model returns no verdict each model
        // field keeps its earlier value.
        var updated = Journal.Revise(windowId, r => r with
        {
            State = result.Outcome switch
            {
                ExplanationOutcome.Explained => ExplanationState.Explained,
                ExplanationOutcome.NotEscalated => ExplanationState.NotEscalated,
                ExplanationOutcome.DroppedUnderLoad => ExplanationState.Dropped,
                ExplanationOutcome.Failed or ExplanationOutcome.ContractBroken => ExplanationState.Failed,
                _ => ExplanationState.Unavailable,
            },
            StateDetail = result.Detail ?? "",
            InferenceSeconds = result.InferenceSeconds,
            PromptTokens = result.PromptTokens,
            // The model's answer itself: what the analyst reads on the record.
            ModelVerdict = result.Verdict?.Verdict ?? r.ModelVerdict,
            ModelTechnique = result.Verdict?.MitreTechnique ?? r.ModelTechnique,
            ModelConfidence = result.Verdict?.Confidence ?? r.ModelConfidence,
            Storyline = result.Verdict?.Storyline ?? r.Storyline,
        });
        // A null result means the Journal no longer holds this record, so no timings are updated
        // and no event is raised.
        if (updated is null)
        {
            _logger.LogWarning(
                "Explanation arrived for {Id}, which is no longer retained. Journal capacity may be too small.",
                windowId);
            return;
        }

        // Incremental means, avg += (x - avg) / n: an average of 4s becoming sample 2 with x = 6s
        // gives 4 + (6 - 4) / 2 = 5s. Runs without timing or tokens are left out.
        if (updated.InferenceSeconds > 0d)
        {
            _timedSamples++;
            _typicalInferenceSeconds += (updated.InferenceSeconds - _typicalInferenceSeconds) / _timedSamples;

            if (updated.PromptTokens > 0)
            {
                _tokenSamples++;
                _secondsPerToken += (updated.InferenceSeconds / updated.PromptTokens - _secondsPerToken) / _tokenSamples;

                lock (_timingGate)
                {
                    _timings.Add(new TimingSample(updated.PromptTokens, updated.InferenceSeconds));
                    // Holds at most TimingCapacity samples by dropping the oldest.
                    if (_timings.Count > TimingCapacity)
                    {
                        _timings.RemoveAt(0);
                    }
                }
            }
        }

        if (updated.InferenceSeconds > 0d)
        {
            _logger.LogInformation(
                "Detection {Id} {State} in {Seconds}s ({Tokens} prompt tokens).",
                windowId, updated.State,
                updated.InferenceSeconds.ToString("F1", CultureInfo.InvariantCulture),
                updated.PromptTokens);
        }
        else
        {
            _logger.LogInformation(
                "Detection {Id} {State}; no inference ran. {Detail}",
                windowId, updated.State, updated.StateDetail);
        }

        Raise();
    }

    /// <summary>
    /// Zero or negative means automatic: all processors but one, at least one, so 8 cores give 7
    /// and 1 core gives 1.
    /// </summary>
    private int ReasoningThreadBudget()
        => _options.ReasoningThreads <= 0
            ? Math.Max(1, Environment.ProcessorCount - 1)
            : _options.ReasoningThreads;

    private void StartCore(ILlmReasoner reasoner, string description)
    {
        _reasoner = reasoner;
        if (reasoner is IReasoningProgressSource progressSource)
        {
            // _live is read when each progress report arrives, so reports made while it is null
            // are lost.
            progressSource.Progress += p => _live?.OnProgress(p);
        }

        _live?.SetTier(ReasoningTier.Deep, description, "live", description + ", the fine-tuned Aegis model");

        // The last argument checks whether the candidate's Journal record is still Pending by
        // scanning a full Journal snapshot on each call.
        _core = new ReasoningCore(
            reasoner,
            new ReasoningCoreOptions { MinimumSeverity = _options.ExplainMinimumSeverity },
            null,
            candidate => Journal.Snapshot().Any(r =>
                r.Id == candidate.Window.WindowId && r.State == ExplanationState.Pending));
        // The handlers are attached before DrainAwaitingModel submits the parked candidates, so
        // their events are not missed.
        _core.Completed += OnExplained;
        _core.Started += OnExplanationStarted;
        _core.Preempted += OnExplanationPreempted;

        SetModel("live", $"{description}, explains {ThresholdPhrase()}; reasoning threads: {_reasoningThreadsText}");
        _logger.LogInformation("Reasoning model loaded: {Model}", description);
        DrainAwaitingModel();
    }

    private void StartFileWatcher(ClamAvOptions clam, ClamAvScanner scanner, YaraScanner? yara)
    {
        _scanner = scanner;
        _clamOptions = clam;

        // YARA is passed as a file detector only when a scanner exists, and the flag tells the
        // watcher so.
        IReadOnlyList<IFileDetector>? detectors = yara is null ? null : [yara];
        _watcher = new FileScanWatcher(clam, scanner, null, detectors, yara is not null);
        // Subscribed before Start so findings from the first scans reach OnFileThreats.
        _watcher.DetectedInFile += OnFileThreats;
        _watcher.Start();
    }
}
