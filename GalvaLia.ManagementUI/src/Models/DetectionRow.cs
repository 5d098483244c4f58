/*
 * Turns one engine detection record into the text, brushes and visibilities a WinUI row template
 * binds to, alongside display state the window sets on the row. ApplyRecord swaps in a new record,
 * maps its state to a phase, marks the engine reachable and rebuilds the cached action buttons
 * before announcing the change. Every other setter goes through Set, which ignores equal values
 * and rebuilds buttons only when asked. All shown properties are computed on each read from the
 * record and the fields, so one empty-named PropertyChanged makes bindings reread everything.
 * Queue figures are pushed in from outside and folded into the pending text through
 * ExpectedSeconds.
 */
using System.ComponentModel;
using GalvaLia.Engine.Contract;
using GalvaLia.ManagementUI.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// One detection as the window shows it: the engine's record, read through in words, plus what the window itself
/// keeps about the row (filtering, grouping, folding, the queue figures and an action in flight). A changed record
/// is applied in place, and every change raises PropertyChanged for the whole row.
/// </summary>
public sealed class DetectionRow : INotifyPropertyChanged
{
    /// <summary>
    /// Starts as an empty record so every property can be read before the first ApplyRecord.
    /// </summary>
    private DetectionRecord _record = new();
    /// <summary>
    /// Cached from the record's state by ApplyRecord and not recomputed elsewhere.
    /// </summary>
    private ExplanationPhase _phase;
    /// <summary>
    /// Cached lists that bindings read; only RebuildButtons replaces them.
    /// </summary>
    private IReadOnlyList<IncidentButton> _fileButtons = [], _processButtons = [], _recordButtons = [];
    private bool _hiddenByFilter, _hiddenBySearch, _hiddenByGroup, _isGroupMember, _groupOpen, _striped;
    private bool _isExpanded, _busy, _engineOffline;
    private IReadOnlyList<string> _groupMemberIds = [];
    /// <summary>
    /// Null means no flood, which collapses the flood note and empties its text.
    /// </summary>
    private BurstFlood? _flood;
    private string _actionStatus = "";
    /// <summary>
    /// Queue figures are written from outside on each tick; the row only formats them.
    /// </summary>
    private TimeSpan _waiting;
    private double _typicalSeconds, _aheadSeconds;
    private IReadOnlyList<TimingSample> _timings = [];
    private int _queuePosition;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A null record throws ArgumentNullException from ApplyRecord, so no half-built row is
    /// returned.
    /// </summary>
    public static DetectionRow FromRecord(DetectionRecord record)
    {
        var row = new DetectionRow();
        row.ApplyRecord(record);
        return row;
    }

    /// <summary>Takes the engine's latest word on this detection. A record from the engine means it is reachable.</summary>
    public void ApplyRecord(DetectionRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        _record = record;
        _phase = PhaseOf(record.State);
        // A fresh record proves the engine answered, so the offline flag is cleared before the
        // buttons are rebuilt and they come back enabled unless the row is busy.
        _engineOffline = false;
        // Runs before Changed so the new button lists are already in place when bindings reread.
        RebuildButtons();
        Changed();
    }

    // Every property is derived from the record and the row's state, so one event with no name says "all of it".
    private void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    /// <summary>
    /// Equality uses the default comparer, so for the list fields it is reference equality: a new
    /// list with the same items still raises a change.
    /// </summary>
    private void Set<T>(ref T field, T value, bool buttons = false)
    {
        // Skipping an unchanged value avoids a full-row refresh and a needless button rebuild.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        field = value;
        if (buttons)
        {
            RebuildButtons();
        }
        Changed();
    }

    /// <summary>
    /// Any state not named here, including every in-progress state, becomes Pending.
    /// </summary>
    private static ExplanationPhase PhaseOf(ExplanationState state) => state switch
    {
        ExplanationState.Explained => ExplanationPhase.Explained,
        ExplanationState.NotEscalated => ExplanationPhase.NotEscalated,
        ExplanationState.NotObserved => ExplanationPhase.NotObserved,
        ExplanationState.Unavailable => ExplanationPhase.Unavailable,
        ExplanationState.Failed => ExplanationPhase.Failed,
        ExplanationState.Dropped => ExplanationPhase.Dropped,
        _ => ExplanationPhase.Pending,
    };

