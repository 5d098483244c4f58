using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using GalvaLia.Engine.Contract;
using GalvaLia.Engine.Ipc;
using GalvaLia.ManagementUI.Models;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;

namespace GalvaLia.ManagementUI.Services;

/// <summary>
/// The engine's picture, read from the running engine over its pipe.
///
/// One resilient session reads the protocol. Kind 0 is the whole picture,
/// sent on every connect, oldest first, so the panes rebuild in order.
/// Kind 1 is one detection, folded into its row. Kind 5 withdraws one.
/// Kind 6 lists forgotten files. Kind 2 is the engine's status. Kind 3
/// carries the model pane's live state and kind 4 the scan's progress.
/// ProtectionPage, ActivityPage and ReasoningPage subscribe to
/// PropertyChanged, which is raised once per message.
///
/// The dispatcher queue is captured in the constructor, and every message
/// is applied on it.
/// </summary>
public sealed class LiveDetectionService : IDisposable, INotifyPropertyChanged
{
    private const int ActivityLimit = 40;
    private const int RateWindow = 3;
    private const int RateHistoryLength = 60;
    /// <summary>
    /// How long after the pipe drops the window still calls the outage a restart rather than a
    /// stop. Past 20 seconds with no answer, and a service not reported pending, it reads as "Not
    /// protected".
    /// </summary>
    private static readonly TimeSpan RestartGrace = TimeSpan.FromSeconds(20);

    private readonly DispatcherQueue _ui;
    private readonly DispatcherQueueTimer _tick;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly EngineClient _client = new();
    /// <summary>
    /// Mirrors Detections by id. Every insert, trim and removal touches both, so the folding of
    /// kind 1 and the ghost sweep of kind 0 agree with what the list shows.
    /// </summary>
    private readonly Dictionary<string, DetectionRow> _byId = new();
    private DateTimeOffset _statusAt;
    private EngineStatus _status = new();
    private bool _connected;
    private bool _disposed;
    private double? _rate;
    private readonly List<long> _counts = new();
    private readonly List<double> _rates = new();
    private readonly DispatcherQueueTimer _serviceWatch;
    private EngineServiceStatus _service;
    /// <summary>
    /// Set each time the pipe drops. IsRestarting compares it against RestartGrace.
    /// </summary>
    private DateTimeOffset? _lostAt;
    /// <summary>
    /// The IsRestarting value last announced. WatchService raises only when the live value differs
    /// from it.
    /// </summary>
    private bool _restartingShown;
    /// <summary>
    /// False until Start. Presence changes before then must not start the tick on a service that
    /// has no reader yet.
    /// </summary>
    private bool _started;
    // What the protection summary calls a programme still starting up. Every page's summary prints
    // exactly this, so it is held constant: a copy drifting in one wording shows both messages at
    // once, which read as though the engine had contradicted itself.
    public const string WaitingNote = "waiting for full protection";
    private ReasoningLive _reasoning = new();
    private ScanLive _scan = new();
    private DateTimeOffset _lastStatusAt;

    /// <summary>The rows, newest first: one per detection, updated in place.</summary>
    public ObservableCollection<DetectionRow> Detections { get; } = new();

    /// <summary>Teaching notes: one per newly observed detection, dispatched rule,
    /// model phase, and operator dismissal, newest first.</summary>
    public ObservableCollection<ActivityItem> Activity { get; } = new();

    /// <summary>
    /// Both timers come from the captured queue, so their ticks run on the same thread as Apply.
    /// The counters and collections are touched only there.
    /// </summary>
    public LiveDetectionService(DispatcherQueue uiThread)
    {
        _ui = uiThread;
        _tick = _ui.CreateTimer();
        _tick.Interval = TimeSpan.FromSeconds(1);
        _tick.Tick += (_, _) => TickPending();
        // Only while the engine is not there: the instant it answers, the watch stops.
        _serviceWatch = _ui.CreateTimer();
        _serviceWatch.Interval = TimeSpan.FromSeconds(2);
        // Each tick queries the service state while the pipe is down. That lets the headline move
        // from "restarting" to "off" once the grace runs out, even though no message arrives.
        _serviceWatch.Tick += (_, _) => WatchService();
        WindowPresence.Changed += OnPresenceChanged;
    }

