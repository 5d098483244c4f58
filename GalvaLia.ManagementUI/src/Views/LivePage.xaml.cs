/*
 * Renders a live picture of the detection engine. It shows a state badge, incident and file-scan
 * pipeline funnels, event-rate bars, the event mix, two reasoning tier cards around a router card,
 * thread allocation, recent routes and subsystem health. Engine change notifications only set
 * dirty flags. All reading of engine state happens in Redraw, which a 250 ms dispatcher timer
 * calls and which does at most one of three jobs per tick. Most sections build a string key from
 * the values they display and rebind their lists only when that key changes. The timer and
 * animations run only while the window is shown; with no started engine the page shows "off" and
 * no timer exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using GalvaLia.Engine;
using GalvaLia.Engine.Contract;
using GalvaLia.ManagementUI.Models;
using GalvaLia.ManagementUI.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;

namespace GalvaLia.ManagementUI.Views;

public sealed partial class LivePage : Page
{
    /// <summary>
    /// Size of the engine's detection buffer as seen here: when the buffer holds at least this many
    /// rows and all of them fall inside this run, the funnel counts are lower bounds and get a "+"
    /// suffix.
    /// </summary>
    private const int RowLimit = 200;
    // The height of every rate bar's scaling area, in px.
    private const double BarArea = 76;
    private const double StackTiersBelow = 900;
    private static readonly Windows.UI.Color TriageColour = Windows.UI.Color.FromArgb(255, 0x2B, 0xB3, 0xA3);
    private static readonly Windows.UI.Color DeepColour = Windows.UI.Color.FromArgb(255, 0x6E, 0x8B, 0xFF);
    private static readonly Windows.UI.Color IdleColour = Windows.UI.Color.FromArgb(255, 0x1F, 0x3A, 0x5A);
    private static readonly TimeSpan FullRedrawInterval = TimeSpan.FromSeconds(1.0);

    /// <summary>
    /// Stays unassigned when the constructor returns early for an engine that is not started, which
    /// is why every use goes through the null-conditional operator.
    /// </summary>
    private readonly DispatcherQueueTimer _tick;
    private readonly ObservableCollection<RateBar> _bars = new();
    private LiveDetectionService? _engine;
    /// <summary>
    /// Starts true so the first tick after the page is shown does a full refresh; cleared only when
    /// a full redraw actually runs, so a change that arrives inside the one-second throttle is not
    /// lost.
    /// </summary>
    private bool _dirty = true;
    // Invalidated by PropertyChanged("Reasoning"); refreshed on the fast cadence.
    private bool _reasoningDirty = true;
    /// <summary>
    /// Whether each flow animation is currently considered running; SetFlow compares against these
    /// so a storyboard is started or stopped only on a change, not on every refresh.
    /// </summary>
    private bool _flowingLeft;
    private bool _flowingRight;
    /// <summary>
    /// Null until the first size change, so the first ApplyTierLayout call always builds the grid
    /// whichever layout it asks for.
    /// </summary>
    private bool? _tiersStacked;
    /// <summary>
    /// Time of the newest routed incident, or null when there is none; Redraw uses it to keep the
    /// "decided ... ago" text ticking between full refreshes.
    /// </summary>
    private DateTimeOffset? _routeAt;
    private string? _mixKey;
    /// <summary>
    /// These keys hold the last rendered signature of each section; an empty key means nothing has
    /// been rendered yet, or the section was cleared.
    /// </summary>
    private string _routesKey = "";
    private string _routerKey = "";
    private string _threadsKey = "";
    private string _layersKey = "";
    private DateTimeOffset _lastFullRedraw = DateTimeOffset.MinValue;
    private DateTimeOffset _lastAgeTick = DateTimeOffset.MinValue;
    /// <summary>
    /// Pipeline stage objects are created once and then updated in place, so the bound lists keep
    /// their items between refreshes; both are set back to null on disconnect so they are rebuilt
    /// afterwards.
    /// </summary>
    private List<PipelineStage>? _stages;
    private List<PipelineStage>? _fileStages;

    public LivePage()
    {
        InitializeComponent();
        TriageCard.Configure("TIER 1  -  TRIAGE", "Fast first read", "Llama 3.2 1B", "stock model", TriageColour);
        DeepCard.Configure("TIER 2  -  DEEP EXPLANATION", "Authoritative explanation", "Llama 3.2 3B", "GalvaLia fine-tune", DeepColour);

        // Without a started engine the page shows a static "off" state; no engine handlers, timer
        // or presence subscription are set up, so the page never refreshes.
        if (!LiveEngine.IsStarted)
        {
            StateText.Text = "off";
            StateDetail.Text = "engine not started";
            return;
        }

        _engine = LiveEngine.Current;
        ActivityList.ItemsSource = _engine.Activity;
        _engine.PropertyChanged += OnEngineChanged;

        // The timer is created on the UI thread's dispatcher, so Redraw and every Refresh method
        // run on the UI thread and can touch controls directly.
        _tick = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
        _tick.Interval = TimeSpan.FromMilliseconds(250);
        _tick.Tick += (_, _) => Redraw();

        WindowPresence.Changed += OnPresenceChanged;
        // Unloaded fires only on reparenting or removal, not because the window stops
        // being shown, which is why this and WindowPresence are both observed.
        Unloaded += (_, _) =>
        {
            _engine.PropertyChanged -= OnEngineChanged;
            WindowPresence.Changed -= OnPresenceChanged;
            PauseSurface();
        };
        // Applies the current visibility right away: if the window is already shown, this starts
        // the timer and draws the first frame without waiting for a presence change.
        OnPresenceChanged(WindowPresence.IsShown);
    }

    // Below StackTiersBelow px wide the three tier cards stack instead of sitting in a row.
    private void TierRow_SizeChanged(object? sender, SizeChangedEventArgs e) => ApplyTierLayout(e.NewSize.Width < StackTiersBelow);

    /// <summary>
    /// Rebuilds the tier grid for one of two layouts. Stacked gives three auto-height rows with the
    /// flow lanes collapsed. The row layout gives five columns: star-sized cards with the router
    /// slightly wider at 1.05, and two 52 px lanes between them. Both definition collections are
    /// cleared each time, and Place sets both row and column so no index is left over from the
    /// other layout.
    /// </summary>
    private void ApplyTierLayout(bool stacked)
    {
        if (_tiersStacked == stacked) return;
        _tiersStacked = stacked;
        TierRow.ColumnDefinitions.Clear();
        TierRow.RowDefinitions.Clear();

        if (stacked)
        {
            TierRow.RowSpacing = 12;
            for (var i = 0; i < 3; i++) TierRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(TriageCard, 0, 0);
            Place(RouterCard, 1, 0);
            Place(DeepCard, 2, 0);
            FlowLeftLane.Visibility = Visibility.Collapsed;
            FlowRightLane.Visibility = Visibility.Collapsed;
            return;
        }

        TierRow.RowSpacing = 0;
        foreach (var width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(52),
                                      new GridLength(1.05, GridUnitType.Star), new GridLength(52), new GridLength(1, GridUnitType.Star) })
        {
            TierRow.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }
        Place(TriageCard, 0, 0);
        Place(FlowLeftLane, 0, 1);
        Place(RouterCard, 0, 2);
        Place(FlowRightLane, 0, 3);
        Place(DeepCard, 0, 4);
        FlowLeftLane.Visibility = Visibility.Visible;
        FlowRightLane.Visibility = Visibility.Visible;
    }

    private static void Place(FrameworkElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
    }

    /// <summary>
    /// On becoming shown, the page is marked dirty and redrawn at once. The full refresh inside
    /// Redraw still waits until a second has passed since the last one.
    /// </summary>
    private void OnPresenceChanged(bool shown)
    {
        if (shown)
        {
            _dirty = true;
            _tick?.Start();
            Redraw();
        }
        else
        {
            PauseSurface();
        }
    }

    /// <summary>
    /// Resetting the two flowing flags matters: after a resume, SetFlow sees active != running for
    /// any tier that is still generating and starts its storyboard and dots again.
    /// </summary>
    private void PauseSurface()
    {
        App.Log("Live pipeline page: paused (timer, flow and tier animations stopped).");
        _tick?.Stop();
        FlowLeft.Stop();
        FlowRight.Stop();
        _flowingLeft = false;
        _flowingRight = false;
        TriageCard.Pause();
        DeepCard.Pause();
    }

    private void OnEngineChanged(object? _, PropertyChangedEventArgs e)
    {
        // A reasoning change is tracked separately so the tier picture refreshes on the
        // next 250ms tick instead of waiting out the full-redraw interval.
        if (e.PropertyName == "Reasoning") _reasoningDirty = true;
        else _dirty = true;
    }

    /// <summary>
    /// Priority per tick is a full refresh first, then a reasoning-only refresh, then the age text,
    /// and only one of them runs. For example, a change arriving 0.3 s after a full refresh waits
    /// about three ticks until a full second has passed. A Reasoning change alone is drawn on the
    /// next tick.
    /// </summary>
    private void Redraw()
    {
        if (_engine is null) return;

        if (_dirty && DateTimeOffset.UtcNow - _lastFullRedraw >= FullRedrawInterval)
        {
            _dirty = false;
            // A full refresh already includes RefreshReasoning, so a pending reasoning change is
            // satisfied here too.
            _reasoningDirty = false;
            _lastFullRedraw = DateTimeOffset.UtcNow;
            RefreshState();
            RefreshFlow();
            RefreshRate();
            RefreshMix();
            RefreshReasoning();
            ActivityEmpty.Visibility = _engine.Activity.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            var layers = BuildLayers();
            // The layer list is rebound only when some row's name, status, metric or degraded flag
            // changes; a change limited to other fields of a row does not rebind it.
            var layersKey = string.Join("|", layers.Select(l => $"{l.Name}:{l.Status}:{l.Metric}:{l.Degraded}"));
            if (layersKey != _layersKey)
            {
                _layersKey = layersKey;
                Layers.ItemsSource = layers;
            }
            return;
        }

        if (_reasoningDirty)
        {
            _reasoningDirty = false;
            RefreshReasoning();
            return;
        }

        // Runs at most once a second and only when a routed incident exists, so the relative time
        // keeps moving even when no engine property changes.
        if (_routeAt is { } at && DateTimeOffset.UtcNow - _lastAgeTick >= FullRedrawInterval)
        {
            _lastAgeTick = DateTimeOffset.UtcNow;
            RouterAge.Text = "decided " + Ago(at);
        }
    }

    // The closing sentence of the policy text, taken from the app's resources; empty when
    // the resource is not defined.
    private static string FinalProductDecides =>
        Application.Current.Resources.TryGetValue("FinalProductDecides", out var value) && value is string text ? text : "";

    /// <summary>
    /// Refreshes everything that depends on the engine's Reasoning snapshot: the hero text, both
    /// tier cards, the flow lanes, the router card, the thread strip and the routes list. The
    /// null-forgiving access relies on Redraw having returned earlier when there is no engine.
    /// </summary>
    private void RefreshReasoning()
    {
        var engine = _engine!;
        var live = engine.Reasoning;
        HeroEvents.Text = engine.EventsSeen.ToString("N0");
        HeroPolicy.Text = !engine.IsConnected
            ? "The engine service is not running, so neither model is working."
            : (live.Policy.Length > 0 ? live.Policy + " " : "") +
              "In this prototype neither model decides: the rules and signatures do, and nothing either model writes can change a verdict or an action. " + FinalProductDecides;

        TriageCard.Update(live.Triage, live.Triage.Queue,
            "idle: ready to give the next incident its first read in seconds", false);
        // The deep tier's idle text quotes the per-token cost only when the engine reports a
        // positive value; zero or less falls back to the plain idle text.
        DeepCard.Update(live.Deep, live.Deep.Queue,
            engine.SecondsPerPromptToken > 0
                ? $"idle: nothing waiting; on this machine an explanation costs about {engine.SecondsPerPromptToken:F2}s per prompt token"
                : "idle: nothing is waiting for an explanation",
            live.DeepPaused);

        // A tier counts as active for the flow lane whenever its phase is anything other than the
        // exact string "idle".
        SetFlow(ref _flowingLeft, live.Triage.Phase != "idle", FlowLeft, DotL1, DotL2, DotL3);
        SetFlow(ref _flowingRight, live.Deep.Phase != "idle", FlowRight, DotR1, DotR2, DotR3);

        RefreshRouter(live);
        RefreshThreads(live);
        RefreshRoutes(live);

        // The footer stays empty only when both model names are empty; if just one is empty, Named
        // shows it as "no model".
        HeroFooter.Text = live.Triage.Model.Length == 0 && live.Deep.Model.Length == 0 ? ""
            : $"Tier 1 runs {Named(live.Triage.Model)}, a stock Llama 3.2 1B that has not been fine-tuned. " +
              $"Tier 2 runs {Named(live.Deep.Model)}, Llama 3.2 3B with the GalvaLia LoRA adapter. " +
              $"Both are ordinary GGUF files named in models.json and run entirely on this machine's CPU, taking turns on {live.ThreadBudget} threads. " +
              "Where the two tiers read an incident differently, the fine-tuned tier settles it -- which is the case for fine-tuning the triage tier next.";
    }

    private static string Named(string model) => model.Length > 0 ? model : "no model";

    // The dots show while a tier is generating and hide when it is idle; the flow
    // animation itself only runs when motion is enabled.
    private static void SetFlow(ref bool running, bool active, Storyboard flow, params UIElement[] dots)
    {
        // Returning on no change keeps a running storyboard from being restarted on every refresh,
        // which would make the animation jump back to its start.
        if (active == running) return;
        running = active;

        foreach (var d in dots) d.Opacity = active ? 1 : 0;
        if (active)
        {
            if (Motion.Enabled) flow.Begin();
        }
        else
        {
            // Not gated on Motion.Enabled: a flow that was mid-repeat when "Reduce
            // motion" got turned on would otherwise be left running, frozen, with no
            // later redraw to ever stop it.
            flow.Stop();
        }
    }

    /// <summary>
    /// Shows the newest route, which is the first entry of live.Routes. With no routes, every field
    /// is reset and the keys and _routeAt are cleared, so the next route always redraws the card in
    /// full. The "No incident" wording is used when either tier reports the state "live".
    /// </summary>
    private void RefreshRouter(ReasoningLive live)
    {
        var route = live.Routes.FirstOrDefault();
        if (route is null)
        {
            RouterTitle.Text = live.Triage.State == "live" || live.Deep.State == "live"
                ? "No incident has been routed yet. The first one appears here with its signals and the reason for each point."
                : "Waiting for the reasoning models.";
            RankBar.Value = 0;
            RankText.Text = "-";
            EscalatedChip.Visibility = Visibility.Collapsed;
            RouterAge.Text = "";
            _routeAt = null;
            DisagreementText.Visibility = Visibility.Collapsed;
            Signals.ItemsSource = null;
            Reasons.ItemsSource = null;
            _routerKey = "";
            return;
        }

        _routeAt = route.At;
        // The age text is set before the key check so it is refreshed on every call, even when the
        // rest of the card is unchanged.
        RouterAge.Text = "decided " + Ago(route.At);

        // An incident is identified by its id together with its routing time, so the same id
        // routed again at a new time still redraws the card.
        var routerKey = $"{route.Id}|{route.At.UtcTicks}";
        if (routerKey == _routerKey) return;
        _routerKey = routerKey;

        var row = _engine!.Detections.FirstOrDefault(r => r.Id == route.Id);
        RouterTitle.Text = $"Latest: {(route.Title.Length > 0 ? route.Title : route.Id)} ({route.Severity})";
        RankBar.Value = route.Rank;
        RankText.Text = route.Rank.ToString();
        EscalatedChip.Visibility = Visibility.Visible;
        EscalatedText.Text = route.Escalated ? "ESCALATED" : "ROUTINE";
        EscalatedChip.Background = new SolidColorBrush(route.Escalated ? Windows.UI.Color.FromArgb(255, 0x3B, 0x30, 0x12) : IdleColour);
        EscalatedText.Foreground = new SolidColorBrush(route.Escalated ? Windows.UI.Color.FromArgb(255, 0xF2, 0xB8, 0x4B) : Windows.UI.Color.FromArgb(255, 0xC9, 0xD6, 0xE6));
        DisagreementText.Text = route.Disagreement.Length > 0 ? "Disagreement: " + route.Disagreement : "";
        DisagreementText.Visibility = route.Disagreement.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The deterministic source of each point, as the engine derived it: which
        // detectors fired, what the two models scored, and the reason strings the
        // routing policy emitted against its thresholds.
        var rules = row?.AllDetections.Count ?? 0;
        // Rule and detector bars are crude counts scaled up to a cap: 1 rule gives 34 %, 2 give 68
        // %, 3 or more give 100 % (102 capped); 1 detector gives 50 %, 2 or more give 100 %. The
        // Tier 1 bar maps the assessment strings to 100, 60 or 15, and anything else to 0.
        var signals = new List<SignalView>
        {
            new() { Name = "Rules", Value = rules > 0 ? $"{rules} rule(s)" : "-", Percent = Math.Min(100, rules * 34), Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xF2, 0x8B, 0x82)) },
            new() { Name = "Detectors", Value = route.Detectors.Count > 0 ? string.Join(", ", route.Detectors) : "-", Percent = Math.Min(100, route.Detectors.Count * 50), Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xF2, 0x8B, 0x82)) },
            Score("Behaviour model", route.Behaviour),
            Score("Novelty model", route.Novelty),
            new() { Name = "Tier 1 read", Value = route.TriageAssessment.Length > 0 ? DetectionRow.AssessmentWords(route.TriageAssessment) : "none", Percent = route.TriageAssessment switch { "likely_malicious" => 100, "suspicious" => 60, "likely_benign" => 15, _ => 0 }, Fill = new SolidColorBrush(TriageColour) },
        };
        Signals.ItemsSource = signals;
        Reasons.ItemsSource = route.Reasons.ToList();
    }

    /// <summary>
    /// Model scores are shown to two decimals and scaled to a percent clamped to 0..100, so 0.42
    /// gives 42 % and 1.3 gives 100 %. A null score shows "not scored" with an empty bar.
    /// </summary>
    private static SignalView Score(string name, double? value) => new()
    {
        Name = name,
        Value = value is { } v ? v.ToString("0.00") : "not scored",
        Percent = value is { } p ? Math.Clamp(p * 100, 0, 100) : 0,
        Fill = new SolidColorBrush(DeepColour),
    };

    /// <summary>
    /// Lays the thread budget out as one cell per thread. The deep tier takes the first cells,
    /// triage gets what the deep tier leaves, and the rest are idle. For example, budget 6, deep 4
    /// and triage 3 give deep = 4 and triage = min(2, 3) = 2, so cells 0–3 are deep and 4–5 are
    /// triage. A negative budget is treated as 0, which gives no cells and the "not reported" note.
    /// </summary>
    private void RefreshThreads(ReasoningLive live)
    {
        var budget = Math.Max(0, live.ThreadBudget);
        var deep = Math.Min(budget, live.Deep.Threads);
        var triage = Math.Min(budget - deep, live.Triage.Threads);
        var key = $"{budget}:{deep}:{triage}";

        if (key != _threadsKey)
        {
            _threadsKey = key;
            ThreadCells.ItemsSource = Enumerable.Range(0, budget).Select(i => i < deep
                ? new ThreadCell { Fill = new SolidColorBrush(DeepColour), Tip = "held by the deep tier" }
                : i < deep + triage
                    ? new ThreadCell { Fill = new SolidColorBrush(TriageColour), Tip = "held by the triage tier" }
                    : new ThreadCell { Fill = new SolidColorBrush(IdleColour), Tip = "idle" }).ToList();
        }

        ThreadNote.Text = budget == 0
            ? "not reported by the engine"
            : live.DeepPaused
                ? $"The deep explanation is paused at a step boundary so triage can read on all {budget} threads; it resumes " +
                  $"exactly where it stopped. {live.Yields} pause(s) since the service started."
                : $"{budget} of this machine's cores for reasoning, one always left for collection, rules and response. " +
                  "The tiers take turns on them; triage goes first. " +
                  (live.Yields > 0 ? $"The deep tier has paused for triage {live.Yields} time(s)." : "");
    }

    /// <summary>
    /// Pairs each route with its detection row, if that row is still held. The list is rebuilt only
    /// when a route id or the row's phase, explaining flag or verdict changes.
    /// </summary>
    private void RefreshRoutes(ReasoningLive live)
    {
        var views = live.Routes.Select(route => (route, row: _engine!.Detections.FirstOrDefault(d => d.Id == route.Id))).ToList();
        var key = string.Join("|", views.Select(x => $"{x.route.Id}:{x.row?.Phase}:{x.row?.IsExplaining}:{x.row?.ModelVerdict}"));
        if (key == _routesKey) return;
        _routesKey = key;

        Routes.ItemsSource = views.Select(x => ToView(x.route, x.row)).ToList();
        RoutesEmpty.Visibility = live.Routes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RoutesNote.Text = live.Routes.Count == 0 ? "" : $"the latest {live.Routes.Count} since the service started, newest first";
    }

    private static RouteView ToView(ReasoningRouteEntry route, DetectionRow? row)
    {
        // Severity is parsed case-insensitively, and an unrecognised string falls back to
        // Informational for the colours. The label itself still shows the raw string.
        var severity = Enum.TryParse<GalvaLia.ManagementUI.Models.Severity>(route.Severity, true, out var parsed)
            ? parsed : GalvaLia.ManagementUI.Models.Severity.Informational;

        var firstRead = route.TriageSummary.Length > 0
            ? $"Tier 1, first read in {route.TriageSeconds:F0}s: {DetectionRow.AssessmentWords(route.TriageAssessment)} -- {route.TriageSummary}"
            : $"Tier 1: no first read ({route.TriageDetail})";
        var routing = $"Router: rank {route.Rank}, {(route.Escalated ? "escalated" : "routine")} -- {string.Join("; ", route.Reasons)}";
        // Tier 2 text follows the row's state: no row means the incident has left the buffer;
        // Explained shows duration, verdict, a technique unless it is empty or "none", and the
        // storyline; Pending depends on IsExplaining; any other phase shows its detail or "no
        // explanation".
        var deep = row is null
            ? $"Tier 2: this incident is no longer held in this window"
            : row.Phase == ExplanationPhase.Explained
                ? $"Tier 2, explained in {DetectionRow.Duration(row.InferenceSeconds)}: {row.ModelVerdict}" +
                  $"{(row.ModelTechnique.Length > 0 && row.ModelTechnique != "none" ? $" ({row.ModelTechnique})" : "")} -- {row.Storyline}"
                : row.Phase == ExplanationPhase.Pending
                    ? (row.IsExplaining ? "Tier 2: explaining now" : $"Tier 2: queued for its explanation")
                    : "Tier 2: " + (row.PhaseDetail.Length > 0 ? row.PhaseDetail : "no explanation");
        var agreement = row?.TierAgreement ?? "";

        return new RouteView
        {
            Time = route.At.ToLocalTime().ToString("HH:mm:ss"),
            Title = route.Title.Length > 0 ? route.Title : route.Id,
            SeverityLabel = route.Severity,
            SeverityBrush = Palette.Text(severity),
            SeverityBgBrush = Palette.Background(severity),
            FirstRead = firstRead,
            Routing = routing,
            Rank = route.Rank,
            Deep = deep,
            Agreement = agreement,
            AgreementBrush = agreement switch
            {
                "the two tiers agree" => Palette.Res("AegisSuccessBrush"),
                "the deep tier overruled the first read" => Palette.Res("AegisWarningBrush"),
                _ => Palette.Res("AegisInfoBrush"),
            },
            Disagreement = route.Disagreement.Length > 0 ? "Disagreement for the deep tier to settle: " + route.Disagreement : "",
        };
    }

    /// <summary>
    /// Clamps a future time to 0 s. Under a minute gives "12s ago"; under an hour gives rounded
    /// minutes, for example 130 s → 2.17 → "2m ago"; from an hour on it gives the local clock time
    /// as HH:mm.
    /// </summary>
    private static string Ago(DateTimeOffset at)
    {
        var seconds = Math.Max(0, (DateTimeOffset.Now - at).TotalSeconds);
        return seconds < 60 ? $"{seconds:F0}s ago" : seconds < 3600 ? $"{seconds / 60:F0}m ago" : at.ToLocalTime().ToString("HH:mm");
    }

    private void RefreshState()
    {
        var engine = _engine!;
        var telemetry = engine.Subsystems.FirstOrDefault(s => s.Name == "Telemetry");
        // The badge reflects the subsystem named "Telemetry": its state when connected, "not
        // reported" when that subsystem is missing, and "off" when disconnected. Only the exact
        // state "live" gets the success colours.
        var state = engine.IsConnected ? telemetry?.State ?? "not reported" : "off";
        var live = state == "live";
        StateText.Text = state;
        StateBadge.Background = Palette.Res(live ? "AegisSuccessBgBrush" : "AegisWarningBgBrush");
        StateText.Foreground = Palette.Res(live ? "AegisSuccessBrush" : "AegisWarningBrush");
        StateDetail.Text = engine.IsConnected
            ? "Telemetry: " + (telemetry?.Detail ?? "not reported by the engine")
            : "The engine service is not running, so nothing below is moving.";
    }

    private void RefreshFlow()
    {
        var engine = _engine!;
        if (!engine.IsConnected)
        {
            Flow.ItemsSource = null;
            FileFlow.ItemsSource = null;
            _stages = null;
            _fileStages = null;
            Funnel.Text = "not connected to the engine service";
            return;
        }

        // With no reported service start, the cutoff is MaxValue, so no row qualifies and every
        // incident count shows 0.
        var started = engine.ServiceStarted ?? DateTimeOffset.MaxValue;
            var window = engine.Detections.Where(r => r.Observed >= started).ToList();
            // The counts become lower bounds only when the buffer is full and even its oldest row
            // is from this run, since older rows could have been dropped.
            var floor = engine.Detections.Count >= RowLimit && window.Count == engine.Detections.Count;

            // The buffer holds incident rows and file-scan verdict rows together, told apart
            // only by the "file-" id prefix. File-scan outcomes get their own pipeline and
            // funnel, beside the incident one.
            var files = window.Where(r => r.Id.StartsWith("file-", StringComparison.Ordinal)).ToList();
            window = window.Where(r => !r.Id.StartsWith("file-", StringComparison.Ordinal)).ToList();
            var actions = window.Count(r => r.ResponseTone == ResponseTone.Positive);
            var triaged = window.Count(r => r.TriageState == "read");
            var explained = window.Count(r => r.Phase == ExplanationPhase.Explained);

            string CountText(int value) => floor ? $"{value}+" : value.ToString("N0");

            if (_stages is null)
            {
                _stages = new List<PipelineStage>
                {
                    new() { Glyph = "\uE950", Name = "Events", Unit = "inspected by every rule" },
                    new() { Glyph = "\uE8FD", Name = "Rule matches", Unit = "events that matched a rule" },
                    new() { Glyph = "\uE9D2", Name = "Detections", Unit = "matches grouped by process lineage" },
                    new() { Glyph = "\uE7EF", Name = "Actions taken", Unit = "stopped, suspended or quarantined" },
                    new() { Glyph = "\uE8A1", Name = "First read", Unit = "by the triage model, in seconds" },
                    new() { Glyph = "\uE945", Name = "Explained", Unit = "by the fine-tuned model", ArrowVisibility = Visibility.Collapsed },
                };
                Flow.ItemsSource = _stages;
            }

            // Events and matches come straight from engine counters and never get the "+" mark;
            // only counts taken from the buffered rows use CountText.
            _stages[0].Throughput = engine.EventsSeen.ToString("N0");
            _stages[1].Throughput = engine.EventsMatched.ToString("N0");
            _stages[2].Throughput = CountText(window.Count);
            _stages[3].Throughput = CountText(actions);
            _stages[4].Throughput = CountText(triaged);
            _stages[5].Throughput = CountText(explained);

            // File detection is its own pipeline: files scanned, matches against a ClamAV
            // or YARA signature, and a quarantine when one matches.
            if (_fileStages is null)
            {
                _fileStages = new List<PipelineStage>
                {
                    new() { Glyph = "\uE8A5", Name = "Files scanned", Unit = "by the real-time scanner" },
                    new() { Glyph = "\uE7BA", Name = "File threats", Unit = "matched a ClamAV or YARA signature" },
                    new() { Glyph = "\uE72E", Name = "Quarantined", Unit = "moved to the protected store", ArrowVisibility = Visibility.Collapsed },
                };
                FileFlow.ItemsSource = _fileStages;
            }

            _fileStages[0].Throughput = engine.FilesScanned.ToString("N0");
            _fileStages[1].Throughput = CountText(files.Count);
            _fileStages[2].Throughput = CountText(files.Count(r => r.ResponseTone == ResponseTone.Positive));

            // Uptime is split into whole hours and minutes, so 3725 s shows as "Up 1h 02m".
            var uptime = TimeSpan.FromSeconds(engine.UptimeSeconds);
            Funnel.Text = engine.EventsSeen == 0
                ? "nothing has been through the pipeline yet on this run"
                : $"Up {(int)uptime.TotalHours}h {uptime.Minutes:00}m. Every event is checked by every rule; the models are " +
                  $"offered only windows that already contain a detection, and {Explains()}. " +
                  "That is how on-device models stay affordable: they never see the stream." +
                  (engine.EventsFolded > 0
                      ? $" {engine.EventsFolded:N0} event(s) were folded before windowing -- exact repeats, and DLL opens " +
                        "already shown by the load that followed -- so incidents carry the activity, not the loader; rules saw every one."
                      : "") +
                  (floor ? $" This window keeps the newest {RowLimit} detections, so counts marked + are at least that many." : "");
    }

    /// <summary>
    /// The event-rate number shows "unknown" while the engine has no rate yet. The peak uses
    /// DefaultIfEmpty so an empty history reads 0 instead of throwing.
    /// </summary>
    private void RefreshRate()
    {
        var engine = _engine!;
        var history = engine.RateHistory;
        RateText.Text = $"{engine.EventRate?.ToString("N1") ?? "unknown"}";
        RateNote.Text = !engine.IsConnected
            ? "not connected to the engine service"
            : engine.EventRate is null
                ? "measuring: the rate needs three seconds of updates after connecting"
                : $"3-second average, one bar a second for the last {history.Count}s; peak {history.DefaultIfEmpty(0).Max():N1}/s";

        // The bar collection is reused. Surplus bars are removed from the front and missing ones
        // are appended, so bar i lines up with history[i] without re-creating the bars that
        // remain.
        if (RateBars.ItemsSource != _bars) RateBars.ItemsSource = _bars;
        while (_bars.Count > history.Count) _bars.RemoveAt(0);
        while (_bars.Count < history.Count) _bars.Add(new RateBar());

        // Bars scale against the largest value, with at least 1 as the divisor so an all-zero
        // history cannot divide by zero. Each bar is at least 1 px tall. History [2, 4, 8] gives
        // heights 19, 38 and 76.
        var max = Math.Max(1, history.DefaultIfEmpty(0).Max());
        for (var i = 0; i < history.Count; i++)
        {
            _bars[i].Height = Math.Max(1, BarArea * history[i] / max);
            _bars[i].Tip = $"{history[i]:N1} events/s";
        }
    }

    private void RefreshMix()
    {
        var counts = _engine!.EventsByKind;
        var total = counts.Values.Sum();
        // The key is built in ordinal order of kind, so a change only in the dictionary's
        // enumeration order does not rebind. The displayed list is sorted by count instead, so 30
        // of 120 events shows as 25 %.
        var key = string.Join("|", counts.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => $"{k.Key}={k.Value}"));
        if (key != _mixKey)
        {
            _mixKey = key;
            Mix.ItemsSource = total == 0
                ? null
                : counts.OrderByDescending(k => k.Value).Select(k => new KindShare { Kind = k.Key, Count = k.Value, Percent = 100d * k.Value / total }).ToList();
        }
        MixNote.Text = !_engine.IsConnected ? "not connected to the engine service"
            : total == 0 ? "no events yet on this run"
            : "by payload kind since the service started; 'sysmon' is every Sysmon event id together";
    }

    /// <summary>
    /// The reported threshold is lowercased to fit mid-sentence in the funnel text.
    /// </summary>
    private string Explains() => _engine!.ExplanationThresholdKnown
        ? "explain incidents rated " + _engine.ExplanationThreshold.ToLowerInvariant() + " or above"
        : "explain incidents at a threshold the engine did not report";

    /// <summary>
    /// One health row per engine subsystem, where only the state "off" counts as failed, plus a
    /// final row built here for the reasoning accounting. When ReasoningConserved is false, that
    /// row is shown as degraded, failed and "LOST WORK".
    /// </summary>
    private List<LayerHealth> BuildLayers()
    {
        var layers = new List<LayerHealth>();
        foreach (var subsystem in _engine!.Subsystems)
        {
            layers.Add(new LayerHealth
            {
                Glyph = subsystem.Glyph,
                Name = subsystem.Name,
                Role = subsystem.Detail,
                Status = subsystem.StateLabel,
                Degraded = subsystem.IsDegraded,
                Failed = subsystem.State == "off",
            });
        }
        layers.Add(new LayerHealth
        {
            Glyph = "\uE73E",
            Name = "Explanation accounting",
            Role = "every window submitted for explanation is accounted for exactly once",
            Metric = _engine.ReasoningConserved ? "balanced" : "LOST WORK",
            Status = _engine.ReasoningConserved ? "conserved" : "violated",
            Degraded = !_engine.ReasoningConserved,
            Failed = !_engine.ReasoningConserved,
        });
        return layers;
    }

}