    // ----- identity -----

    public string Id => _record.Id;
    public DateTimeOffset Observed => _record.Observed;
    /// <summary>
    /// Shown in local time with a fixed 24-hour pattern.
    /// </summary>
    public string TimeText => Observed.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>Every rule that matched, the deciding one first.</summary>
    public IReadOnlyList<RuleHit> AllDetections => _record.Hits ?? [];
    /// <summary>
    /// Null when the record has no hits; RuleName then falls back to "detection" plus the id.
    /// </summary>
    private RuleHit? Lead => DetectorName.Deciding(_record);

    public string RuleName => Lead?.RuleName ?? "detection " + Id;
    /// <summary>
    /// Three hits with lead "R" give "R (and 2 more rule(s))".
    /// </summary>
    public string TitledRule => AllDetections.Count > 1 ? $"{RuleName} (and {AllDetections.Count - 1} more rule(s))" : RuleName;
    /// <summary>
    /// With no hits the engine reads "Sigma"; names are deduplicated after display mapping, so two
    /// hits from one detector show it once.
    /// </summary>
    public string Engine => string.Join(" + ", AllDetections.Select(h => DetectorName.Display(h.Detector)).DefaultIfEmpty("Sigma").Distinct());
    public string EngineTip => $"Detected by {Engine}" + (Lead is { } lead ? $": {DetectorName.Display(lead.Detector)} rule {lead.RuleName}" : "");
    /// <summary>
    /// Techniques are merged across hits without regard to case; a hit with no techniques adds
    /// none.
    /// </summary>
    public string Technique => string.Join(", ", AllDetections.SelectMany(h => h.Techniques ?? []).Distinct(StringComparer.OrdinalIgnoreCase));
    public string AuthorLine
    {
        get
        {
            // Blank authors are dropped and duplicates removed with case-sensitive comparison.
            var authors = AllDetections.Select(h => h.Author).Where(a => !string.IsNullOrWhiteSpace(a)).Distinct().ToList();
            return authors.Count == 0 ? "rule author not recorded" : (authors.Count == 1 ? "Rule by " : "Rules by ") + string.Join(", ", authors);
        }
    }

    /// <summary>
    /// Parsed without regard to case; text that names no member becomes Unknown.
    /// </summary>
    public Severity Severity => Enum.TryParse(_record.Severity, ignoreCase: true, out Severity s) ? s : Severity.Unknown;
    /// <summary>
    /// An unparsed but non-empty severity is shown as written; only an empty one reads "Unknown".
    /// </summary>
    public string SeverityLabel => Severity == Severity.Unknown ? (_record.Severity.Length > 0 ? _record.Severity : "Unknown") : Severity.ToString();
    public Brush SeverityBrush => Palette.Text(Severity);
    public Brush SeverityBgBrush => Palette.Background(Severity);

    // ----- subject -----

    public string RootImage => _record.RootImage;
    public string RenamedImage => _record.RenamedImage;
    public string RenamedAs => _record.RenamedAs;
    /// <summary>
    /// Renaming is judged only by RenamedImage being non-empty; RenamedAs may still be empty.
    /// </summary>
    public bool IsRenamed => RenamedImage.Length > 0;
    public Visibility ShowRenamed => IsRenamed ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Two wordings: one when the true identity is known, one when it is not.
    /// </summary>
    public string RenamedNote => RenamedAs.Length > 0
        ? $"{RenamedImage} is really {RenamedAs}: its name and its identity do not match, and the engine went by its identity."
        : $"{RenamedImage} does not carry the name it was started under; the engine went by its identity.";
    public string SubjectPath => _record.SubjectPath;
    public string SubLine
    {
        get
        {
            // The subject is picked in order: renamed image, subject path, root image, then a
            // placeholder.
            string subject = IsRenamed ? $"{RenamedImage} (really {RenamedAs})"
                : SubjectPath.Length > 0 ? SubjectPath : RootImage.Length > 0 ? RootImage : "no process image";
            // Repeats counts sightings after the first, so Repeats 2 reads "seen 3 times".
            return _record.Repeats > 0
                ? $"{subject} - seen {_record.Repeats + 1} times" + (_record.LastSeen is { } last ? $", last at {last.ToLocalTime():HH:mm:ss}" : "")
                : subject;
        }
    }

