using GalvaLia.Engine.Contract;
using GalvaLia.Engine.Ipc;
using GalvaLia.ManagementUI.Models;
using GalvaLia.ManagementUI.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace GalvaLia.ManagementUI.Views;

public sealed partial class ScanPage : Page
{
    // Outcomes of scans that actually ran. Anything else a scan command's Outcome names failed before
    // the folder was walked, and filling in the scan panel on top of that failure would show a "clean"
    // result for a folder that never scanned.
    private static readonly HashSet<string> RanOutcomes = new(StringComparer.Ordinal)
        { "clean", "found", "incomplete", "cancelled", "abandoned" };

    // The engine's log, named in the note on files a scan could not examine.
    private static readonly string EngineLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalvaLia", "logs", "engine.log");

    /// <summary>
    /// Set only while this window's own Scan command is in flight. It counts toward Busy, and
    /// Render leaves the display alone while it is set, so it must be cleared before the final
    /// Render.
    /// </summary>
    private bool _sending;

    // The rows last shown, kept across redraws so rows that did not change are not re-created.
    private IReadOnlyList<ScanRow> _findingRows;
    private IReadOnlyList<UnexaminedRow> _unexaminedRows;

    // Set once the remembered path has been offered to the box, so a path the user types afterwards stands.
    private bool _pathRestored;

    public ScanPage()
    {
        InitializeComponent();

        // The service client may never have started; the page then draws as disconnected and
        // subscribes to nothing.
        if (LiveEngine.IsStarted)
        {
            var engine = LiveEngine.Current;
            engine.PropertyChanged += OnEngineChanged;
            // Unsubscribing on Unloaded keeps the long-lived engine object from holding this page
            // and redrawing it after it has gone.
            Unloaded += (_, _) => engine.PropertyChanged -= OnEngineChanged;
        }
        UpdateAvailability();
        Render(CurrentScan);
    }

