using System.Collections.Concurrent;
using GalvaLia.AICore;
using GalvaLia.Detection.ClamAV;
using GalvaLia.Detection.Llm;
using GalvaLia.Detection.Reasoning;
using GalvaLia.Detection.Sigma;
using GalvaLia.Detection.Yara;
using GalvaLia.Engine.Contract;
using GalvaLia.Response;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Engine;

public sealed partial class EngineHost : IDisposable
{
    /// <summary>A scan's own last verdict with one thing resolved since: the scanner behind it has now
    /// examined and cleared <paramref name="path"/>, while <paramref name="without"/> was the one that
    /// could not be run, so the verdict's detections are unchanged and only what the scan could not look
    /// at is. Any other case returns <see langword="null"/> and keeps the verdict it has.</summary>
    public static EngineCommandResult? Rescanned(
        EngineCommandResult last,
        string path,
        EngineCommandResult rescan,
        string without,
        string caller)
    {
        ArgumentNullException.ThrowIfNull(last);
        ArgumentNullException.ThrowIfNull(rescan);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Only a complete rescan that reached a verdict can settle the file; a failed, partial or
        // cancelled rescan leaves the earlier verdict alone.
        if (rescan.Outcome is not ("clean" or "found") || rescan.Unexamined > 0)
        {
            return null;
        }

        // Paths are compared after full-path normalisation and without regard to case, so a
        // relative or differently cased form of the same file still matches.
        var unexamined = last.UnexaminedFiles.Where(u => !SamePath(u.Path, path)).ToList();
        // Nothing was removed, meaning the rescanned path was not among the unexamined files, so
        // there is nothing to fold in.
        if (unexamined.Count == last.UnexaminedFiles.Count)
        {
            return null;
        }

        // The other scanner can report the very same finding again; report the one only the second found.
        var extra = rescan.Findings
            .Where(f => !last.Findings.Any(k => SamePath(k.Path, f.Path) && k.Signature == f.Signature))
            .ToList();
        // Any name other than ClamAV or YARA, matched without regard to case, is reported as both
        // scanners together.
        var tool = without.Equals("ClamAV", StringComparison.OrdinalIgnoreCase) ? "YARA alone"
            : without.Equals("YARA", StringComparison.OrdinalIgnoreCase) ? "ClamAV alone"
            : "ClamAV and YARA";

        var merged = last with
        {
            UnexaminedFiles = unexamined,
            Unexamined = Math.Max(0, last.Unexamined - (last.UnexaminedFiles.Count - unexamined.Count)),
            UnexaminedFileCount = Math.Max(0, last.UnexaminedFileCount - 1),
            Findings = [.. last.Findings, .. extra],
            Detections = last.Detections + extra.Count,
            Detail = last.Detail +
                $" Since then {caller} rescanned {path} with {tool}: " +
                (rescan.Detections > 0
                    ? $"{rescan.Detections} detection(s), recorded and acted on."
                    : "clean."),
        };
        // An earlier verdict other than found, clean, or incomplete with files still unexamined
        // keeps its outcome; otherwise it is recomputed. Unexamined files win over detections, so
        // one leftover file still reads "incomplete" even with hits.
        return last.Outcome is "found" or "clean" || (last.Outcome == "incomplete" && last.Unexamined > 0)
            ? merged with { Outcome = merged.Unexamined > 0 ? "incomplete" : merged.Detections > 0 ? "found" : "clean" }
            : merged;
    }

    /// <summary>Whether two scanned-file paths are the same file.</summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Stop the running folder scan; what it found so far stays recorded and acted on.</summary>
    private EngineCommandResult CancelScan(string caller)
    {
        RunningScan? run;
        using (_scanStateGate.EnterScope())
        {
            run = _runningScan;
            // The first caller to cancel is kept; a second cancel while stopping does not
            // overwrite who did it.
            if (run != null && run.CancelledBy == null)
            {
                run.CancelledBy = caller;
            }
        }
        if (run == null)
        {
            return Refuse("not_running", "no scan is running.");
        }
        // The token source may already be disposed if the scan finished between reading it and
        // cancelling.
        try { run.Cancel.Cancel(); } catch (ObjectDisposedException) { }
        TickScan(run);
        return new EngineCommandResult
        {
            Ok = true,
            Outcome = "cancelling",
            Detail = "the scan of " + run.Path + " is stopping; what it found so far stays recorded and acted on.",
        };
    }