    /// <summary>
    /// Built even with no files; ShowInvolvedFiles keeps the empty line hidden.
    /// </summary>
    public string InvolvedFilesText => "Files the explanation names: " + string.Join(", ", _record.InvolvedFiles ?? []);
    public Visibility ShowInvolvedFiles => (_record.InvolvedFiles?.Count ?? 0) > 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ShowAllRules => AllDetections.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Each hit adds one line, led by a line break, with detector, severity and author when
    /// present.
    /// </summary>
    public string AllRulesText => "Every rule that matched:" + string.Concat(AllDetections.Select(h =>
        $"{Environment.NewLine}{h.RuleName} ({DetectorName.Display(h.Detector)}, {h.Severity}{(string.IsNullOrWhiteSpace(h.Author) ? "" : ", by " + h.Author)})"));

    public Visibility ShowDegraded => AllDetections.Any(h => h.IsDegraded) ? Visibility.Visible : Visibility.Collapsed;
    public string DegradationReason => string.Join(" ", AllDetections.Where(h => h.IsDegraded)
        .Select(h => $"{h.RuleName} matched with reduced evidence: {h.DegradationReason}"));

    public Visibility ShowIncomplete => _record.IsIncomplete ? Visibility.Visible : Visibility.Collapsed;
    public string CompletenessNote => string.IsNullOrEmpty(_record.MissingEvidence)
        ? "The evidence is incomplete: a source that should have reported did not."
        : $"The evidence is incomplete: {_record.MissingEvidence} did not report.";

    // ----- response -----

    public string QuarantineId => _record.QuarantineId;
    public string SuspensionId => _record.SuspensionId;

    /// <summary>A file this detection named was put out of reach: quarantined or deleted.</summary>
    public bool FileStopped => _record.ResponseOutcome is "quarantined" or "deleted" && !_record.QuarantineReleased;

    /// <summary>
    /// An empty outcome yields no part. A released quarantine reads as restored whatever the
    /// outcome; otherwise "access_denied" becomes "not quarantined: access denied" with a negative
    /// tone, and unnamed outcomes only lose their underscores.
    /// </summary>
    private (string Words, ResponseTone Tone)? FilePart => _record.ResponseOutcome switch
    {
        "" => null,
        _ when _record.QuarantineReleased => ("file restored from quarantine", ResponseTone.Neutral),
        "quarantined" => ("file quarantined", ResponseTone.Positive),
        "deleted" => ("file deleted", ResponseTone.Positive),
        "restored" => ("file restored from quarantine", ResponseTone.Neutral),
        "offered" => ("response offered, not taken", ResponseTone.Neutral),
        "declined" => ("response declined", ResponseTone.Neutral),
        "no_target" => ("nothing to act on", ResponseTone.Neutral),
        "already_gone" => ("file already gone", ResponseTone.Neutral),
        "end" => ("process ended outside this window", ResponseTone.Positive),
        "resume" => ("process resumed outside this window", ResponseTone.Neutral),
        "locked" or "access_denied" or "failed" or "refused" => ("not quarantined: " + _record.ResponseOutcome.Replace('_', ' '), ResponseTone.Negative),
        var other => (other.Replace('_', ' '), ResponseTone.Neutral),
    };

    /// <summary>
    /// Mirrors FilePart: a released suspension wins over any outcome, and "refused" or "failed"
    /// keep their raw word after "process not contained: ".
    /// </summary>
    private (string Words, ResponseTone Tone)? ProcessPart => _record.ContainmentOutcome switch
    {
        "" => null,
        _ when _record.SuspensionReleased => ("process released", ResponseTone.Neutral),
        "suspended" or "already_suspended" => ("process suspended", ResponseTone.Positive),
        "ended" => ("process ended", ResponseTone.Positive),
        "stopped" => ("process closed", ResponseTone.Positive),
        "resumed" => ("process resumed", ResponseTone.Neutral),
        "already_gone" => ("process had already exited", ResponseTone.Neutral),
        "refused" or "failed" => ("process not contained: " + _record.ContainmentOutcome, ResponseTone.Negative),
        var other => (other.Replace('_', ' '), ResponseTone.Neutral),
    };

    /// <summary>
    /// The file part comes before the process part; absent parts are dropped, and both are
    /// recomputed on each read.
    /// </summary>
    private IEnumerable<(string Words, ResponseTone Tone)> ResponseParts =>
        new[] { FilePart, ProcessPart }.Where(p => p is not null).Select(p => p!.Value);

