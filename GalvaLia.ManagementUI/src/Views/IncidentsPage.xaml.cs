using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaLia.Engine.Contract;
using GalvaLia.Engine.Ipc;
using GalvaLia.ManagementUI.Models;
using GalvaLia.ManagementUI.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace GalvaLia.ManagementUI.Views;

public sealed partial class IncidentsPage : Page
{
    private readonly EngineCommandClient _commands = new();
    private LiveDetectionService? _engine;

    // A detection burst is refreshed at most once per second while it lasts, so the grouping above
    // untidies itself as the storm dies down instead of freezing at the count it first grouped.
    private readonly DispatcherQueueTimer _floodTimer;

    public IncidentsPage()
    {
        InitializeComponent();

        // Without a started engine the page shows only this caption. The timer and the event
        // handlers are then never set up, and Refresh returns at once because _engine stays null.
        if (!LiveEngine.IsStarted)
        {
            SubTitle.Text = "engine not started";
            return;
        }

        _engine = LiveEngine.Current;
        Rows.ItemsSource = _engine.Detections;
        HideDismissed.IsOn = _engine.HideDismissed;

        _engine.PropertyChanged += OnEngineChanged;
        _engine.Detections.CollectionChanged += OnRowsChanged;

        // The timer has to exist before the Refresh at the end of the constructor, because
        // GroupBursts starts or stops it on that first pass.
        _floodTimer = DispatcherQueue.CreateTimer();
        _floodTimer.Interval = TimeSpan.FromSeconds(1);
        _floodTimer.Tick += (_, _) => Refresh();

        // The engine outlives this page and a new page is built on every visit. Without unhooking
        // here, every closed page would go on handling engine events and its timer would keep
        // ticking.
        Unloaded += (_, _) =>
        {
            _engine.PropertyChanged -= OnEngineChanged;
            _engine.Detections.CollectionChanged -= OnRowsChanged;
            _floodTimer.Stop();
        };

        Refresh();
    }