    /// <summary>
    /// This programme's defences are not up, and will be back as soon as its service is.
    /// </summary>
    public bool IsRestarting
        => !_connected && _service != EngineServiceStatus.NotInstalled
           && (_service == EngineServiceStatus.Pending || _lostAt is { } since && DateTimeOffset.Now - since < RestartGrace);

    private void WatchService()
    {
        if (_connected)
        {
            // Already connected: nothing to watch for until the program stops answering. Without this
            // the query ran on for as long as the window was open, which it is the
            // programme's whole life.
            _serviceWatch.Stop();
            return;
        }
        // The query runs every 2 seconds, and only while unconnected.
        _service = EngineServiceState.Query();
        if (IsRestarting != _restartingShown)
        {
            // Nothing of the detection numbers moved, but the headline and every panel's summary did,
            // and they come only from the status. Raising them here is what makes the first message
            // back a recovery rather than a second failure.
            RaiseAll();
        }
    }

    // The engine's uptime as a clock, with whole days in front once there are any.
    internal static string Uptime(double seconds)
    {
        // Negative uptimes clamp to zero. For example, 90061 seconds reads "1d 01:01:01", and 3661
        // reads "01:01:01".
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return span.TotalDays >= 1
            ? $"{(int)span.TotalDays}d {span.Hours:00}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{span.Hours:00}:{span.Minutes:00}:{span.Seconds:00}";
    }

    // ----- shell metrics -----

    public bool IsConnected => _connected;

    /// Connected without a status not yet answered: the everyday state for the wait after the window
    /// opens, and so never a cause to claim a restart.
    public bool IsBuildingUp => _connected && (!HasStatus || _status.Protection == "building");

    /// The defences are not fully available, whichever way - still starting up, or restarting.
    public bool IsHeld => IsBuildingUp || IsRestarting;

    /// What the engine says is holding a protection back, for the sentence that explains it.
    public string ProtectionDetail => _connected ? _status.ProtectionDetail : "";

    private void OnPresenceChanged(bool shown)
    {
        if (!_started)
        {
            return;
        }
        if (!shown)
        {
            // A window nobody is looking at makes no readings: the tick stops, and on reopening
            // the rate history is reset, since a throughput from before the closure, carried
            // across it as though nothing had happened, would describe a different moment.
            _tick.Stop();
            return;
        }
        // The rate needs RateWindow + 1 fresh samples again, so EventRate stays null for the first
        // few ticks after reopening.
        _counts.Clear();
        _rates.Clear();
        _rate = null;
        _tick.Start();
        // The tick runs at once rather than a second later, so the queue rows are current the
        // moment the window reappears.
        TickPending();
        RaiseAll();
        // Reasoning is not in RaiseAll. It is announced here because its ticker was held back
        // while hidden.
        Raise(nameof(Reasoning));
    }

    /// <summary>
    /// Also false until the first status on the current connection. The connection handler resets
    /// _statusAt to default.
    /// </summary>
    public bool HasStatus => _connected && _statusAt != default;
    /// <summary>
    /// Unconnected, a fresh empty state is handed out and the stored one is kept for the next
    /// connection.
    /// </summary>
    public ReasoningLive Reasoning => _connected ? _reasoning : new();
    public ScanLive Scan => _connected ? _scan : new();

    // ----- main page rule-engine census -----
    public string RuleCensus => _connected ? _status.RuleCensus : "engine service not running";
    public int RuleAuthorCount => _status.RuleAuthors;
    public int LocalRuleCount => _status.LocalRules;

    /// <summary>The YARA census: how many rules, from how many parties, and how long the scanner took to compile.</summary>
    public string YaraCensus => _connected ? _status.YaraCensus : "engine service not running";

    /// How many parties the YARA rule set came from.
    public int YaraAuthorCount => _status.YaraAuthors;

    // ----- footer metrics -----

    /// What survived the engine's own hard gates (identity, image reach); everything else was wire noise.
    public long EventsSeen => _status.EventsSeen;
    /// Events flagged as security relevant: the rules and the models looked at these.
    public long EventsMatched => _status.EventsMatched;
    public long FilesScanned => _status.FilesScanned;
    /// Events skipped as duplicates before reaching the rules or the queue.
    public long EventsFolded => _status.EventsFolded;
    /// Engine events by kind, as the engine counts them.
    public IReadOnlyDictionary<string, long> EventsByKind
        => _connected ? _status.EventsByKind : new Dictionary<string, long>();