    /// <summary>What was done, in lower case words ("file quarantined; process suspended"), or empty.</summary>
    public string ResponseHeadline => string.Join("; ", ResponseParts.Select(p => p.Words));

    /// <summary>A failed attempt outweighs anything done; anything done outweighs nothing.</summary>
    public ResponseTone ResponseTone => ResponseParts.Any(p => p.Tone == ResponseTone.Negative) ? ResponseTone.Negative
        : ResponseParts.Any(p => p.Tone == ResponseTone.Positive) ? ResponseTone.Positive : ResponseTone.Neutral;

    /// <summary>
    /// Blank pieces are removed before joining; the policy note is added only when a file outcome
    /// exists and was automatic.
    /// </summary>
    public string ResponseDetail => string.Join(" ", new[]
    {
        _record.ResponseDetail, _record.ContainmentDetail,
        _record.ResponseOutcome.Length > 0 ? (_record.ResponseWasAutomatic ? "Done automatically, by policy." : "") : "",
    }.Where(s => s.Length > 0));
    /// <summary>
    /// The tone alone picks the glyph, with Neutral as the default arm.
    /// </summary>
    public string ResponseGlyph => ResponseTone switch { ResponseTone.Positive => "\uE73E", ResponseTone.Negative => "\uE783", _ => "\uE946" };
    /// <summary>
    /// The tone picks a theme resource key; Palette.Res resolves it.
    /// </summary>
    public Brush ResponseBrush => Palette.Res(ResponseTone switch { ResponseTone.Positive => "AegisSuccessBrush", ResponseTone.Negative => "AegisDangerBrush", _ => "AegisTextSecondaryBrush" });
    public Brush ResponseBgBrush => Palette.Res(ResponseTone switch { ResponseTone.Positive => "AegisSuccessBgBrush", ResponseTone.Negative => "AegisDangerBgBrush", _ => "AegisSurfaceBrush" });
    /// <summary>
    /// Always shown, so an empty headline still occupies the response area.
    /// </summary>
    public Visibility ShowResponse => Visibility.Visible;

    public string MemoryScan => _record.MemoryScan;
    public Visibility ShowMemoryScan => MemoryScan.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The ids a release needs: the quarantine record, the suspension and the pids it was made against.</summary>
    public string HandleText => string.Join("; ", new[]
    {
        QuarantineId.Length > 0 ? "quarantine record " + QuarantineId : "",
        SuspensionId.Length > 0 ? "suspension " + SuspensionId : "",
        _record.SubjectPid is int pid ? $"process id {pid}" : "",
        _record.SuspendedAtStartPid > 0 && _record.SuspendedAtStartPid != _record.SubjectPid ? $"suspended at start as {_record.SuspendedAtStartPid}" : "",
    }.Where(s => s.Length > 0));
    /// <summary>
    /// Collapsed when the record carries none of these ids.
    /// </summary>
    public Visibility ShowHandles => HandleText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public string ProcessNote => _record.ProcessNote;
    public Visibility ShowProcessNote => ProcessNote.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string ProcessCaption => _record.SubjectPid is int subject ? $"Process {subject}" : "Process";

    // ----- the engine's offered actions -----

    public IReadOnlyList<IncidentButton> FileButtons => _fileButtons;
    public IReadOnlyList<IncidentButton> ProcessButtons => _processButtons;
    public IReadOnlyList<IncidentButton> RecordButtons => _recordButtons;
    public Visibility ShowFileButtons => _fileButtons.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ShowProcessButtons => _processButtons.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ShowRecordButtons => _recordButtons.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    // The lists are built only when the offer or its availability changes, so a redraw keeps the same buttons.
    private void RebuildButtons()
    {
        // A record with no actions yields three empty lists, which collapses every button row.
        var offered = _record.Actions ?? [];
        // Buttons are enabled only while no action is in flight and the engine is reachable; both
        // setters rebuild on change.
        bool enabled = !_busy && !_engineOffline;
        // Each list takes the offered actions of its own kinds, and the row is passed so a button
        // can act on it.
        _fileButtons = IncidentButtons.Of(offered, IncidentButtons.FileKinds, enabled, this);
        _processButtons = IncidentButtons.Of(offered, IncidentButtons.ProcessKinds, enabled, this);
        _recordButtons = IncidentButtons.Of(offered, IncidentButtons.IncidentKinds, enabled, this);
    }

