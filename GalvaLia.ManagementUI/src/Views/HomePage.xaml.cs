using System.Linq;
using GalvaLia.ManagementUI.Models;
using GalvaLia.ManagementUI.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace GalvaLia.ManagementUI.Views;

/// <summary>
/// The home page, which is the status of protection: what is active, what
/// is not, and anything that wants attention - nothing more.
///
/// Every reading comes from the engine, and only when it is connected:
/// this surface never draws a reassuring status bar or a count it has not
/// measured. The status's colour, icon and wording all turn on whether the
/// engine is up.
/// </summary>
public sealed partial class HomePage : Page
{
    private readonly LiveDetectionService? _engine;
    private string _subsystemsKey = "";

    public HomePage()
    {
        InitializeComponent();

        if (!LiveEngine.IsStarted)
        {
            Headline.Text = "Starting up";
            // _engine stays null, so Refresh never runs and no handler is attached. This page does
            // not update itself when the engine later starts.
            return; // the engine has not been started; there is nothing to show yet
        }

        _engine = LiveEngine.Current;
        _engine.PropertyChanged += OnEngineChanged;
        // The handler is removed on unload, so a page that has been navigated away from stops
        // being kept alive and redrawn by the engine's events.
        Unloaded += (_, _) => _engine.PropertyChanged -= OnEngineChanged;
        Refresh();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // This runs on every navigation, whereas the constructor runs once per page instance.
        Advisory.Apply(AdvisoryBar);
    }