    /// <summary>What a scan that was abandoned or cancelled before it finished actually did.</summary>
    private EngineCommandResult Unfinished(RunningScan run)
    {
        var progress = run.Progress;
        var candidates = progress.Total;
        var listed = progress.Listed;
        // Total stays negative until listing has finished; until then the count listed so far
        // stands in as the expected number.
        var expected = candidates < 0 ? listed : candidates;
        // Clamped so a done count that runs ahead of the expected count never reports a negative
        // number unreached.
        var unreached = Math.Max(0L, expected - progress.Done);
        var cancelledBy = run.CancelledBy;
        // No one recorded a cancel, so the scan ended because the engine stopped rather than by
        // request.
        var abandoned = cancelledBy is null;
        var during = !progress.ListingStarted
            ? " before it had begun listing the folder"
            : candidates < 0
                ? " while still listing the folder"
                : "";
        var verdict = abandoned ? $"Scan of {run.Path} ABANDONED because the engine stopped" : $"Scan of {run.Path} CANCELLED by {cancelledBy}";
        return new EngineCommandResult
        {
            Ok = false,
            Outcome = abandoned ? "abandoned" : "cancelled",
            Detail = candidates < 0
                ? $"{verdict}{during}, so no file in it was examined ({listed:N0} found so far). " +
                  "Every file in that folder is unknown, not clean."
                : $"{verdict} after {progress.Done:N0} of {candidates:N0} file(s). {progress.Hits:N0} " +
                  $"hit(s) found before then were recorded and acted on. The {unreached:N0} file(s) not " +
                  $"reached are unknown, not clean.",
            Scanned = progress.Done,
            Detections = (int)Math.Min(int.MaxValue, progress.Hits),
            Unexamined = unreached,
        };
    }

    /// <summary>Give up on the scan if it is still one nobody will ever ask about again, and put the
    /// reason where the operator can see it even when the app was not open at the time.</summary>
    private void AbandonRunningScan(string why)
    {
        RunningScan? run;
        using (_scanStateGate.EnterScope()) { run = _runningScan; }
        // Skipped when a caller cancelled the scan, since that is recorded as a cancel. The
        // exchange lets only the first abandon through, so the report and audit entry are written
        // once.
        if (run is null || run.CancelledBy is not null || Interlocked.Exchange(ref run.Abandoned, 1) != 0)
        {
            return;
        }
        var report = Unfinished(run);
        _logger.LogWarning("On-demand scan abandoned ({Why}): {Detail}", why, report.Detail);
        // Only I/O and permission failures of the audit are swallowed, so the scan is still
        // cancelled; other exceptions propagate.
        try
        {
            _audit?.Record("scan_abandoned", ResponseActor.Operator, run.Path, "abandoned",
                $"{why}. Requested by {run.Caller}. {report.Detail}", "", "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not record the abandoned scan in the audit.");
        }
        // Cancelled after the report is taken, so the recorded progress is what the scan had
        // reached when it was given up.
        try { run.Cancel.Cancel(); } catch (ObjectDisposedException) { }
    }

    // The inference tiers, visible while they work: what runs now, each queue with its order, and the
    // live progress. Reasoning-off and between-reads states are first-class, never blank.

    /// <summary>Fires when the live picture changed, with a fresh snapshot.</summary>
    public event Action<ReasoningLive>? ReasoningChanged;

    /// <summary>What is running now and what is next: each tier's queue and the live progress.
    /// Safe to call with reasoning off: it says so.</summary>
    public ReasoningLive ReasoningSnapshot() => _live?.Snapshot() ?? new ReasoningLive { At = DateTimeOffset.Now };

    internal TriageCore? TriageCoreForTest => _triageCore;

    /// <summary>Builds the live tracker; the titles let the thread bars say something worth reading.</summary>
    private void StartLiveTracker()
    {
        _live = new ReasoningLiveTracker(Describe, _inferenceGate);
        _live.Changed += live => ReasoningChanged?.Invoke(live);
        _live.SetPolicy(PolicyText());
        _live.SetTier(ReasoningTier.Triage, _triageModel, _triageState, _triageDetail);
        _live.SetTier(ReasoningTier.Deep, "", _modelState, _modelDetail);
        _live.SetQueues(TriageQueueView, DeepQueueView);
    }

    private string PolicyText() => _options.DeepOnlyWhenEscalated
        ? "Every behavioural incident gets a first read from the triage tier; the deep tier explains the ones the router escalates."
        : "Every behavioural incident gets a first read from the triage tier and a full explanation from the deep tier; the router orders the deep queue within each severity, most urgent first.";

    private (string Title, string Severity) Describe(string id)
    {
        var record = Find(id);
        return record == null ? ("", "") : (record.Hits.FirstOrDefault()?.RuleName ?? "", record.Severity);
    }

    private IReadOnlyList<ReasoningQueueEntry> TriageQueueView() =>
        _triageCore?.Queue.Select(id => Entry(id, 0, false)).ToList() ?? [];

    private IReadOnlyList<ReasoningQueueEntry> DeepQueueView() =>
        _core?.Queue.Select(q => Entry(q.WindowId, q.Rank, q.Requested)).ToList() ?? [];