    public double UptimeSeconds => _status.UptimeSeconds;
    /// When the engine began, inferred as the status's receive time minus its
    /// uptime: two spellings of one clock.
    public DateTimeOffset? ServiceStarted
        => HasStatus ? _statusAt.Subtract(TimeSpan.FromSeconds(_status.UptimeSeconds)) : null;

    // ----- estimated time to model verdict -----

    /// The engine's own measurements of itself, sent not derived: the
    /// seconds-per-prompt-token is the throughput the queue is drained at,
    /// and the budget is the size of the prompt it sends.
    public double TypicalInferenceSeconds => _status.TypicalInferenceSeconds;
    public double SecondsPerPromptToken => _status.SecondsPerPromptToken;
    public int PromptTokenBudget => _status.PromptTokenBudget;

    /// Events per second over the last RateWindow ticks; null while
    /// unconnected or while fewer than RateWindow + 1 samples exist.
    public double? EventRate => _rate;
    public IReadOnlyList<double> RateHistory => _rates;
    public bool HideDismissed { get; set; }

    /// What the sidebar shows as a total: everything the model layer is asked about, the running
    /// explanations included.
    public int QueueDepth => _status.QueueDepth;
    /// How many are being explained now, never more than the queue holds.
    public int QueueRunning => Math.Min(_status.QueueRunning, _status.QueueDepth);
    public string QueueText => $"{QueueRunning} being explained, {QueueDepth - QueueRunning} waiting";

    // ----- Service -----

    /// Whether the engine reports its explanation work as conserved.
    public bool ReasoningConserved => _status.Conserved;

    /// The threshold the engine explains from, as it reports it, or a word that says it has not.
    public string ExplanationThreshold
        => _connected && _status.ExplanationThreshold.Length > 0 ? _status.ExplanationThreshold : "an unreported";

    /// False while unconnected, so the protection page can tell "not known yet" from a reported threshold.
    public bool ExplanationThresholdKnown => _connected && _status.ExplanationThreshold.Length > 0;
    public IReadOnlyList<string> ResponsePolicy => _connected ? _status.ResponsePolicy : [];
    public string AutoSuspend => _connected ? _status.AutoSuspend : "";
    public IReadOnlyList<SubsystemStatus> Subsystems
    {
        get
        {
            // Read once, so the state word and the sentence below agree within one call.
            var restarting = IsRestarting;
            // The engine's subsystems must not follow the program out of reach: when it stops answering,
            // they are shown as unknown rather than as they were the instant before, so the window never
            // asserts the defences are healthy in the same breath that it says they are not on.
            var engineSubsystem = new SubsystemStatus("Engine service",
                !_connected ? restarting ? "restarting" : "off"
                    : HasStatus ? "live" : "loading",
                !_connected ? restarting
                        ? "restarting, as it does when setup finishes or its configuration changes. Detection resumes when it is back."
                        : "not running. Detection is stopped. Start the GalvaLia.Engine service."
                    : HasStatus ? "connected, up " + Uptime(_status.UptimeSeconds) : "connected; waiting for the engine's first status report",
                "");
            if (!_connected)
            {
                // _lastStatusAt survives disconnects, unlike _statusAt, so the time of the last
                // real report can still be shown. It stays empty if no status was ever received.
                var stale = _lastStatusAt == default ? "" : $" (last seen {_lastStatusAt:HH:mm:ss})";
                // The subsystem names come from the last known status, but every state is replaced
                // with "unknown".
                return new[] { engineSubsystem }.Concat(_status.Subsystems.Select(s => new SubsystemStatus(
                    s.Name, "unknown", $"engine not running{stale}", ""))).ToArray();
            }
            // While protection is still building up, every live subsystem but the service guard says so.
            var building = IsBuildingUp;
            // The service guard is exempt from the waiting note. Only subsystems the engine itself
            // calls live get it. Degraded ones keep their own detail.
            return new[] { engineSubsystem }.Concat(_status.Subsystems.Select(s =>
                new SubsystemStatus(s.Name, s.State, s.Detail, building && s.State == "live" && s.Name != "Service guard" ? WaitingNote : ""))).ToArray();
        }
    }
    public string ProtectionHeadline
        => !_connected ? IsRestarting ? "Restarting" : "Not protected"
            : HasStatus ? IsBuildingUp ? "Building up defences" : AnyDegraded ? "Protected, with reduced capability" : "You are protected"
            : "Checking protection...";
    /// <summary>
    /// Built from Subsystems, so unconnected it depends on how SubsystemStatus judges "unknown" and
    /// "off".
    /// </summary>
    public bool AnyDegraded => Subsystems.Any(s => s.IsDegraded);