    // Reasoning, event rate and rate history change often while the engine
    // is under load, and nothing on this page shows them, so redrawing the
    // page for them would be wasted work.
    private void OnEngineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(LiveDetectionService.Reasoning)
            or nameof(LiveDetectionService.EventRate) or nameof(LiveDetectionService.RateHistory))
        {
            return;
        }
        Refresh();
    }

    private static Brush Res(string key) => Palette.Res(key);

    private void Refresh()
    {
        if (_engine is null) return;

        Headline.Text = _engine.ProtectionHeadline;

        string tone, glyph;
        if (!_engine.IsConnected)
        {
            // Down and restarting are different problems.
            if (_engine.IsRestarting) { tone = "AegisWarningBrush"; glyph = "\uE72C"; } // Refresh
            else                      { tone = "AegisDangerBrush";  glyph = "\uE711"; } // Cancel
        }
        else if (_engine.IsBuildingUp)
        {
            tone = "AegisWarningBrush"; glyph = "\uE895"; // Sync
        }
        else
        {
            // Green means healthy, not merely connected: a degraded
            // subsystem must not be buried under a cheerful bar.
            tone = _engine.AnyDegraded ? "AegisWarningBrush" : "AegisSuccessBrush";
            glyph = _engine.AnyDegraded ? "\uE7BA" : "\uEA18"; // Warning / Shield
        }

        // While the engine is held, the buttons that lead on from here are
        // disabled.
        bool navigationEnabled = !_engine.IsHeld;
        ReviewButton.IsEnabled = navigationEnabled;
        LiveButton.IsEnabled = navigationEnabled;
        ScanButton.IsEnabled = navigationEnabled;

        StatusRing.Stroke = Res(tone);
        StatusHalo.Fill = Res(tone);
        StatusIcon.Foreground = Res(tone);
        StatusIcon.Glyph = glyph;

        HeadlineDetail.Text = !_engine.IsConnected
            ? _engine.IsRestarting
                ? "The GalvaLia engine service is restarting, as it does when setup finishes or its configuration changes. Detection resumes when it is back."
                : "The GalvaLia engine service is not running, so nothing is being detected. Start the GalvaLia.Engine service."
            : !_engine.HasStatus
                ? "Connected to the engine; waiting for its first status report."
                : _engine.IsBuildingUp
                    ? "The engine is " + _engine.ProtectionDetail
                    : $"Engine up {LiveDetectionService.Uptime(_engine.UptimeSeconds)}. Sigma rules: {_engine.RuleCensus}. YARA rules: {_engine.YaraCensus}.";

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        int detections = _engine.Detections.Count;

        // The held buffer caps; past the cap has to read as "there may be
        // more", or the count is mistaken for a total.
        DetectionCount.Text = detections >= 200
            ? "200+"
            : detections.ToString("N0", culture);

        // Each count reads as a dash until the engine is connected; this
        // panel never invents a number.
        EventCount.Text = _engine.IsConnected ? _engine.EventsSeen.ToString("N0", culture) : "-";
        RuleCount.Text  = _engine.IsConnected
            && _engine.RuleCensus.Split(' ') is [var n, ..] && int.TryParse(n, out _) ? n : "-";
        QueueCount.Text = _engine.IsConnected ? _engine.QueueDepth.ToString("N0", culture) : "-";

        RefreshIncidents();

        var subsystems = _engine.Subsystems;
        var key = string.Join("\n", subsystems.Select(s => $"{s.Name}|{s.State}|{s.Detail}|{s.Note}"));
        // The list is rebound only when some name, state, detail or note changes. Rebinding on
        // every engine notification would rebuild every subsystem card on each refresh.
        if (key != _subsystemsKey) { _subsystemsKey = key; SubsystemList.ItemsSource = subsystems; }

        // The first degraded one, so the attention card has one subject and
        // a page full of cards does not train people to ignore the colour.
        var worst = subsystems.FirstOrDefault(s => s.IsDegraded);
        // While the engine is still starting (no report yet, building up,
        // or up for less than ten minutes), a degraded subsystem is
        // expected and is not flagged as a problem.
        bool startingUp = _engine.IsConnected && worst is not null
            && (!_engine.HasStatus || _engine.IsBuildingUp || _engine.UptimeSeconds < 600);

        StartupNote.Visibility = _engine.IsHeld || startingUp
            ? Visibility.Visible : Visibility.Collapsed;

        // While building up, the headline detail already carries the engine's own progress text,
        // so the ramp bar would only repeat it.
        if (startingUp && !_engine.IsBuildingUp)
        {
            // worst cannot be null here, because startingUp requires it.
            RampBar.Message = worst!.Name + " is still coming up. GalvaLia brings its defences online in stages after it starts, and this is slower on a slower machine. Full protection is reached once every subsystem below reads live; nothing leaves this machine while it does.";
            RampBar.IsOpen = true;
        }
        else
        {
            RampBar.IsOpen = false;
        }

        // The attention card is hidden during start-up as well as when nothing is degraded, so an
        // expected ramp-up never reads as a fault.
        if (worst is null || startingUp)
        {
            AttentionSection.Visibility = Visibility.Collapsed;
            return;
        }
        AttentionSection.Visibility = Visibility.Visible;
        AttentionTitle.Text  = $"{worst.Name}: {worst.State}";
        AttentionDetail.Text = worst.Detail;
    }

    private void RefreshIncidents()
    {
        // Refresh returns earlier when _engine is null, so the null-forgiving operator holds only
        // while this is called from Refresh alone.
        var open = _engine!.Detections.Where(r => !r.Dismissed).ToList();
        int critical = open.Count(r => r.Severity == Severity.Critical);
        int high = open.Count(r => r.Severity == Severity.High);
        // Everything that is neither critical nor high is counted as lower, so the three parts
        // always add up to the open count.
        int lower = open.Count - critical - high;

        if (open.Count == 0)
        {
            IncidentsBadge.Background = Res("AegisSuccessBgBrush");
            IncidentsIcon.Foreground = Res("AegisSuccessBrush");
            IncidentsIcon.Glyph = "\uE73E"; // CheckMark
            IncidentsTitle.Text = "No open incidents";
            IncidentsDetail.Text = _engine.Detections.Count == 0
                ? "Nothing has been detected: the incident history is empty."
                : $"All {_engine.Detections.Count} incident(s) held here have been dismissed; their records are kept.";
            return;
        }

        // Critical and high share the red tone; below them the badge warns
        // rather than alarms.
        bool alarming = critical + high > 0;
        IncidentsBadge.Background = Res(alarming ? "AegisDangerBgBrush" : "AegisWarningBgBrush");
        IncidentsIcon.Foreground = Res(alarming ? "AegisDangerBrush" : "AegisWarningBrush");
        IncidentsIcon.Glyph = "\uE7BA";  // Warning
        IncidentsTitle.Text = $"{open.Count} open incident(s): " +
            string.Join(", ", new[]
            {
                critical > 0 ? $"{critical} critical" : "",
                high > 0 ? $"{high} high" : "",
                lower > 0 ? $"{lower} lower" : "",
            }.Where(p => p.Length > 0));

        // The first critical or high incident takes precedence over the first open one. "Latest"
        // assumes Detections is ordered newest first.
        var latest = open.FirstOrDefault(r => r.Severity is Severity.Critical or Severity.High) ?? open[0];
        string deal = latest.ResponseHeadline;
        IncidentsDetail.Text = $"Latest {latest.SeverityLabel}: {latest.TitledRule}" +
            (latest.RootImage.Length > 0 ? " on " + latest.RootImage : "") +
            $", at {latest.TimeText}." +
            (deal.Length > 0 ? " " + char.ToUpperInvariant(deal[0]) + deal[1..] + "." : "");
    }

    // The card's two buttons, which route to the incidents and to live
    // protection.
    private void Review_Click(object sender, RoutedEventArgs e) => Go("incidents");
    private void Layers_Click(object sender, RoutedEventArgs e) => Go("live");

    // The "Run a test" button jumps to the scan page.
    private void Scan_Click(object sender, RoutedEventArgs e) => Go("scan");

    /// <summary>
    /// If there is no main window instance, the click does nothing.
    /// </summary>
    private static void Go(string tag) => MainWindow.Instance?.SelectPage(tag);
}