    /// <summary>An action sent for this row has not answered yet; its buttons wait.</summary>
    public bool Busy { get => _busy; set => Set(ref _busy, value, buttons: true); }

    /// <summary>The engine is away: the choices that go through it are not offered.</summary>
    public bool EngineOffline { get => _engineOffline; set => Set(ref _engineOffline, value, buttons: true); }

    /// <summary>
    /// Null is stored as empty, which hides the status line.
    /// </summary>
    public string ActionStatus { get => _actionStatus; set => Set(ref _actionStatus, value ?? ""); }
    public Visibility ShowActionStatus => _actionStatus.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    // ----- dismissal -----

    public bool Dismissed => _record.Dismissed;
    /// <summary>
    /// Reads like "Dismissed by X at &lt;date time&gt;; the record is kept.", leaving out parts the
    /// record lacks; empty when not dismissed.
    /// </summary>
    public string DismissedNote => !Dismissed ? ""
        : "Dismissed" + (string.IsNullOrEmpty(_record.DismissedBy) ? "" : " by " + _record.DismissedBy)
          + (_record.DismissedAt is { } at ? $" at {at.ToLocalTime():yyyy-MM-dd HH:mm}" : "") + "; the record is kept.";
    public Visibility ShowDismissedNote => Dismissed ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Dims the header of a dismissed row without hiding it.
    /// </summary>
    public double HeaderOpacity => Dismissed ? 0.55 : 1.0;

    // ----- the models -----

    public ExplanationPhase Phase => _phase;
    /// <summary>
    /// Pending with a start time means in the model now; Pending without one means still queued.
    /// </summary>
    public bool IsExplaining => _phase == ExplanationPhase.Pending && _record.ExplainingSince is not null;
    public string ModelVerdict => _record.ModelVerdict;
    public string ModelTechnique => _record.ModelTechnique;
    public string Storyline => _record.Storyline;
    public double InferenceSeconds => _record.InferenceSeconds;
    public string TriageState => _record.TriageState;

    /// <summary>
    /// The engine's own detail, when present, replaces the fallback wording; the default arm covers
    /// Dropped.
    /// </summary>
    public string PhaseDetail => _record.StateDetail.Length > 0 ? _record.StateDetail : _phase switch
    {
        ExplanationPhase.Pending => "waiting for its explanation",
        ExplanationPhase.Explained => "explained",
        ExplanationPhase.NotEscalated => "below the escalation threshold, so not sent to the model",
        ExplanationPhase.NotObserved => "suspended as it started, so the model had no behaviour to explain",
        ExplanationPhase.Unavailable => "not explained: no usable model is loaded",
        ExplanationPhase.Failed => "its explanation failed",
        _ => "dropped from the explanation queue by newer work",
    };
    /// <summary>
    /// A note is shown only for end states other than a normal explanation.
    /// </summary>
    public Visibility ShowPhaseNote => _phase is ExplanationPhase.Pending or ExplanationPhase.Explained ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Skipped-by-design phases get the neutral glyph; failures and drops get the warning glyph.
    /// </summary>
    public string PhaseGlyph => _phase is ExplanationPhase.NotEscalated or ExplanationPhase.NotObserved ? "\uE946" : "\uE783";
    public Brush PhaseBrush => Palette.Res(_phase is ExplanationPhase.NotEscalated or ExplanationPhase.NotObserved ? "AegisTextSecondaryBrush" : "AegisWarningBrush");

    /// <summary>
    /// Shown whenever a triage state exists, even when no summary came back.
    /// </summary>
    public Visibility ShowFirstRead => TriageState.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// With a summary this shows seconds, assessment and summary; without, the triage detail or,
    /// failing that, the bare state in parentheses.
    /// </summary>
    public string FirstReadText => _record.TriageSummary.Length > 0
        ? $"First read ({_record.TriageSeconds:F0}s): {AssessmentWords(_record.TriageAssessment)} - {_record.TriageSummary}"
        : "No first read" + (_record.TriageDetail.Length > 0 ? ": " + _record.TriageDetail : $" ({TriageState})");