    public void Start()
    {
        // Set before anything else, so presence changes from here on are honoured.
        _started = true;
        // A window hidden at start leaves the tick stopped until presence says it is shown.
        if (WindowPresence.IsShown)
        {
            _tick.Start();
        }
        // The state is queried once up front, so IsRestarting has a value before the first
        // 2-second watch tick.
        _service = EngineServiceState.Query();
        _serviceWatch.Start();
        // The read runs on the thread pool. Every result crosses back through _ui.TryEnqueue.
        _ = Task.Run(() => ReadAsync(_shutdown.Token));
    }

    private async Task ReadAsync(CancellationToken cancellationToken)
    {
        // Attached before the first read, so the first connect is not missed. Every field change
        // happens inside the enqueued lambda, on the UI thread.
        _client.ConnectionChanged += up => _ui.TryEnqueue(() =>
        {
            _connected = up;
            // No status can be older than the connection it was read from: an amber pill
            // left over from before a disconnect was honest about a state nobody was
            // watching come back, and would be shown back as true until the first new
            // status arrived.
            _statusAt = default;
            // On a reconnect the watch timer is left running. Its next tick sees _connected and
            // stops itself.
            if (!up)
            {
                _lostAt = DateTimeOffset.Now;
                _service = EngineServiceState.Query();
                _serviceWatch.Start();
                // Rows stay listed while the engine is away. The next snapshot's upserts and sweep
                // set them right.
                foreach (var row in Detections)
                {
                    // The choices that hang off the pipe - dismissal, keeping - are no longer
                    // offered while the engine is away.
                    row.EngineOffline = true;
                }
            }
            RaiseAll();
        });
        try
        {
            await foreach (var message in _client.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A local copy per iteration, so each queued lambda applies its own message.
                var captured = message;
                // Messages are queued in arrival order, which keeps the oldest-first guarantee of
                // a snapshot across the thread hop.
                _ui.TryEnqueue(() => Apply(captured));
            }
        }
        catch (OperationCanceledException)
        {
            // The reader retires with the service.
        }
    }

    private void Apply(EngineMessage message)
    {
        switch (message.Kind)
        {
            case EngineMessageKind.Snapshot:
                // Oldest first, so rebuilding the panes keeps their oldest-first
                // order and every later message lands in its place.
                foreach (var record in message.Detections ?? [])
                {
                    // Not live: rows rebuilt from a snapshot add no activity notes, so a reconnect
                    // does not replay history as new.
                    Upsert(record, live: false);
                }

                // The snapshot is the whole picture: withdrawals lost in a
                // dropped frame must not leave ghosts.
                if (message.Detections is { } whole)
                {
                    // Ordinal, matching the exact string keys of _byId.
                    var ids = whole.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
                    // Copied into a list first, because Remove mutates _byId while it is being
                    // enumerated.
                    foreach (var stale in _byId.Keys.Where(id => !ids.Contains(id)).ToList())
                    {
                        Remove(stale);
                    }
                }

                // Forgotten files the snapshot carries go to the forget log.
                if (message.Forgotten is { Count: > 0 } forgotten)
                {
                    // The snapshot's forgotten list is handed on the same way as a kind 6 message.
                    App.ForgetLog(forgotten);
                }

                if (message.Status is not null)
                {
                    _status = message.Status;
                    // The receive time, not the engine's time. ServiceStarted is derived from it.
                    _statusAt = DateTimeOffset.Now;
                    _lastStatusAt = _statusAt;
                }

                if (message.Reasoning is not null)
                {
                    _reasoning = message.Reasoning;
                }

                if (message.Scan is not null)
                {
                    _scan = message.Scan;
                }
                break;

            case EngineMessageKind.Reasoning:
                // The model pane's ticker. Always stored, but only announced while
                // the window is shown, under the same nobody-is-looking rule as the
                // detection counter.
                if (message.Reasoning is { } live)
                {
                    _reasoning = live;
                    if (WindowPresence.IsShown)
                    {
                        Raise(nameof(Reasoning));
                    }
                    // Returns before RaiseAll. The model ticker is frequent and changes nothing
                    // else the pages show.
                    return;
                }
                break;
            case EngineMessageKind.Scan:
                if (message.Scan is { } progress)
                {
                    _scan = progress;
                    // Announced whether or not the window is shown, unlike Reasoning.
                    Raise(nameof(Scan));
                    // Like Reasoning, this skips the full RaiseAll.
                    return;
                }
                break;

            case EngineMessageKind.Detection:
                if (message.Detection is { } arrived)
                {
                    Upsert(arrived, live: true);
                }
                break;

            case EngineMessageKind.Removed:
                if (message.Detection is { } gone)
                {
                    // Only the id of a withdrawn record is used. An unknown id still sweeps any
                    // notes carrying it.
                    Remove(gone.Id);
                }
                break;

            case EngineMessageKind.Forgotten:
                if (message.Forgotten is { Count: > 0 } deleted)
                {
                    App.ForgetLog(deleted);
                }
                break;

            case EngineMessageKind.Status:
                if (message.Status is not null)
                {
                    _status = message.Status;
                    _statusAt = DateTimeOffset.Now;
                    _lastStatusAt = _statusAt;
                }
                break;
        }

        // Reached by every case that breaks rather than returns, including a known kind whose
        // payload was null.
        RaiseAll();
    }