    // Redraw when the service's connection or scan changes; a null or empty name means everything changed.
    // The scan itself lives in the service, not in this window.
    private void OnEngineChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(LiveDetectionService.IsConnected) or nameof(LiveDetectionService.Scan)
            or null or "")
        {
            Render(CurrentScan);
        }
    }

    private bool Connected => LiveEngine.IsStarted && LiveEngine.Current.IsConnected;
    /// <summary>
    /// When disconnected, an empty ScanLive is drawn instead of the service's last known scan, so a
    /// stale scan is never shown as current.
    /// </summary>
    private ScanLive CurrentScan => Connected ? LiveEngine.Current.Scan : new ScanLive();
    private bool Busy => _sending || CurrentScan.Running;

    // Scanning needs the service, and no scan running or being asked for.
    private void UpdateAvailability()
    {
        var connected = Connected;
        var busy = Busy;
        ScanSub.Text = connected
            ? "scans run in the GalvaLia service with ClamAV and YARA; hits are journalled and acted on"
            : "the GalvaLia engine service is not reachable, so scanning is unavailable";
        ScanBtn.IsEnabled = connected && !busy;
        PathBtn.IsEnabled = connected && !busy;
        QuickBox.IsEnabled = connected && !busy;
    }

    private void PathBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter starts a scan only when the Scan button itself would, so the key cannot bypass the
        // busy and connection checks.
        if (e.Key == VirtualKey.Enter && PathBtn.IsEnabled)
        {
            e.Handled = true;
            ScanPath_Click(sender, e);
        }
    }

    private void ShowBar(InfoBarSeverity severity, string title, string message)
    {
        EngineBar.Severity = severity;
        EngineBar.Title = title;
        EngineBar.Message = message;
        EngineBar.IsOpen = true;
    }

    // ---- choosing and starting ----

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (Busy)
        {
            return;
        }

        string folder;
        try
        {
            // An empty or null result means the user closed the dialog without choosing.
            folder = FolderDialog.Pick(App.MainWindowHandle, "Choose a folder to scan");
        }
        catch (Exception error)
        {
            ShowBar(InfoBarSeverity.Error, "Could not open the folder dialog",
                $"{error.GetType().Name} 0x{error.HResult:X8}" +
                $"{(error.Message.Length > 0 ? ": " + error.Message.TrimEnd('.') : "")}. " +
                "Type the folder in the box below instead, or run: aegis-service scan <folder>.");
            return;
        }

        if (string.IsNullOrEmpty(folder))
        {
            ShowBar(InfoBarSeverity.Informational, "No folder chosen", "Nothing was scanned.");
            return;
        }

        PathBox.Text = folder;
        await ChooseKindAndScanAsync(folder).ConfigureAwait(true);
    }

    private async void ScanPath_Click(object sender, RoutedEventArgs e)
    {
        if (Busy)
        {
            return;
        }
        // Whitespace goes first, then quotes, so a pasted path like  "C:\Data"  becomes C:\Data.
        // Directory.Exists is checked here in this process, as this user.
        var folder = (PathBox.Text ?? "").Trim().Trim('"');
        if (folder.Length == 0 || !Directory.Exists(folder))
        {
            ShowBar(InfoBarSeverity.Error, "Not a folder",
                (folder.Length == 0 ? "Type a folder path, or use Choose folder." : folder + " is not a folder this user can see."));
            return;
        }
        await ChooseKindAndScanAsync(folder).ConfigureAwait(true);
    }

    private async Task ChooseKindAndScanAsync(string folder)
    {
        EngineBar.IsOpen = false;

        bool? quick;
        try
        {
            quick = await AskScanKindAsync(folder).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            // If the dialog itself will not show, take the checkbox's choice rather than nothing at all.
            App.Log($"Scan kind dialog failed: {error}");
            // WinUI throws if a second ContentDialog is shown while one is open, which is one way
            // this can fail.
            quick = QuickBox.IsChecked ?? false;
        }

        if (quick is null)
        {
            ShowBar(InfoBarSeverity.Informational, "Scan not started", "Nothing was scanned.");
            return;
        }

        // The choice is written back to the checkbox, which sets the dialog's default button next
        // time.
        QuickBox.IsChecked = quick.Value;
        await ScanAsync(folder, quick.Value).ConfigureAwait(true);
    }

    // A full scan examines every file; a quick one skips files Windows itself ships. There is no safe
    // default, because the difference is between examining everything and examining less, so the user
    // is asked each time rather than relying on the remembered checkbox.
    private async Task<bool?> AskScanKindAsync(string folder)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Scan this folder?",
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = folder + "\n\n" +
                    "A full scan examines every file in it. A quick scan skips files under the Windows folder " +
                    "that are signed by Microsoft, and the result says how many it skipped.",
            },
            PrimaryButtonText = "Full scan",
            SecondaryButtonText = "Quick scan",
            CloseButtonText = "Cancel",
            DefaultButton = (QuickBox.IsChecked ?? false) ? ContentDialogButton.Secondary : ContentDialogButton.Primary,
        };

        var choice = await dialog.ShowAsync();
        return choice switch
        {
            ContentDialogResult.Primary => false,
            ContentDialogResult.Secondary => true,
            _ => null,
        };
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Disable Stop at once; the redraw that disables it when the service reports cancelling may come later.
        CancelBtn.IsEnabled = false;
        // This reads the path of the scan the service reports now, which is the one the Cancel
        // command stops.
        ProgressText.Text = "stopping the scan of " + CurrentScan.Path + "...";
        try
        {
            var result = await new EngineCommandClient().SendAsync(
                new EngineCommand { Kind = EngineCommandKind.ScanCancel }, TimeSpan.FromSeconds(15))
                .ConfigureAwait(true);
            // not_running just means the service already finished between the click and this call.
            if (!result.Ok && result.Outcome != "not_running")
            {
                ShowBar(InfoBarSeverity.Error, "Could not cancel the scan", result.Detail);
            }
        }
        catch (Exception error)
        {
            App.Log($"Scan cancel failed: {error}");
            ShowBar(InfoBarSeverity.Error, "Could not cancel the scan", error.Message);
        }
        // This redraws from whatever the service reports after the command. If the scan is still
        // cancelling, DrawRunning keeps Stop disabled.
        Render(CurrentScan);
    }

    private async Task ScanAsync(string folderPath, bool quick)
    {
        _sending = true;
        EngineBar.IsOpen = false;
        // Indeterminate until the service reports a fraction; DrawRunning takes over once it does.
        Bar.IsIndeterminate = true;
        ProgressText.Text = $"asking the GalvaLia service to {(quick ? "quick-" : "")}scan {folderPath}...";
        // _sending is already set, so this disables the scan controls before the first await.
        UpdateAvailability();

        EngineCommandResult result = null;
        Exception failure = null;
        try
        {
            // A scan can run for hours; the service reports how far it has got well before this returns.
            result = await new EngineCommandClient().SendAsync(new EngineCommand
            {
                Kind = EngineCommandKind.Scan,
                Path = folderPath,
                Quick = quick,
            }, TimeSpan.FromHours(12)).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            App.Log($"Scan of {folderPath} failed: {error}");
            failure = error;
        }

        // This must be cleared before the Render below, or Render would return early and leave the
        // "asking..." text showing.
        _sending = false;

        // A failure is shown only while no scan is running; a running scan shows its own progress.
        if (failure is not null)
        {
            // If the service reports the scan as running even though the command failed, the
            // running scan's progress is shown instead of an error.
            if (!CurrentScan.Running)
            {
                ShowBar(InfoBarSeverity.Error, "Scan did not run",
                    failure.Message);
            }
        }
        else if (result is not null && !RanOutcomes.Contains(result.Outcome))
        {
            // The command returned but the scan never walked the folder. The service's detail says why;
            // showing a clean result for a folder that was never scanned would be wrong.
            ShowBar(InfoBarSeverity.Error, "Scan did not run", result.Detail);
        }
        else if (result is not null && !Connected)
        {
            // Without a connection the service never reports the scan, so the returned result is all there is.
            ShowResult(result, folderPath);
        }
        // Render runs on every path, so the controls are re-enabled and the live or last scan is
        // drawn once the command has ended.
        Render(CurrentScan);
    }

    // ---- progress ----

    private void Render(ScanLive scan)
    {
        UpdateAvailability();
        if (scan.Running)
        {
            DrawRunning(scan);
            return;
        }
        // Stop and the current-file line belong only to a running scan.
        CancelBtn.Visibility = Visibility.Collapsed;
        CurrentText.Visibility = Visibility.Collapsed;

        // While this window's own command is in flight the service reports nothing for that folder
        // yet, so what is shown stands until the command returns.
        if (_sending)
        {
            return;
        }

        // Any state that is not running and not sending leaves the bar determinate.
        Bar.IsIndeterminate = false;
        var last = scan.Last;
        // Only a last result whose outcome shows that the scan ran is drawn. Anything else leaves
        // the bar and text blank.
        if (last is not null && RanOutcomes.Contains(last.Outcome))
        {
            // Offer the remembered path once; ScanNotes.PathToShow decides whether it replaces the box's text.
            if (!_pathRestored)
            {
                _pathRestored = true;
                PathBox.Text = ScanNotes.PathToShow(PathBox.Text, scan.LastPath);
            }
            ShowResult(last, scan.LastPath);
            // A missing fraction draws as an empty bar.
            Bar.Value = (scan.Fraction ?? 0) * 100;
            // The duration is shown only when both times are known. For example, started 10:00:00
            // and ended 10:17:20 gives " after 17 min 20 s".
            var took = scan.LastFinishedAt is { } ended && scan.StartedAt is { } began
                ? " after " + Duration((ended - began).TotalSeconds) : "";
            ProgressText.Text = scan.LastFinishedAt is { } closed
                ? $"last scan: {scan.LastPath}, ended at {closed.ToLocalTime():HH:mm:ss}{took}"
                : "last scan: " + scan.LastPath;
            return;
        }
        Bar.Value = 0;
        ProgressText.Text = "";
    }

    // The status line of a running scan: what it is doing, how far it has got, how many findings so far
    // and, once the service has one, an estimate of the time left.
    private void DrawRunning(ScanLive scan)
    {
        // Forget the rows shown, so the next result builds its own.
        _findingRows = null;
        _unexaminedRows = null;
        PathBox.Text = scan.Path;
        Results.Visibility = Visibility.Collapsed;
        CancelBtn.Visibility = Visibility.Visible;
        // Stop stays disabled while the service is already cancelling, so it also stays disabled
        // after a redraw.
        CancelBtn.IsEnabled = scan.State != "cancelling";
        // Until the service reports a fraction, the bar stays indeterminate rather than showing a
        // made-up value.
        Bar.IsIndeterminate = scan.Fraction is null;
        if (scan.Fraction is { } work)
        {
            Bar.Value = work * 100;
        }
        var how = scan.Quick ? "quick-scanning" : "scanning";
        ProgressText.Text = scan.State switch
        {
            "starting" => "getting ready to scan " + scan.Path + ": asking ClamAV for its signature version...",
            "listing" => $"listing {scan.Path}: {scan.Listed:N0} file(s) found so far...",
            "cancelling" => "stopping the scan of " + scan.Path + "; what it found so far stays recorded and acted on...",
            _ => $"{how} {scan.Path}: {scan.Done:N0} of {scan.Total:N0} file(s) done, {scan.Hits:N0} found so far (each recorded and acted on at once), " +
                 (scan.SecondsLeft is { } left ? "about " + Duration(left) + " left (estimate)" : "estimating the time left..."),
        };
        // The name of the file being examined now, so a scan that has stopped moving says where it is.
        // Only shown while scanning: the other states mean something else.
        CurrentText.Text = scan.Current.Length > 0 ? "now: " + scan.Current : "";
        // The text is set even when hidden, but it is shown only in the "scanning" state and only
        // with a non-empty name.
        CurrentText.Visibility = scan.State == "scanning" && scan.Current.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    // "44 s", "17 min 20 s", "1 h 03 min": the longest unit that still fits, with zero padding below hours.
    internal static string Duration(double seconds)
    {
        // Negative values clamp to 0. Math.Round rounds halves to even, so 44.5 gives "44 s".
        // 1040.4 gives "17 min 20 s", and 3780 gives "1 h 03 min".
        var whole = Math.Max(0, (long)Math.Round(seconds));
        return whole >= 3600 ? $"{whole / 3600} h {whole % 3600 / 60:D2} min"
            : whole >= 60 ? $"{whole / 60} min {whole % 60:D2} s"
            : $"{whole} s";
    }

    // ---- unexamined files ----

    // Asks the service to examine one unexamined file again, without the engine named as the one that
    // could not examine it, or with both engines when none is named.
    private async void RescanFile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not UnexaminedRow row)
        {
            return;
        }
        // The row's buttons stay disabled while the rescan is in flight. The finally block gives
        // them back whether it succeeded or not.
        row.CanRescan = false;
        // A named engine other than "ClamAV" is taken to mean YARA was the one that failed, so
        // ClamAV does the rescan.
        row.Status = row.Without.Length > 0
            ? $"Rescanning with {(row.Without == "ClamAV" ? "YARA" : "ClamAV")} only..."
            : "Rescanning with both engines...";
        try
        {
            var result = await new EngineCommandClient().SendAsync(new EngineCommand
            {
                Kind = EngineCommandKind.RescanFile,
                Path = row.Path,
                Without = row.Without,
            }, TimeSpan.FromMinutes(10)).ConfigureAwait(true);
            // UnexaminedRow.Describe turns the result into the row's text, given which engine was
            // left out.
            row.Status = UnexaminedRow.Describe(result, row.Without);
            App.Log($"Rescan of {row.Path} without {(row.Without.Length > 0 ? row.Without : "nothing")}: " +
                $"{result.Outcome}. {result.Detail}");
        }
        catch (Exception error)
        {
            App.Log($"Rescan of {row.Path} failed: {error}");
            row.Status = "Did not run: " + error.Message;
        }
        finally
        {
            row.CanRescan = true;
        }
    }

    // Declares one file that could not be examined safe, once the user confirms it.
    private async void DeclareSafeUnexamined_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not UnexaminedRow row)
        {
            return;
        }

        var confirmed = await Dialogs.ConfirmAsync(
            XamlRoot,
            "Declare this file safe?",
            row.Path + "\n\n" + row.Engines + " could not examine this file, so GalvaLia does not know whether it is " +
                "safe. Declare it safe only if you are certain it is." + "\n\nIt leaves this list. If GalvaLia can " +
                "read the file now, the declaration names its bytes: quick scans skip it, and no engine acts on " +
                "it, until they change. If it cannot, the declaration names its path: every scan passes it by " +
                "while it stays unreadable, and once it can be read it is examined like any other file. The " +
                "declaration is recorded with your account.",
            "Declare Safe").ConfigureAwait(true);
        if (!confirmed)
        {
            return;
        }

        row.CanRescan = false;
        row.Status = "Declaring safe...";
        var (declared, status) = await SendDeclareSafeAsync(row.Path).ConfigureAwait(true);
        row.Status = status;
        // A recorded declaration leaves the row's buttons disabled; a failure gives them back.
        row.CanRescan = !declared;
    }

    // Declares every listed file that could not be examined safe in one confirmed pass, each row
    // reporting its own outcome.
    private async void DeclareAllUnexamined_Click(object sender, RoutedEventArgs e)
    {
        // Only rows that still have their buttons enabled are taken. The list is copied, so a
        // redraw that replaces _unexaminedRows during the pass does not change what this loop
        // walks.
        var rows = (_unexaminedRows ?? Array.Empty<UnexaminedRow>()).Where(r => r.CanRescan).ToList();
        var targets = ScanNotes.ToDeclare(rows.Select(r => (r.Path, false)));
        // If there is nothing to declare, no dialog is shown.
        if (targets.Count == 0)
        {
            return;
        }

        var confirmed = await Dialogs.ConfirmAsync(
            XamlRoot,
            $"Declare {targets.Count} files safe?",
            $"{targets.Count} file(s) listed here could not be examined, so GalvaLia does not know whether any of " +
            "them is safe. Declare them safe only if you are certain every one is." +
            "\n\nThey leave this list. A file GalvaLia can read now is declared by its bytes: quick scans skip " +
            "it, and no engine acts on it, until they change. A file it cannot read is declared by its path: " +
            "every scan passes it by while it stays unreadable, and once it can be read it is examined like " +
            "any other file. Each declaration is recorded with your account.",
            "Declare All Safe").ConfigureAwait(true);
        if (!confirmed)
        {
            return;
        }

        // This blocks a second pass from starting while this one runs.
        DeclareAllUnexamined.IsEnabled = false;
        // Every row is occupied for the whole pass; a row not reached yet says it is waiting.
        foreach (var row in rows)
        {
            row.CanRescan = false;
            row.Status = "Waiting to be declared safe...";
        }

        var declared = 0;
        var failed = 0;
        // Declarations are sent one at a time, in list order, so one failure does not stop the
        // rest.
        foreach (var row in rows)
        {
            // For example, after two declared and one failed, this reads "Declaring 4 of N...".
            DeclareAllStatus.Text = $"Declaring {declared + failed + 1} of {rows.Count}...";
            DeclareAllStatus.Visibility = Visibility.Visible;
            row.Status = "Declaring safe...";
            var (ok, status) = await SendDeclareSafeAsync(row.Path).ConfigureAwait(true);
            row.Status = status;
            // Only an attempt that did not go through keeps its buttons.
            row.CanRescan = !ok;
            if (ok)
            {
                declared++;
            }
            else
            {
                failed++;
            }
        }

        // Say how the pass ended next to the button, not only on each row.
        DeclareAllStatus.Text = failed == 0
            ? $"{declared} file(s) declared safe."
            : $"{declared} file(s) declared safe; {failed} NOT declared, and each of those rows says why.";
        App.Log($"Declare all listed unreadable files safe: {declared} declared, {failed} not.");
        // The button comes back even when some rows failed, so those rows can be tried again.
        DeclareAllUnexamined.IsEnabled = true;
    }

    // Declares a flagged file safe once the user confirms it is a false alarm.
    private async void DeclareSafeFinding_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ScanRow row)
        {
            return;
        }
        var confirmed = await Dialogs.ConfirmAsync(
            XamlRoot,
            "Declare this file safe?",
            $"{row.Path}\n\n{row.FlaggedBy} ({row.Attribution}). Declare it safe only if you are " +
            "certain this is a false alarm.\n\nGalvaLia undoes what it did on its own: it puts the file back " +
            "if it quarantined it and resumes a process it suspended. Every incident about the file is removed " +
            "from every page and from GalvaLia's records and logs, as if it never happened. Quick scans skip the " +
            "file, with no engine acting on it, until its bytes change. The file does not have to be readable. " +
            "The declaration is recorded with your account.",
            "Declare Safe").ConfigureAwait(true);
        if (!confirmed)
        {
            return;
        }

        // The button stays disabled while the declaration is in flight, so a second click cannot
        // send it twice.
        row.CanAct = false;
        row.Status = "Declaring safe...";
        var (declared, status) = await SendDeclareSafeAsync(row.Path).ConfigureAwait(true);
        row.Status = status;
        // A declared file's row stays disabled; a failed attempt gets its buttons back.
        row.CanAct = !declared;
    }

    // Sends one declaration to the service. Returns whether it was recorded, with the text for the
    // row's status line: the service's own answer when it came, the failure otherwise.
    private static async Task<(bool Declared, string Status)> SendDeclareSafeAsync(string path)
    {
        try
        {
            var result = await new EngineCommandClient().SendAsync(new EngineCommand
            {
                Kind = EngineCommandKind.DeclareSafe,
                Path = path,
            }, TimeSpan.FromMinutes(2)).ConfigureAwait(true);
            App.Log($"Declare safe {path}: {result.Outcome}. {result.Detail}");
            // On success, the status line shows the service's detail as it is. On failure, the
            // detail is prefixed so the row reads as not declared.
            return (result.Ok, result.Ok ? result.Detail : "Not declared: " + result.Detail);
        }
        catch (Exception error)
        {
            App.Log($"Declare safe {path} failed: {error}");
            // Both a transport failure and a refusal return false, and both leave the row's
            // buttons enabled.
            return (false, "Not declared: " + error.Message);
        }
    }

    // ---- result ----

    private void ShowResult(EngineCommandResult result, string folderPath)
    {
        // The list is handed new rows only when RowKeeping reports a change, so an unchanged result
        // does not rebuild it.
        var (rows, changedRows) = RowKeeping.Keep(_findingRows, result.Findings
            .Select(f => new ScanRow
            {
                Signature = f.Signature,
                Path = f.Path,
                Severity = f.Severity,
                Detector = f.Detector,
                Attribution = "detected by " + ScanRow.EngineName(f.Detector) + " - rule by " + f.Author,
            }).ToList(),
            r => r.Path + "|" + r.Signature);
        // A list that has never been given a source is given one even when RowKeeping reports no
        // change.
        if (changedRows || Findings.ItemsSource is null)
        {
            _findingRows = rows;
            Findings.ItemsSource = rows;
        }
        // A cancelled or abandoned scan counts as incomplete even when no file is listed as
        // unexamined.
        var incomplete = result.Unexamined > 0
            || result.Outcome is "cancelled" or "abandoned";
        // Order matters. Cancelled and abandoned are checked before the unexamined count, and
        // "nothing found" is claimed only when every file was examined and there were no
        // detections.
        ResultTitle.Text = result.Outcome switch
        {
            "cancelled" => $"Scan CANCELLED - {result.Unexamined:N0} file(s) were not examined",
            "abandoned" => "Scan ABANDONED - the engine stopped before it finished",
            _ when result.Unexamined > 0 => $"Scan INCOMPLETE - {result.Unexamined:N0} file(s) were not examined",
            _ when result.Detections == 0 => "Scan complete - nothing found",
            _ => $"Scan complete - {result.Detections} detection(s)",
        };

        var timing = result.Timing;
        ResultTiming.Text = timing is null ? "" :
            $"{timing.Files:N0} file(s) in {folderPath}, {timing.ListSeconds + timing.ScanSeconds:F1}s: " +
            $"listing {timing.ListSeconds:F1}s, scanning {timing.ScanSeconds:F1}s on {timing.Workers} workers " +
            $"(ClamAV {timing.ClamAvSeconds:F1}s, YARA {timing.YaraSeconds:F1}s, " +
            $"summed across files), responding {timing.ResponseSeconds:F1}s" +
            (result.Cached > 0 ? $"; {result.Cached:N0} unchanged file(s) not read again" : "");
        ResultTiming.Visibility = ResultTiming.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // When the timing line is shown, the time is taken out of the detail so it does not appear
        // twice.
        ResultDetail.Text = timing is null ? result.Detail : ScanDetail.WithoutTime(result.Detail);

        // The same keeping for the files that were not examined, matched by path.
        var (unexamined, changedUnexamined) = RowKeeping.Keep(_unexaminedRows,
            UnexaminedRow.From(result.UnexaminedFiles), r => r.Path);
        if (changedUnexamined || UnexaminedRows.ItemsSource is null)
        {
            _unexaminedRows = unexamined;
            UnexaminedRows.ItemsSource = unexamined;
        }
        UnexaminedNote.Text = ScanNotes.Unexamined(result, EngineLogPath);
        // Declaring all at once is offered only when there are several.
        DeclareAllUnexamined.Visibility = unexamined.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
        UnexaminedNote.Visibility = UnexaminedNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The panel follows the result's own list of unexamined files, so it stays hidden when
        // there are none even if the note has text.
        UnexaminedPanel.Visibility = result.UnexaminedFiles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // This applies when the result carries fewer findings than were detected. For example, 50
        // listed out of 120 detections shows the note.
        FindingsNote.Text = result.Detections > result.Findings.Count
            ? $"The first {result.Findings.Count} of {result.Detections} are listed here. Every one is recorded on the Detections page."
            : "";
        FindingsNote.Visibility = FindingsNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Detections take precedence over incompleteness, which takes precedence over success. The
        // brushes must exist in the application's resources, or this lookup throws.
        var resultBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[
            result.Detections > 0 ? "AegisDangerBrush" : incomplete ? "AegisWarningBrush" : "AegisSuccessBrush"];
        ResultIcon.Foreground = resultBrush;
        // The same precedence decides the icon: any detection or incompleteness gets the warning
        // glyph.
        ResultIcon.Glyph = result.Detections > 0 || incomplete ? "\uE7BA" : "\uE930";
        Results.Visibility = Visibility.Visible;
    }
}