    public Visibility ShowStoryline => _phase == ExplanationPhase.Explained && Storyline.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// A technique of "none" is left out; confidence uses P0, so 0.87 reads as 87 percent.
    /// </summary>
    public string ModelLine => $"The model's opinion: {ModelVerdict}"
        + (ModelTechnique.Length > 0 && ModelTechnique != "none" ? $" ({ModelTechnique})" : "")
        + $", confidence {_record.ModelConfidence:P0}, explained in {Duration(InferenceSeconds)}"
        + (_record.ModelEventsShown > 0 ? $" from {_record.ModelEventsShown} event(s)" : "") + ". It changes no verdict and no action.";

    /// <summary>How the first read and the deep explanation compare, once both exist; empty before.</summary>
    public string TierAgreement
    {
        get
        {
            // Empty until the deep explanation exists and both tiers gave a verdict; ShowAgree
            // keys on that emptiness.
            if (_phase != ExplanationPhase.Explained || _record.TriageAssessment.Length == 0 || ModelVerdict.Length == 0)
            {
                return "";
            }
            // Verdicts are compared by leaning, so "likely_benign" and "benign" agree.
            return Leaning(_record.TriageAssessment) == Leaning(ModelVerdict)
                ? "the two tiers agree"
                : "the deep tier overruled the first read";
        }
    }
    /// <summary>
    /// Built on every read; it is only shown when TierAgreement is non-empty.
    /// </summary>
    public string AgreeText => $"First read: {AssessmentWords(_record.TriageAssessment)}; explanation: {ModelVerdict} - {TierAgreement}";
    public Visibility ShowAgree => TierAgreement.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    // "likely_malicious" and "malicious" lean the same way, as do "likely_benign" and "benign".
    private static string Leaning(string verdict)
    {
        // " Likely_Malicious" is trimmed and lowered to "likely_malicious", then loses its prefix
        // to become "malicious".
        string v = verdict.Trim().ToLowerInvariant();
        return v.StartsWith("likely_", StringComparison.Ordinal) ? v["likely_".Length..] : v;
    }

    /// <summary>A triage assessment in words: "likely_malicious" reads "likely malicious".</summary>
    public static string AssessmentWords(string assessment) =>
        string.IsNullOrWhiteSpace(assessment) ? "no assessment" : assessment.Trim().Replace('_', ' ');

    /// <summary>"42s", "3m 05s", "1h 02m".</summary>
    public static string Duration(double seconds)
    {
        // Negatives clamp to zero; Math.Round rounds halves to even. 185 gives "3m 05s", and 3725
        // gives "1h 02m", dropping the seconds.
        var whole = (long)Math.Round(Math.Max(0, seconds));
        return whole < 60 ? $"{whole}s" : whole < 3600 ? $"{whole / 60}m {whole % 60:00}s" : $"{whole / 3600}h {whole % 3600 / 60:00}m";
    }

    // ----- the explanation queue (laid over pending rows each tick) -----

    public TimeSpan Waiting { get => _waiting; set => Set(ref _waiting, value); }
    /// <summary>
    /// Each queue setter raises only on change, so an unchanged tick does not refresh the row.
    /// </summary>
    public double TypicalSeconds { get => _typicalSeconds; set => Set(ref _typicalSeconds, value); }
    /// <summary>
    /// Null is stored as an empty list, which sends ExpectedSeconds to the typical time.
    /// </summary>
    public IReadOnlyList<TimingSample> Timings { get => _timings; set => Set(ref _timings, value ?? []); }
    public int QueuePosition { get => _queuePosition; set => Set(ref _queuePosition, value); }
    public double AheadSeconds { get => _aheadSeconds; set => Set(ref _aheadSeconds, value); }

    /// <summary>
    /// This row's own explanation time: its expected prompt at the measured seconds per token where both are
    /// known, otherwise the engine's typical time.
    /// </summary>
    public double ExpectedSeconds
    {
        get
        {
            // Each token count is widened to long before summing, so large totals do not overflow
            // an int.
            long tokens = _timings.Sum(t => (long)t.Tokens);
            double seconds = _timings.Sum(t => t.Seconds);
            // Samples of 1000 tokens in 20s and 3000 in 40s give 60/4000 = 0.015 s per token; a
            // 2000-token prompt then expects 30s. A zero anywhere falls back to the typical time,
            // which may itself be zero.
            return _record.ExpectedPromptTokens > 0 && tokens > 0 && seconds > 0
                ? _record.ExpectedPromptTokens * seconds / tokens
                : _typicalSeconds;
        }
    }