    // ----- rows -----

    private void Upsert(DetectionRecord record, bool live)
    {
        if (_byId.TryGetValue(record.Id, out var existing))
        {
            // The old phase, headline and dismissal are captured before ApplyRecord overwrites
            // them, so NoteChanges can see what moved.
            var before = existing.Phase;
            var headline = existing.ResponseHeadline;
            var dismissed = existing.Dismissed;
            existing.ApplyRecord(record);
            if (live)
            {
                NoteChanges(existing, before, headline, dismissed);
            }
            return;
        }

        var row = DetectionRow.FromRecord(record);
        _byId[record.Id] = row;
        if (live)
        {
            // A new detection: its rule match first, coloured by severity.
            NoteFor(row, "\uE8FD", "Rule match", $"{row.SeverityLabel}: {row.TitledRule} - {Image(row)}", Palette.Text(row.Severity));
            // Then whatever response and model phase it already arrived with.
            NoteChanges(row, null, "", false);
        }
        // Inserted at the top. Since a snapshot arrives oldest first, the newest ends up first.
        Detections.Insert(0, row);
        // The list is capped at 200. Rows trimmed off the bottom also leave _byId, so a later
        // message about one of them builds it anew.
        while (Detections.Count > 200)
        {
            var oldest = Detections[^1];
            Detections.RemoveAt(Detections.Count - 1);
            _byId.Remove(oldest.Id);
        }
    }

    private void Remove(string id)
    {
        if (_byId.Remove(id, out var gone))
        {
            Detections.Remove(gone);
        }
        // Its notes leave with it rather than dangling.
        for (var i = Activity.Count - 1; i >= 0; i--)
        {
            if (Activity[i].DetectionId == id)
            {
                Activity.RemoveAt(i);
            }
        }
    }

    private static string Image(DetectionRow row)
        => row.IsRenamed ? $"{row.RenamedImage} (really {row.RenamedAs})"
            : row.RootImage.Length > 0 ? row.RootImage : "no process image";

    // ----- notifications -----

