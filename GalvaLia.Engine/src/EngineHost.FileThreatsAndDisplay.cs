/*
 * Turns file-scan hits into journalled detection records, and also keeps engine status, shutdown,
 * explanation recovery and the actions shown on each record. A batch of hits is held while not
 * protecting. It is also dropped when its content was released, or counted on an earlier declined
 * record when it repeats one. Otherwise it becomes a new "file-" record that RespondToFile either
 * marks declined or quarantines. Pending explanations whose window was stored survive a restart:
 * SettlePendingForShutdown leaves them Pending and RecoverPendingExplanations re-holds them.
 * ForDisplay derives each record's offered actions, and RefreshOfferedActions compares a signature
 * of them so it raises DisplayChanged only when they change.
 */
using System.Globalization;
using System.Linq;
using GalvaLia.Common.Events;
using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.Llm;
using GalvaLia.Detection.Reasoning;
using GalvaLia.Engine.Contract;
using GalvaLia.Reasoning.Schema;
using GalvaLia.Response;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Engine;

public sealed partial class EngineHost : IDisposable
{
    private void OnFileThreats(IReadOnlyList<DetectionResult> hits)
    {
        // An empty batch produces no record, no log and no status change.
        if (hits.Count == 0) return;
        if (!IsProtecting)
        {
            // Only the first hit, in arrival order, is described to HoldFileHit; no record is
            // created for this batch here.
            HoldFileHit($"a {hits[0].DetectorName} hit ({hits[0].RuleName})");
            return;
        }
        // Highest severity first, ties broken by ordinal rule name, so the lead hit is the same
        // for the same set in any arrival order: High "b", High "a", Low "c" becomes a, b, c.
        var ordered = hits
            .OrderByDescending(h => h.Severity)
            .ThenBy(h => h.RuleName, StringComparer.Ordinal)
            .ToList();
        var most = ordered[0];

        // A hit with no TargetFilename is kept and journalled: the rule did match. Only the response
        // is skipped, because there is no file to quarantine and no name to show. RenderedWindow is
        // left empty rather than borrowing the detector's name, so a row that has one really is a file.
        var path = most.MatchedFields.TryGetValue("TargetFilename", out var target) && !string.IsNullOrWhiteSpace(target)
            ? target
            : "";
        if (path.Length == 0)
        {
            _logger.LogWarning("Signature hit {Signature} arrived with no TargetFilename. The detection is real but the file cannot be named, so it cannot be acted on or shown properly.", most.RuleName);
        }

        // A file the administrator released or declared safe would be caught again by the scan
        // watching the same folder; its content hash says whether it is still that file.
        if (path.Length > 0)
        {
            // Reading the field once means the null and count checks and the lookup all use the
            // same instance.
            var released = _released;
            if (released is not null && released.Count > 0)
            {
                // When HashOf returns null the release check is abandoned and the hit is treated
                // like any other.
                var sha256 = ReleasedFiles.HashOf(path);
                if (sha256 is not null)
                {
                    var found = released.Find(path, sha256);
                    if (found is not null)
                    {
                        // Counted atomically because file hits may arrive on more than one thread.
                        Interlocked.Increment(ref _releasedSkips);
                        _logger.LogInformation("{Detector} matched {Path} ({Rule}), but this content was {How} by {By} at {At}; not taken again.",
                            most.DetectorName, path, most.RuleName,
                            found.IsDeclaration ? "declared safe" : "restored",
                            found.By, found.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                        return;
                    }
                }
            }
        }

        // Only the two lowercase detector names are mapped to display spellings; any other name is
        // shown as given.
        var detectorName = most.DetectorName == "yara" ? "YARA"
            : most.DetectorName == "clamav" ? "ClamAV"
            : most.DetectorName;

        // The same file is scanned again every time it is written to, so a repeat of a detection
        // that was declined is counted on the existing row instead of being stored as a new one.
        if (path.Length > 0)
        {
            // Runs only for named files, since a repeat is matched by path.
            var folded = FoldRepeat(ordered, path);
            if (folded is not null)
            {
                _logger.LogInformation("{Detector} matched {Path} again ({Rule}), with no action, as before; counted on {Id} ({Repeats} repeat(s)).",
                    detectorName, path, most.RuleName, folded.Id, folded.Repeats);
                return;
            }
        }

        var total = ordered.Count;
        // Negative or zero when every hit fits; it is only shown when positive, for example three
        // hits beyond MaxHitsPerFileRecord gives ", 3 not listed".
        var hidden = total - MaxHitsPerFileRecord;
        // The "file-" prefix on the Id is what FoldRepeat uses to tell file records from
        // behavioural ones.
        var record = new DetectionRecord
        {
            Id = "file-" + Guid.NewGuid().ToString("N"),
            Observed = DateTimeOffset.Now,
            Host = Environment.MachineName,
            RootImage = path.Length == 0 ? "unnamed file" : Path.GetFileName(path),
            Hits = new List<RuleHit>(ordered.Take(MaxHitsPerFileRecord)
                .Select(h => new RuleHit(h.RuleName, h.Author, h.Severity.ToString().ToLowerInvariant(), h.TechniqueIds, h.IsDegraded, h.DegradationReason, h.DetectorName))),
            Severity = most.Severity.ToString().ToLowerInvariant(),
            RenderedWindow = path,
            State = ExplanationState.NotEscalated,
            StateDetail = detectorName + " matched this file on disk ("
                + total + " rule(s)"
                + (hidden > 0 ? $", {hidden} not listed" : "")
                + "). File detections carry no process activity, so there is nothing for the model to explain.",
            SubjectPath = path,
        };
        // The record is stored before responding because RespondToFile revises it by Id.
        Journal.Upsert(record);
        _logger.LogWarning("File threat: {Detector} {Signature} ({Count} rule(s)) in {Path}",
            detectorName, most.RuleName, total, path);
        RespondToFile(ordered, path, record);
        Raise();
    }

    /// <summary>
    /// Works out whether a file scan that found threats on <paramref name="path"/> repeats the
    /// detection already held for that file, and if so counts it on that record.
    ///
    /// <para><c>null</c> means no: the policy would act on these hits now; there is no earlier file
    /// record for the path, or it was not declined; or its hits are not the same set.</para>
    /// </summary>
    private DetectionRecord? FoldRepeat(IReadOnlyList<DetectionResult> ordered, string path)
    {
        // Without a responder or policy nothing is ever declined, so every batch gets its own
        // record.
        if (_response is null || _policy is null) return null;
        // If the policy would act now, a fresh record is made so the quarantine happens and is
        // recorded on it.
        var decision = _policy.Decide(ordered);
        if (decision.Act) return null;

        // The most recent file record for this path.
        var previous = Journal.Snapshot().LastOrDefault(r =>
            r.Id.StartsWith("file-", StringComparison.Ordinal)
            && string.Equals(r.SubjectPath, path, StringComparison.OrdinalIgnoreCase));
        // Only a record whose outcome RespondToFile set to "declined" can absorb a repeat; a
        // quarantined or failed one cannot.
        if (previous is null || previous.ResponseOutcome != "declined") return null;

        // Only the hits that fit on a record are compared, matching what the earlier record
        // stored. Set equality ignores order and duplicates, and pairs each rule with its
        // detector.
        var currentHits = ordered.Take(MaxHitsPerFileRecord)
            .Select(h => (h.RuleName, h.DetectorName)).ToHashSet();
        var previousHits = previous.Hits.Select(h => (h.RuleName, h.Detector)).ToHashSet();
        if (!currentHits.SetEquals(previousHits)) return null;

        var now = DateTimeOffset.Now;
        // The revised record is returned so the caller can log its Id and new repeat count.
        return Journal.Revise(previous.Id, r => r with
        {
            Repeats = r.Repeats + 1,
            LastSeen = now,
        });
    }

    private void RespondToFile(IReadOnlyList<DetectionResult> hits, string path, DetectionRecord record)
    {
        // Unnamed files get no response and their record keeps no response outcome.
        if (_response is null || _policy is null || path.Length == 0) return;
        var decision = _policy.Decide(hits);
        // The policy's reason is expected to begin with the deciding rule's name and a space;
        // "EvilRule matched…" picks the EvilRule hit. With no such hit, the most severe one is
        // used.
        var chosen = hits.FirstOrDefault(h => decision.Reason.StartsWith(h.RuleName + " ", StringComparison.Ordinal)) ?? hits[0];
        // Declining is written as the record's outcome because FoldRepeat looks for exactly
        // "declined" to fold later scans.
        if (!decision.Act)
        {
            // A file detection is standing evidence, not an event that happened once: it is decided
            // on the next scan of the same file too, so this is a decision that still holds.
            _ = Journal.Revise(record.Id, r => r with
            {
                ResponseOutcome = "declined",
                ResponseDetail = decision.Reason,
            });
            _logger.LogInformation("File threat {Signature} in {Path}: no action. {Reason}", chosen.RuleName, path, decision.Reason);
            return;
        }
        // The record Id travels with the request so the quarantine entry can be tied back to this
        // detection.
        var result = _response.Quarantine(new QuarantineRequest(path, record.Id, chosen.RuleName, chosen.Author, record.Severity, decision.Reason, default, null, chosen.IsDegraded, SubjectPath: path));
        // QuarantineId stays empty when the result carries no entry.
        _ = Journal.Revise(record.Id, r => r with
        {
            ResponseOutcome = WireName.For(result.Outcome),
            ResponseDetail = result.Detail,
            QuarantineId = result.Entry?.Id ?? "",
            ResponseWasAutomatic = true,
        });
    }

    private void SetModel(string state, string detail)
    {
        _modelState = state;
        _modelDetail = detail;
        // Any state other than "live" pushes the state and detail to the live reasoning view at
        // the Deep tier.
        if (state != "live") _live?.SetTier(ReasoningTier.Deep, "", state, detail);
        Raise();
    }

    private void SetWatcher(string state, string detail)
    {
        _watcherState = state;
        _watcherDetail = detail;
        Raise();
    }

    private void Raise()
    {
        // Listeners are optional; with none attached nothing happens.
        StatusChanged?.Invoke();
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls return without doing anything.
        if (_disposed) return;
        _disposed = true;
        AbandonRunningScan("the engine is stopping");
        // Completing the queue lets the response worker finish what is queued and exit. The wait
        // is bounded, so disposal continues after five seconds even if it has not.
        _responses.Writer.TryComplete();
        try
        {
            _responseWorker?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
        // The watcher is stopped before the memory-scan queue is closed.
        _watcher?.Dispose();
        _memoryScans.Writer.TryComplete();
        try
        {
            // Worker faults surface as AggregateException and are swallowed so the remaining
            // resources are still released.
            _memoryWorker?.Wait(TimeSpan.FromSeconds(8));
        }
        catch (AggregateException)
        {
        }
        _yara?.Dispose();
        _scanner?.Dispose();
        _behaviour = null;
        ScanGate.Dispose();
        DisposeTriage();
        _core?.Dispose();
        (_reasoner as IDisposable)?.Dispose();
        _pipeline?.Dispose();
    }

    /// <summary>
    /// A stand-in hit that carries only the severity a restored window was presented at.
    /// </summary>
    private static DetectionResult SeverityCarrier(DetectionSeverity presented)
    {
        // Only the severity is meaningful; every other field is empty or a fixed placeholder, and
        // it is never degraded.
        return new DetectionResult("restored", "", "(restored detection)", "", presented, "",
            Array.Empty<string>(), new Dictionary<string, string>(), Array.Empty<string>(), false, "");
    }

    private string ThresholdPhrase()
    {
        // The loaded core's threshold wins; before a core exists the configured one is used.
        var threshold = _core?.MinimumSeverity ?? _options.ExplainMinimumSeverity;
        // A threshold of zero or below means every incident is explained.
        if (threshold > 0) return $"{threshold} and above";
        return "every behavioural incident";
    }

    private void OpenWindowStore()
    {
        // With no path configured no store is opened, and every later window lookup sees none.
        var path = _options.WindowStorePath;
        if (!string.IsNullOrEmpty(path))
        {
            // The store holds at least as many windows as the journal holds records.
            _windows = new WindowStore(path, Math.Max(TimingCapacity, _options.JournalCapacity), _logger, true, Journal.IsPending, _options.PendingExplanationCeiling);
        }
    }

    private void KeepWindow(ReasoningCandidate candidate, DetectionRecord record, DetectionSeverity presented)
    {
        // Windows are keyed by record Id, which is how recovery and ExplainNow find them again.
        _windows?.Save(new StoredWindow(record.Id, presented, candidate.Prompt, candidate.Window));
    }

    private int RecoverPendingExplanations()
    {
        var requeued = 0;
        // Each Pending record either goes back into the waiting queue or is marked Failed; none
        // stays Pending without a queued window.
        foreach (var pending in Journal.Snapshot().Where(r => r.State == ExplanationState.Pending))
        {
            var stored = _windows?.TryLoad(pending.Id);
            // A missing window and disabled reasoning are told apart in the detail so the row says
            // why.
            if (stored is null || !_options.EnableReasoning)
            {
                _ = Journal.Revise(pending.Id, r => r with
                {
                    State = ExplanationState.Failed,
                    StateDetail = _options.EnableReasoning
                        ? "the service stopped before this was explained, and its window was not kept"
                        : "reasoning is disabled in this engine's configuration",
                });
            }
            else
            {
                var candidate = new ReasoningCandidate(stored.Window, [SeverityCarrier(stored.Presented)], stored.Prompt, stored.Presented);
                // Held under the same lock as other waiters, since they are released once the
                // model loads.
                lock (_awaitingGate)
                {
                    Hold(candidate);
                }
                _ = Journal.Revise(pending.Id, r => r with
                {
                    StateDetail = "resumed after the service restarted; waiting for the model to finish loading",
                });
                requeued++;
            }
        }
        if (requeued > 0)
        {
            _logger.LogInformation("{Count} explanation(s) interrupted by the last stop were re-queued.", requeued);
        }
        return requeued;
    }

    /// <summary>
    /// Returns (failed, kept). Kept records stay Pending so that RecoverPendingExplanations can
    /// re-queue them at the next start.
    /// </summary>
    public (int, int) SettlePendingForShutdown()
    {
        var failed = 0;
        var kept = 0;
        foreach (var pending in Journal.Snapshot().Where(r => r.State == ExplanationState.Pending))
        {
            if (_windows?.TryLoad(pending.Id) is not null)
            {
                _ = Journal.Revise(pending.Id, r => r with
                {
                    StateDetail = "the service stopped; this will be explained when it starts again",
                });
                kept++;
            }
            else
            {
                _ = Journal.Revise(pending.Id, r => r with
                {
                    State = ExplanationState.Failed,
                    StateDetail = "the service stopped before this was explained",
                });
                failed++;
            }
        }
        return (failed, kept);
    }

    /// <summary>
    /// Checks run in order: unknown id, not observed, no stored window, then model availability.
    /// </summary>
    private EngineCommandResult ExplainNow(string detectionId, string caller)
    {
        var record = Find(detectionId);
        if (record is null)
            return Refuse("not_found", "no detection with id " + detectionId + " is held.");
        if (record.State == ExplanationState.NotObserved)
            return Refuse("not_observed", record.StateDetail);

        var stored = _windows?.TryLoad(record.Id);
        if (stored is null)
            return Refuse("no_window", "the window this detection came from was not kept, so there is nothing to give the model. A file signature detection has no behavioural window at all.");

        var candidate = new ReasoningCandidate(stored.Window, [SeverityCarrier(stored.Presented)], stored.Prompt, stored.Presented);
        var core = _core;
        if (core is null)
        {
            // While the model is still loading the request waits like a recovered one; in any
            // other state without a core it is refused.
            if (_modelState != "loading")
                return Refuse("model_unavailable", "no local model is loaded, so nothing can explain this now.");
            lock (_awaitingGate)
            {
                Hold(candidate);
            }
            _ = Journal.Revise(record.Id, r => r with
            {
                State = ExplanationState.Pending,
                StateDetail = "requested by " + caller + "; waiting for the model to finish loading",
            });
            return new EngineCommandResult { Ok = true, Outcome = "queued", Detail = "queued: the model is still loading." };
        }

        // SubmitFirst places this candidate ahead of queued work, which is why the outcome is
        // "queued_first".
        core.SubmitFirst(candidate);
        _ = Journal.Revise(record.Id, r => r with
        {
            State = ExplanationState.Pending,
            StateDetail = "explaining now, at " + caller + "'s request",
        });
        return new EngineCommandResult { Ok = true, Outcome = "queued_first", Detail = "queued ahead of everything else; the explanation appears on this row when it is ready." };
    }

    public static string KindOf(EventPayload? payload)
    {
        // Null payloads count under UnknownKind rather than failing.
        if (payload is null) return UnknownKind;
        return KindOfType(payload.GetType());
    }

    public static string KindOfType(Type payloadType)
    {
        // The lookup uses the exact runtime type, so a type missing from KindNames, including a
        // subclass of a listed one, is unknown.
        return KindNames.TryGetValue(payloadType, out var kind) ? kind : UnknownKind;
    }

    private void CountFlow(EventEnvelope envelope, int hits)
    {
        var kind = KindOf(envelope.Payload);
        lock (_flowGate)
        {
            // A kind seen for the first time starts from zero.
            _eventsByKind[kind] = _eventsByKind.GetValueOrDefault(kind) + 1;
        }
        // Counts events with at least one hit, not the number of hits.
        if (hits > 0) Interlocked.Increment(ref _eventsMatched);
    }

    private long FoldedSnapshot()
    {
        return _pipeline?.EventsFolded ?? 0;
    }

    private Dictionary<string, long> EventsByKindSnapshot()
    {
        lock (_flowGate)
        {
            // A copy is returned so callers can enumerate it without holding the lock.
            return new Dictionary<string, long>(_eventsByKind, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// What reads the machine's state for a record's actions: the override a test supplies, or
    /// otherwise one built for this machine the first time it is needed.
    /// </summary>
    public IIncidentFacts IncidentFacts
    {
        // An override always wins; otherwise one instance is built on first read and reused.
        get => _factsOverride ?? (_facts ??= new MachineIncidentFacts(_containment));
        init => _factsOverride = value;
    }

    /// <summary>
    /// Returns a copy with derived fields filled in; the record passed in and the journal are left
    /// unchanged.
    /// </summary>
    public DetectionRecord ForDisplay(DetectionRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        IReadOnlyList<OfferedAction> actions;
        string processNote;
        try
        {
            // The third ability is explaining: it needs a stored window and a model that is loaded
            // or still loading.
            var abilities = new EngineAbilities(
                _response is not null,
                _containment is not null,
                (_windows?.Has(record.Id) ?? false) && (_core is not null || _modelState == "loading"),
                _released is not null);
            var display = IncidentActions.Decide(record, IncidentFacts, abilities, GoneSeen(record));
            actions = display.Actions;
            processNote = display.ProcessNote;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            _logger.LogWarning(ex, "Detection {Id}: its actions could not be decided; only Dismiss is offered.", record.Id);
            // A record that is already dismissed is offered nothing.
            if (!record.Dismissed)
                actions = [new OfferedAction("dismiss", "Dismiss", "Take this incident off the active list. Nothing on the machine changes and the record is kept.", true)];
            else
                actions = [];
            processNote = record.SubjectPid is int pid
                ? $"What process {pid} is doing now could not be read ({ex.Message}), so no process action is offered."
                : "";
        }
        return record with
        {
            InvolvedFiles = IncidentActions.InvolvedFiles(record),
            Actions = actions,
            ProcessNote = processNote,
        };
    }

    /// <summary>
    /// When the record's process was first seen to be gone, or null while it is still running
    /// or the record does not identify one.
    /// </summary>
    private DateTimeOffset? GoneSeen(DetectionRecord record)
    {
        // Without a pid, a path and a start time the process cannot be identified, so it is never
        // reported gone.
        if (record.SubjectPid is not int pid
            || string.IsNullOrWhiteSpace(record.SubjectPath)
            || record.SubjectStarted is null)
            return null;
        // Once seen gone the time is cached, so it does not move forward on later refreshes.
        if (_goneSeen.TryGetValue(record.Id, out var seen)) return seen;
        if (ProcessIdentity.StillIs(pid, record.SubjectPath, record.SubjectStarted, out _)) return null;
        // The cache is cleared wholesale past 5000 entries; records still gone then get a new,
        // later time.
        if (_goneSeen.Count > 5000) _goneSeen.Clear();
        // GetOrAdd keeps the first time if two callers race.
        return _goneSeen.GetOrAdd(record.Id, DateTimeOffset.Now);
    }

    /// <summary>
    /// Raised when the actions offered on a record change, carrying the re-derived record.
    /// </summary>
    public event Action<DetectionRecord>? DisplayChanged;

    public int OfferedActionsRemembered => _shownActions.Count;

    public int RefreshOfferedActions(bool force = false)
    {
        var now = DateTimeOffset.UtcNow;
        // Calls within ActionsRefreshEvery of the last refresh return 0 unless forced.
        if (!force && now - _actionsRefreshedAt < ActionsRefreshEvery) return 0;
        _actionsRefreshedAt = now;

        var changed = 0;
        var current = new HashSet<string>(StringComparer.Ordinal);
        // Only the 200 most recent undismissed records are checked on each pass.
        foreach (var record in Journal.Snapshot().Where(r => !r.Dismissed).TakeLast(200))
        {
            current.Add(record.Id);
            var shown = ForDisplay(record);
            // Encodes each action's kind and whether it is enabled, plus the note, such as
            // "dismiss+|kill-#note", so any change in either shows up.
            var signature = string.Join("|", shown.Actions.Select(a => a.Kind + (a.Enabled ? "+" : "-"))) + "#" + shown.ProcessNote;
            // The first sighting of a record stores its signature without raising an event.
            if (_shownActions.TryGetValue(record.Id, out var before) && before != signature)
            {
                changed++;
                DisplayChanged?.Invoke(shown);
            }
            _shownActions[record.Id] = signature;
        }
        // Records no longer in the checked set are forgotten; if they return they count as first
        // sightings.
        foreach (var id in _shownActions.Keys)
        {
            if (!current.Contains(id)) _shownActions.TryRemove(id, out _);
        }
        return changed;
    }

    public static DateTimeOffset? SubjectStartedFrom(ReasoningWindow window, int? pid, string subjectPath)
    {
        if (pid is not int id) return null;
        // A live process that still matches the path gives its real start time; otherwise the
        // window's own start event is used.
        if (!string.IsNullOrWhiteSpace(subjectPath)
            && ProcessIdentity.StillIs(id, subjectPath, null, out _)
            && ProcessIdentity.StartedAt(id) is DateTimeOffset started)
            return started;
        return StartEventTime(window, id);
    }

    private static DateTimeOffset? StartEventTime(ReasoningWindow window, int pid)
    {
        // TStart is parsed culture-independently, and a time without an offset is read as UTC; an
        // unparseable start gives null.
        if (!DateTimeOffset.TryParse(window.TStart, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var windowStart))
            return null;
        var start = window.Events.FirstOrDefault(e =>
            e.Pid == pid && e.Process is { Op: "start" or "create" or null });
        if (start is null) return null;
        // Event times are relative to the window start, so a TRelMs of 1500 gives a time 1.5
        // seconds after it.
        return windowStart.AddMilliseconds(start.TRelMs);
    }
}