    public Visibility ShowPending => _phase == ExplanationPhase.Pending ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The null-forgiving read holds because IsExplaining already required ExplainingSince. Queued
    /// at position 3 with 120s ahead and 30s expected reads "about 2m 30s"; position zero gives the
    /// bare waiting line.
    /// </summary>
    public string PendingText => IsExplaining
        ? $"Being explained now, for {Duration((DateTimeOffset.Now - _record.ExplainingSince!.Value).TotalSeconds)}"
          + (ExpectedSeconds > 0 ? $"; it usually takes about {Duration(ExpectedSeconds)}." : ".")
        : _queuePosition > 0
            ? $"Waiting for its explanation: number {_queuePosition} in the queue, waiting {Duration(_waiting.TotalSeconds)} so far"
              + (ExpectedSeconds > 0 ? $"; expected in about {Duration(_aheadSeconds + ExpectedSeconds)}." : ".")
            : "Waiting for its explanation.";

    // ----- what the window keeps about the row -----

    public bool HiddenByFilter { get => _hiddenByFilter; set => Set(ref _hiddenByFilter, value); }
    public bool HiddenBySearch { get => _hiddenBySearch; set => Set(ref _hiddenBySearch, value); }
    public bool HiddenByGroup { get => _hiddenByGroup; set => Set(ref _hiddenByGroup, value); }
    /// <summary>
    /// Any one of the three reasons hides the row.
    /// </summary>
    public Visibility RowVisibility => _hiddenByFilter || _hiddenBySearch || _hiddenByGroup ? Visibility.Collapsed : Visibility.Visible;

    public bool Striped { get => _striped; set => Set(ref _striped, value); }
    /// <summary>
    /// Unstriped rows get a new transparent brush on each read.
    /// </summary>
    public Brush RowBackground => _striped ? Palette.Res("AegisSurfaceBrush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent);

    /// <summary>The severity stripe marks a row that stands for itself: open, and not folded into a group.</summary>
    public Visibility ShowAccent => !Dismissed && !_isGroupMember ? Visibility.Visible : Visibility.Collapsed;

    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }
    public Visibility ShowDetails => _isExpanded ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The glyph flips with the expansion state.
    /// </summary>
    public string ExpandGlyph => _isExpanded ? "\uE70E" : "\uE70D";
    public string ExpandTip => _isExpanded ? "Fold this incident" : "Show this incident's details and actions";

    public bool IsGroupMember { get => _isGroupMember; set => Set(ref _isGroupMember, value); }
    public IReadOnlyList<string> GroupMemberIds { get => _groupMemberIds; set => Set(ref _groupMemberIds, value ?? []); }
    /// <summary>
    /// Counts the other members only, so four ids make the toggle read "Show all 5".
    /// </summary>
    public int GroupMembers => _groupMemberIds.Count;
    public bool GroupOpen { get => _groupOpen; set => Set(ref _groupOpen, value); }
    public Visibility ShowGroup => GroupMembers > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string GroupText => BurstGrouping.GroupLine(GroupMembers);
    public string GroupToggleText => _groupOpen ? "Hide them" : $"Show all {GroupMembers + 1}";
    public string GroupToggleTip => _groupOpen
        ? "Fold the group back into this one row"
        : $"List every file of this group as its own row ({GroupMembers} more)";

    public BurstFlood? Flood { get => _flood; set => Set(ref _flood, value); }
    public Visibility ShowFlood => _flood is null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Empty when there is no flood, matching ShowFlood.
    /// </summary>
    public string FloodText => _flood is null ? "" : BurstGrouping.FloodText(_flood);

    /// <summary>The search box's match: the text appears in the row's rule, subject, severity, engine, response or id.</summary>
    public bool Matches(string search)
    {
        // A blank search keeps every row.
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }
        // Fields are joined with line breaks, so a match cannot straddle two fields unless the
        // search holds a line break.
        string text = string.Join("\n", RuleName, SubLine, RootImage, SubjectPath, SeverityLabel, Engine, Technique, AuthorLine, ResponseHeadline, Id);
        // The search is trimmed and compared ordinally without regard to case.
        return text.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