    private void NoteChanges(DetectionRow row, ExplanationPhase? phase, string headline, bool dismissed)
    {
        // The response can change without a phase transition, so it is
        // checked on its own rather than behind one.
        if (row.ResponseHeadline != headline && row.ResponseTone != ResponseTone.Neutral)
        {
            // Only a positive or negative tone reaches this point, so the secondary brush is never
            // chosen here.
            var brush = row.ResponseTone == ResponseTone.Positive ? "AegisSuccessBrush"
                : row.ResponseTone == ResponseTone.Negative ? "AegisDangerBrush" : "AegisTextSecondaryBrush";
            NoteFor(row, "\uE7EF", "Response", $"{row.ResponseHeadline} - {row.TitledRule}", Palette.Res(brush));
        }
        if (row.Phase != phase)
        {
            switch (row.Phase)
            {
                case ExplanationPhase.Pending:
                    NoteFor(row, "\uE916", "Model", $"queued for explanation - {row.TitledRule}", Palette.Res("AegisInfoBrush"));
                    break;
                case ExplanationPhase.Explained:
                    NoteFor(row, "\uE945", "Model",
                        $"explained {row.TitledRule}"
                        + (row.InferenceSeconds > 0 ? $" in {row.InferenceSeconds:F0}s" : "")
                        + $" - model's opinion: {row.ModelVerdict}", Palette.Res("AegisInfoBrush"));
                    break;
                case ExplanationPhase.NotEscalated:
                    NoteFor(row, "\uE946", "Model", $"not sent to the model - {row.TitledRule}", Palette.Res("AegisTextSecondaryBrush"));
                    break;
                case ExplanationPhase.NotObserved:
                    // Not even 'excluded': the model layer was suspended or stopping when
                    // the event arrived, so nothing on this machine ever reasoned about it.
                    NoteFor(row, "\uE946", "Model", $"not sent to the models: suspended as it started - {row.TitledRule}", Palette.Res("AegisTextSecondaryBrush"));
                    break;
                // Any other phase is treated as a failure-style note with the engine's own detail.
                default:
                    NoteFor(row, "\uE783", "Model", $"{row.TitledRule}: {row.PhaseDetail}", Palette.Res("AegisWarningBrush"));
                    break;
            }
        }
        // Only the transition from not dismissed to dismissed is noted. An undismissal adds
        // nothing.
        if (row.Dismissed && !dismissed)
        {
            NoteFor(row, "\uE8FB", "Operator", $"{row.TitledRule} - {row.DismissedNote}", Palette.Res("AegisTextSecondaryBrush"));
        }
    }

    /// <summary>
    /// A row's note, bound to the row by its detection id, so the note leaves
    /// when the row does.
    /// </summary>
    private void NoteFor(DetectionRow row, string glyph, string stage, string text, Brush? brush)
        => Note(glyph, stage, text, brush, row.Id);

    private void Note(string glyph, string stage, string text, Brush? brush, string detectionId = "")
    {
        // The time is taken when the note is applied on the UI thread, not from the event.
        Activity.Insert(
            0, new ActivityItem { Time = DateTimeOffset.Now.ToString("HH:mm:ss"), Glyph = glyph, Stage = stage, Text = text, Brush = brush, DetectionId = detectionId });
        // At most ActivityLimit (40) notes are kept, and the oldest fall off the bottom.
        while (Activity.Count > ActivityLimit)
        {
            Activity.RemoveAt(Activity.Count - 1);
        }
    }

    private void SampleRate()
    {
        // Unconnected, the samples are dropped and there is no rate: carrying
        // one across the disconnection would draw a curve from a different
        // moment.
        if (!_connected)
        {
            _counts.Clear();
            _rate = null;
            return;
        }

        // The rate is of events seen, sampled once a tick.
        var total = _status.EventsSeen;
        // A total below the last sample means the engine's counter restarted. Keeping the older
        // samples would give a negative rate.
        if (_counts.Count > 0 && total < _counts[^1])
        {
            // Counter went backwards: the engine restarted and the
            // averages no longer describe the same machine.
            _counts.Clear();
            _rates.Clear();
        }
        _counts.Add(total);
        // Holds at most RateWindow + 1 samples, which span RateWindow one-second ticks.
        if (_counts.Count > RateWindow + 1)
        {
            _counts.RemoveAt(0);
        }
        if (_counts.Count <= RateWindow)
        {
            _rate = null;
            return;
        }
        // For example, samples 100, 130, 160 and 190 give (190 - 100) / 3 = 30 events per second.
        _rate = (_counts[^1] - _counts[0]) / (double)RateWindow;
        _rates.Add(_rate.Value);
        // At most RateHistoryLength (60) rates are kept, about a minute of curve at one tick per
        // second.
        if (_rates.Count > RateHistoryLength)
        {
            _rates.RemoveAt(0);
        }
    }