    private ReasoningQueueEntry Entry(string id, int rank, bool requested)
    {
        var (title, severity) = Describe(id);
        return new ReasoningQueueEntry { Id = id, Title = title, Severity = severity, Rank = rank, Requested = requested };
    }

    private void SetTriage(string state, string detail)
    {
        _triageState = state;
        _triageDetail = detail;
        _live?.SetTier(ReasoningTier.Triage, _triageModel, state, detail);
        Raise();
    }

    private SubsystemState TriageSubsystem() => new("Triage model", _triageState, _triageDetail);

    private void StartTriage(ITriageReasoner triager, string model)
    {
        _triager = triager;
        _triageModel = model;
        // With triage unavailable, no triage core is built, and SubmitForReasoning then hands
        // every window straight on with a "no first read" detail.
        if (!triager.IsAvailable)
        {
            SetTriage("off", $"{model} reported that it is not available; every behavioural incident is still explained by the deep tier");
            return;
        }
        // The triager streams progress; forward it to the live page and nothing else, so a long read
        // shows motion without the journal being told about every token.
        if (triager is IReasoningProgressSource progressSource)
        {
            progressSource.Progress += progress => _live?.OnProgress(progress);
        }
        _triageCore = new TriageCore(triager, EarlyCapacity);
        _triageCore.Completed += OnTriaged;
        SetTriage("live", $"{model}, a first read of every behavioural incident in seconds; " +
            $"goes before a running deep explanation and reads on all {_inferenceGate!.Budget} reasoning threads");
        _logger.LogInformation("Triage model loaded: {Model}", model);
    }

    /// <summary>An incident the runner may explain, handed to the triage tier first. On a record that
    /// was already read, the stored read is kept and the triage model is not asked again.</summary>
    private void SubmitForReasoning(ReasoningCore core, ReasoningCandidate candidate)
    {
        var record = Find(candidate.Window.WindowId);
        var renderedWindow = candidate.Prompt;          // the exact text the triage tier reads, kept in the journal
        var card = TriageCard.Build(new TriageCardInput(
            renderedWindow, CardDetections(candidate, record),
            candidate.PresentedSeverity ?? Detection.Abstractions.DetectionSeverity.Informational,
            RenamedImage: record?.RenamedImage is { Length: > 0 } image ? image : null,
            RenamedAs: record?.RenamedAs is { Length: > 0 } name ? name : null,
            OwnInstallFolder: OwnInstallFolder()));
        // Read once already: keep that read, and hand the window on as before. Unreadable stored text is read again.
        if (record is { TriageState: "read" } done
            && done.TriageSummary.Length > 0
            && TriageResult.TryParseWire(done.TriageAssessment, out var kept))
        {
            _logger.LogInformation("Triage {Id}: first read kept from before the restart ({Assessment}); the triage model was not asked again.", candidate.Window.WindowId, done.TriageAssessment);
            // Tagged with KeptReadDetail so OnTriaged does not log it as a fresh read.
            OnTriaged(new TriagedWindow(candidate, card,
                new TriageOutcome(new TriageResult(done.TriageSummary, kept, ""), "",
                    TimeSpan.FromSeconds(done.TriageSeconds), TimeSpan.Zero, 0, default), KeptReadDetail));
            return;
        }
        if (_triageCore is not { IsAvailable: true } triage)
        {
            OnTriaged(new TriagedWindow(candidate, card, null, $"no first read: the triage model is {_triageState} ({_triageDetail})"));
            return;
        }
        // Shown as waiting from now, so the page never reports a queue that does not include the window it just accepted.
        Journal.Revise(candidate.Window.WindowId, r => r with { TriageState = "pending", TriageFacts = card.Facts });
        triage.Submit(candidate, card);
    }

    /// <summary>The detections to describe. Only when every detection was restored from the journal
    /// are the record's hits turned back into results.</summary>
    private static IReadOnlyList<GalvaLia.Detection.Abstractions.DetectionResult> CardDetections(
        ReasoningCandidate candidate, DetectionRecord? record) =>
        record != null && !candidate.Detections.Any(d => d.DetectorName != "restored")
            ? record.Hits.Select(h => new GalvaLia.Detection.Abstractions.DetectionResult(
                h.Detector, h.RuleName, h.RuleName, h.Author,
                Enum.TryParse<GalvaLia.Detection.Abstractions.DetectionSeverity>(h.Severity, true, out var severity) ? severity : Detection.Abstractions.DetectionSeverity.Informational,
                "", h.Techniques, new Dictionary<string, string>(), Array.Empty<string>(), false)).ToList()
            : candidate.Detections;