    private void OnRowsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only added rows need their filter, group and stripe flags worked out. Removals and moves
        // leave the existing flags valid.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add) Refresh();
    }

    private bool _refreshQueued;

    // The model's reasoning and the event rate change with nearly every event and do not touch the
    // rows, so they are ignored. Any other change of the engine queues one refresh; further changes
    // that arrive before it has run do not queue another.
    private void OnEngineChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(LiveDetectionService.Reasoning)
            or nameof(LiveDetectionService.EventRate)
            or nameof(LiveDetectionService.RateHistory))
        {
            return;
        }

        // Coalesces a burst of engine changes into one pending refresh.
        if (_refreshQueued) return;
        _refreshQueued = true;

        // Low rather than Normal: loading the event log fills this queue with far more than a second
        // of redraws to do, and queued at Normal they ran ahead of everything else there is, which
        // left the window with nothing to draw at all until they were done.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // The flag is cleared before Refresh runs, so a change raised during the refresh
            // queues a new one rather than being lost.
            _refreshQueued = false;
            Refresh();
        });
    }

    private void Refresh()
    {
        if (_engine == null) return;

        bool hideDismissed = HideDismissed.IsOn;
        // The indexes follow the order of the SeverityFilter items in the XAML. Unknown means no
        // severity floor.
        Severity floor = SeverityFilter.SelectedIndex switch
        {
            1 => Severity.High,
            2 => Severity.Critical,
            _ => Severity.Unknown,
        };
        string search = SearchBox.Text ?? "";

        int dismissed = 0, searched = 0;

        foreach (var row in _engine.Detections)
        {
            if (row.Dismissed) dismissed++;

            // A dismissed row is hidden only while the toggle is on. Its dismissed count still
            // goes into the caption either way.
            row.HiddenByFilter = hideDismissed && row.Dismissed;
            row.HiddenBySearch = (floor != Severity.Unknown && SeverityRank(row.Severity) < SeverityRank(floor)) ||
                                 !row.Matches(search);

            // Counts only rows the search or severity hid on their own, so a dismissed row that is
            // already hidden is not counted twice.
            if (row.HiddenBySearch && !row.HiddenByFilter) searched++;
        }

        // Nested, so a file that turns out to be part of a detection burst no longer shows a
        // detection of its own at all rather than merely a note saying it did.
        GroupBursts();

        int total = _engine.Detections.Count;
        // Grouping is left out here. A page whose rows are all folded into groups still counts as
        // showing something and does not get the empty state.
        int shown = _engine.Detections.Count(r => !r.HiddenByFilter && !r.HiddenBySearch);
        var culture = CultureInfo.CurrentCulture;
        int rows = _engine.Detections.Count(r => !r.HiddenByFilter && !r.HiddenBySearch && !r.HiddenByGroup);
        // Each group counts its lead as well. A lead with 3 members adds 4.
        int inGroups = _engine.Detections.Where(r => r.GroupMembers > 0).Sum(r => r.GroupMembers + 1);
        int inFlood = _engine.Detections.Where(r => r.Flood != null).Sum(r => r.Flood!.Files);

        // Stripes are numbered over visible rows only, so hidden rows do not break the
        // alternation. Hidden rows keep their old stripe value.
        int band = 0;
        foreach (var row in _engine.Detections)
            if (!row.HiddenByFilter && !row.HiddenBySearch && !row.HiddenByGroup)
                row.Striped = band++ % 2 == 1;

        SubTitle.Text = $"{rows} row(s) ({total} detection(s){(inGroups > 0 ? $", {inGroups} in groups" : "")}{(inFlood > 0 ? $", {inFlood} arriving in a flood" : "")}, {dismissed} dismissed{(hideDismissed ? ", hidden" : "")}{(searched > 0 ? $", {searched} filtered out" : "")}) - {_engine.EventsSeen.ToString("N0", culture)} events seen - explanations: {_engine.QueueText}";

        EmptyState.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (shown == 0)
        {
            // Rows that exist but are all filtered out get a different message from an engine that
            // holds none.
            if (total != 0)
            {
                EmptyTitle.Text = "Nothing matches";
                EmptyDetail.Text = $"All {total} incident(s) are hidden by the search, the severity filter or Hide dismissed. Clear them to see everything.";
            }
            else
            {
                EmptyTitle.Text = _engine.IsConnected ? "No incidents" : "Not connected to the engine";
                EmptyDetail.Text = _engine.IsConnected
                    ? "Nothing has been detected while this window has been connected, and the engine holds no earlier incidents. Detections appear here the moment a rule or signature matches."
                    : "The GalvaLia engine service is not running, so no incidents can be shown. Start the GalvaLia.Engine service.";
            }
            // One glyph is used for connected with nothing detected, and the other for every other
            // empty state.
            EmptyIcon.Glyph = _engine.IsConnected && total == 0 ? "\uE73E" : "\uE721";
        }

        AttributionBar.Message = AttributionText.For(
            _engine.RuleCensus, _engine.RuleAuthorCount, _engine.LocalRuleCount,
            _engine.YaraCensus, _engine.YaraAuthorCount);
    }

    // Several matches on one file are one incident, and one file on its own beside a storm of
    // similar detections is part of that storm. Grouping the storm keeps one incident for one
    // detection per kind of behaviour instead of 270 rows that all say Persistence High.
    private void GroupBursts()
    {
        var plan = BurstGrouping.Plan(
            _engine!.Detections.Select(r => new BurstItem(
                r.Id,
                r.RuleName,
                string.IsNullOrWhiteSpace(r.SubjectPath) ? null : Path.GetDirectoryName(r.SubjectPath),
                r.ResponseHeadline,
                r.Observed,
                r.GroupOpen,
                r.FileStopped,
                !r.HiddenByFilter && !r.HiddenBySearch)),
            DateTimeOffset.Now);

        // Ids are compared ordinally, the same way the plan keys its lookups.
        var members = plan.MembersByLead.Values.SelectMany(m => m).ToHashSet(StringComparer.Ordinal);

        foreach (var row in _engine.Detections)
        {
            row.HiddenByGroup = plan.Hidden.Contains(row.Id);
            row.IsGroupMember = members.Contains(row.Id);
            // Rows outside any group get an empty list, never null. The confirmation and status
            // texts read its Count directly.
            row.GroupMemberIds = plan.MembersByLead.TryGetValue(row.Id, out var m) ? m : [];
            row.Flood = plan.FloodByLead.TryGetValue(row.Id, out var flood) ? flood : null;
        }

        // A flood keeps bringing in detections after this group was first drawn, and a quiet
        // storm finished leaving its gauge behind, so the grouping above has to be redrawn.
        if (plan.FloodByLead.Count > 0) _floodTimer?.Start();
        else _floodTimer?.Stop();
    }

    private void OnToggleGroup(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row)
        {
            row.GroupOpen = !row.GroupOpen;
            Refresh();
        }
    }

    private static int SeverityRank(Severity s) => s switch
    {
        Severity.Critical => 5,
        Severity.High => 4,
        Severity.Medium => 3,
        Severity.Low => 2,
        Severity.Informational => 1,
        _ => 0,
    };

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => Refresh();
    /// <summary>
    /// SelectedIndex="0" in the XAML can raise this event while the page is still loading, before
    /// _engine is set.
    /// </summary>
    private void OnSeverityFilterChanged(object sender, SelectionChangedEventArgs e) { if (_engine != null) Refresh(); }

    // A user setting, not a page state: the page is rebuilt every time it is opened, so the choice has
    // to be written where it is kept or it would only last until the next time this window is closed.
    private void OnHideDismissed(object sender, RoutedEventArgs e)
    {
        // Setting IsOn in the constructor can also raise Toggled. That only writes back the value
        // just read from the engine.
        if (_engine != null) _engine.HideDismissed = HideDismissed.IsOn;
        Refresh();
    }

    private void OnFoldAll(object sender, RoutedEventArgs e) => SetExpanded(false);
    private void OnExpandAll(object sender, RoutedEventArgs e) => SetExpanded(true);

    private void SetExpanded(bool expanded)
    {
        if (_engine == null) return;
        foreach (var row in _engine.Detections) row.IsExpanded = expanded;
    }

    private void OnToggleRow(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is { } row) row.IsExpanded = !row.IsExpanded;
    }

    private static DetectionRow? RowOf(object sender)
        => (sender as FrameworkElement)?.DataContext as DetectionRow;

    // One wording for the outcome of every action, so none of them reports in its own style.
    private async Task Run(DetectionRow row, EngineCommand command, string doing)
    {
        // Busy and the status are set before the await so the row shows the action at once. The
        // finally block clears Busy whether the command succeeds, fails or throws.
        row.Busy = true;
        row.ActionStatus = doing;
        try
        {
            // The wait is capped at 60 s and cannot be cancelled, so leaving the page does not
            // abandon a command that has already been sent.
            var result = await _commands.SendAsync(command, TimeSpan.FromSeconds(60), CancellationToken.None);
            // A success shows only the detail. A failure is prefixed with its outcome.
            row.ActionStatus = (result.Ok ? "" : result.Outcome + ": ") + result.Detail;
        }
        catch (Exception ex)
        {
            row.ActionStatus = "failed: " + ex.Message;
            App.Log($"Command {command.Kind} for {row.Id} failed: {ex}");
        }
        finally
        {
            row.Busy = false;
        }
    }

    // Restoring, deleting, resuming, force-killing and declaring safe ask first. The other actions do not.
    private Task<bool> Confirm(string title, string body, string action)
        => Dialogs.ConfirmAsync(XamlRoot, title, body, action);

    private async void OnIncidentAction(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not IncidentButton button
            || button.Row is not DetectionRow row) return;

        var command = IncidentButtons.Command(button.Kind, row.Id, row.QuarantineId, row.SuspensionId, row.GroupMemberIds);
        // A kind the command builder does not know produces no command. The user is told, and
        // nothing is sent.
        if (command == null)
        {
            row.ActionStatus = $"failed: '{button.Kind}' is not a command this version of the app can send.";
            return;
        }

        // Kinds that have no confirmation run straight away. If the dialog is declined, nothing is
        // sent and the row's status is left unchanged.
        if (Confirmation(button, row) is var (title, body) && !await Confirm(title, body, button.Label)) return;
        await Run(row, command, Doing(button, row));
    }

    /// <summary>
    /// A null result means the action needs no confirmation.
    /// </summary>
    private static (string Title, string Body)? Confirmation(IncidentButton button, DetectionRow row) => button.Kind switch
    {
        "restore" => ($"Restore this file?",
            $"This puts {row.SubjectPath} back where it was. It was quarantined because '{row.TitledRule}' " +
            "matched it. Restore it only if you are sure it is safe."),
        "delete" or "delete_file" or "delete_file_and_written" => ($"{button.Label}?",
            $"{button.Tip} The record of what was removed, when and why is kept."),
        "resume" => ("Resume this process?",
            $"The process was paused because '{row.TitledRule}' matched it. Resuming lets it run again. " +
            "The detection stands either way."),
        "force_kill" or "force_kill_tree" => ($"{button.Label}?", button.Tip),
        "declare_safe" when row.GroupMemberIds.Count > 0 => ($"Declare these {row.GroupMemberIds.Count + 1} files safe?",
            $"{row.SubjectPath}\nand {row.GroupMemberIds.Count} more file(s) of this burst.\n\n" +
            $"'{row.TitledRule}' matched them. Each is declared safe and each one's incident dealt with on its own. {button.Tip} " +
            "Quick scans then skip them. The declaration is recorded with your account."),
        "declare_safe" => ("Declare this file safe?", row.SubjectPath +
            $"\n\n'{row.TitledRule}' matched it. {button.Tip} " +
            "Quick scans then skip it. The declaration is recorded with your account."),
        _ => null,
    };

    /// <summary>
    /// Kinds not listed fall back to the lower-cased button label, for example "Delete" becomes
    /// "delete...".
    /// </summary>
    private static string Doing(IncidentButton button, DetectionRow row) => button.Kind switch
    {
        "quarantine" => "quarantining " + row.SubjectPath + "...",
        "restore" => "restoring...",
        "explain" => "asking the model to explain this now...",
        "stop" => "asking it to close (up to 10 s)...",
        "dismiss" when row.GroupMemberIds.Count > 0 => $"dismissing this and {row.GroupMemberIds.Count} more file(s)...",
        "dismiss" => "dismissing...",
        "declare_safe" when row.GroupMemberIds.Count > 0 => $"declaring this and {row.GroupMemberIds.Count} more file(s) safe...",
        _ => button.Label.ToLowerInvariant() + "...",
    };
}