    /// <summary>
    /// Timer tick: samples the event rate and lays the engine's queue
    /// figures over the pending rows, so each knows its place in the
    /// queue and how long it has waited.
    /// </summary>
    private void TickPending()
    {
        var previousRate = _rate;
        // The history is copied before sampling, because SampleRate changes _rates in place and an
        // unchanged reference proves nothing.
        var before = _rates.ToArray();
        SampleRate();
        if (_rate != previousRate)
        {
            Raise(nameof(EventRate));
        }
        if (!_rates.SequenceEqual(before))
        {
            Raise(nameof(RateHistory));
        }
        // The queue, in the engine's own order: the ones being explained first, then the most
        // severe, then the oldest.
        var now = DateTimeOffset.Now;
        // Pending rows only. Every other row keeps its last queue figures untouched.
        var pending = Detections.Where(r => r.Phase == ExplanationPhase.Pending)
            .OrderByDescending(r => r.IsExplaining).ThenByDescending(r => r.Severity).ThenBy(r => r.Observed)
            .ToList();
        var position = 0;
        var ahead = 0.0;
        foreach (var row in pending)
        {
            // Recomputed every tick, so the wait counts up between messages.
            row.Waiting = now - row.Observed;
            row.TypicalSeconds = _status.TypicalInferenceSeconds;
            row.Timings = _status.ExplanationTimings;
            row.QueuePosition = ++position;
            // The sum of the expected seconds of every row ahead. If three rows expect 10, 20 and
            // 30 seconds, they wait 0, 10 and 30.
            row.AheadSeconds = ahead;
            ahead += row.ExpectedSeconds;
        }
    }

    // ----- INotifyPropertyChanged -----

    public event PropertyChangedEventHandler? PropertyChanged;

    private void RaiseAll()
    {
        // Before the raises, so a page reading IsRestarting in its handler sees the same state the
        // sentence above was given, never the one it replaced.
        _restartingShown = IsRestarting;
        Raise(nameof(IsConnected));
        Raise(nameof(IsRestarting));
        Raise(nameof(IsBuildingUp));
        Raise(nameof(IsHeld));
        Raise(nameof(ProtectionDetail));
        Raise(nameof(HasStatus));
        Raise(nameof(RuleCensus));
        Raise(nameof(RuleAuthorCount));
        Raise(nameof(LocalRuleCount));
        Raise(nameof(YaraCensus));
        Raise(nameof(YaraAuthorCount));
        Raise(nameof(EventsSeen));
        Raise(nameof(FilesScanned));
        Raise(nameof(QueueDepth));
        Raise(nameof(QueueRunning));
        Raise(nameof(QueueText));
        // Subsystems are computed from connection state: a reconnect or a
        // change of picture must re-announce them.
        Raise(nameof(Subsystems));
        Raise(nameof(ProtectionHeadline));
        Raise(nameof(AnyDegraded));
        Raise(nameof(ReasoningConserved));
        Raise(nameof(ExplanationThreshold));
        Raise(nameof(ResponsePolicy));
        Raise(nameof(AutoSuspend));
    }

    /// <summary>
    /// Raised on the calling thread. Every call in this class runs on the dispatcher queue, so page
    /// handlers can touch UI directly.
    /// </summary>
    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose()
    {
        // A second Dispose would otherwise dispose _shutdown twice.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        WindowPresence.Changed -= OnPresenceChanged;
        _tick.Stop();
        _serviceWatch.Stop();
        // Cancelled before it is disposed, so the reader's await sees the cancellation and leaves
        // through its catch.
        _shutdown.Cancel();
        _shutdown.Dispose();
    }
}

/// <summary>
/// The process-wide connection to the engine and the panels' one source
/// of state. It is started once and outlives any one window; Stop ends it.
/// </summary>
public static class LiveEngine
{
    private static LiveDetectionService? _current;

    public static LiveDetectionService Current
        => _current ?? throw new InvalidOperationException("LiveEngine.Start has not been called.");

    public static bool IsStarted => _current is not null;

    /// <summary>
    /// Starts the read, once: later calls return the running one. On the
    /// dispatcher queue the engine's pictures are applied on.
    /// </summary>
    public static LiveDetectionService Start(DispatcherQueue ui)
    {
        // The first caller's dispatcher queue wins. Later queues are ignored.
        if (_current is not null)
        {
            return _current;
        }
        _current = new LiveDetectionService(ui);
        _current.Start();
        return _current;
    }

    public static void Stop()
    {
        _current?.Dispose();
        // Cleared after disposal, so a later Start builds a fresh service instead of returning the
        // disposed one.
        _current = null;
    }
}