    /// <summary>Where GalvaLia is installed, from its own process.</summary>
    private static string OwnInstallFolder() =>
        Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));

    /// <summary>One first read, in: record it, decide what the router would have done, and hand the window
    /// to the deep tier. The card is recorded too, so the page can show what the model was shown.</summary>
    private void OnTriaged(TriagedWindow triaged)
    {
        var candidate = triaged.Candidate;
        var windowId = candidate.Window.WindowId;
        // Checked before any journal write, so a withdrawn incident is not recreated by a late
        // first read.
        if (IsWithdrawn(windowId))
        {
            return;   // the operator deleted this incident while its explanation was running: it must not return
        }
        var record = Find(windowId);
        var result = triaged.Result;
        var decision = ReasoningRouter.Route(new RouteInput(
            candidate.PresentedSeverity ?? Detection.Abstractions.DetectionSeverity.Informational,
            CardDetections(candidate, record), record?.BehaviourScore, record?.NoveltyScore,
            result, ownFolderFault: triaged.Card.Facts.Any(f => f.StartsWith("These are GalvaLia's own processes", StringComparison.Ordinal)), aiCoreUnavailable: false));
        // "unusable" means the model ran but gave no usable result; "skipped" means it never ran.
        var state = result != null ? "read" : triaged.Outcome != null ? "unusable" : "skipped";
        Journal.Revise(windowId, r => r with
        {
            TriageState = state,
            TriageSummary = result?.Summary ?? "",
            TriageAssessment = result == null ? "" : TriageResult.WireName(result!.Assessment),
            TriageDetail = triaged.Detail,
            TriageSeconds = triaged.Outcome?.Elapsed.TotalSeconds ?? 0,
            TriageFacts = triaged.Card.Facts,
            RouteRank = decision.Rank,
            RouteEscalated = decision.Escalated,
            RouteReasons = decision.Reasons,
            TierDisagreement = decision.Disagreement,
        });
        _live?.OnRouted(new ReasoningRouteEntry
        {
            Id = windowId,
            Title = record?.Hits.FirstOrDefault()?.RuleName ?? "",
            Severity = record?.Severity ?? "",
            At = DateTimeOffset.Now,
            TriageSummary = result?.Summary ?? "",
            TriageAssessment = result == null ? "" : TriageResult.WireName(result!.Assessment),
            TriageDetail = triaged.Detail,
            TriageSeconds = triaged.Outcome?.Elapsed.TotalSeconds ?? 0,
            Rank = decision.Rank, Escalated = decision.Escalated, Reasons = decision.Reasons,
            Disagreement = decision.Disagreement, Behaviour = record?.BehaviourScore, Novelty = record?.NoveltyScore,
            Detectors = record?.Hits.Select(h => h.Detector).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? [],
        });
        if (result != null && triaged.Detail != KeptReadDetail)
        {
            _logger.LogInformation("Triage {Id}: {Assessment} in {Seconds:F1}s (waited {Wait:F1}s for the turn), rank {Rank}{Escalated}: {Summary}",
                windowId, TriageResult.WireName(result.Assessment), triaged.Outcome!.Elapsed.TotalSeconds,
                triaged.Outcome.TurnWait.TotalSeconds, decision.Rank, decision.Escalated ? " (escalated)" : "", result.Summary);
        }
        var deep = _core;
        if (deep == null)
        {
            return;   // reasoning is off: the first read is the whole of the reasoning
        }
        // When not escalated, the incident is marked final and never reaches the deep queue.
        if (_options.DeepOnlyWhenEscalated && !decision.Escalated)
        {
            // Only escalated incidents get a deep read: the first read stands as the incident's explanation,
            // stated as final rather than left looking merely unfinished.
            Journal.Revise(windowId, r => r with
            {
                State = ExplanationState.NotEscalated,
                StateDetail = "the router did not escalate this incident, so the first read stands as its explanation",
            });
            Raise();
            return;
        }
        SubmitCounted(deep, candidate, decision.Rank);
        Raise();
    }

    private void DisposeTriage()
    {
        // The core is disposed before the triager it drives, and the tracker last, since both
        // cores may still report into it.
        _triageCore?.Dispose();
        _triager?.Dispose();
        _live?.Dispose();
    }

    /// <summary>The compiled YARA rules, once the load has finished, for on-demand scanning.
    /// <see langword="null"/> while YARA is off or still compiling.</summary>
    public YaraScanner? Yara => _yara;

    private string YaraRuleFile => _options.YaraRuleFile ?? Path.Combine(_options.ContentRoot, "yara-rules", "aegis-yara-core.yar");

    /// <summary>Compile the YARA-X rules in the background.</summary>
    private void StartYara()
    {
        if (!_options.EnableYara)
        {
            SetYara("off", "YARA disabled by configuration");
            return;
        }
        SetYara("loading", $"compiling {YaraRuleFile}");
        // Compilation runs off the calling thread; Yara stays null until LoadYara finishes.
        _yaraLoad = Task.Run(LoadYara);
    }
}
