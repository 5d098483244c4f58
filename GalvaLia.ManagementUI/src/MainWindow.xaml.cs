using System;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalvaLia.ManagementUI.Models;
using GalvaLia.ManagementUI.Views;
using GalvaLia.ManagementUI.Services;

namespace GalvaLia.ManagementUI;

/// <summary>
/// Management workspace shell: Mica backdrop, left NavigationView,
/// collapsible footer, and an info bar above the page content.
/// Live data comes from the engine (LiveEngine).
/// Pages unload while the window is hidden or minimised and are rebuilt from
/// LiveEngine's current state when it is shown again; the Closing handler hides
/// the window rather than ending the process, so the tray and engine connection
/// outlive the window itself.
/// </summary>
public sealed partial class MainWindow : Window
{
    // Page type per nav tag.
    private readonly System.Collections.Generic.Dictionary<string, Type> _pages = new()
    {
        ["home"] = typeof(HomePage),
        ["incidents"] = typeof(IncidentsPage),
        ["scan"] = typeof(ScanPage),
        ["live"] = typeof(LivePage),
        ["policy"] = typeof(ResponsePolicyPage),
        ["alerts"] = typeof(AlertDispatcherPage),
        ["updates"] = typeof(UpdatesPage),
        ["tuning"] = typeof(FineTuningPage),
        ["compat"] = typeof(CompatibilityPage),
        ["vault"] = typeof(EvidenceVaultPage),
        ["about"] = typeof(AboutPage),
    };

    // Which nav page was shown when the window was last hidden, so it can be rebuilt from the engine's current state on reopen.
    private string? _hiddenTag;

    private readonly TrayIcon _tray = new();
    private readonly System.Collections.Generic.HashSet<string> _notified = new();

    // Last tray tooltip/state written, so UpdateTray does not re-write an unchanged icon on every status tick.
    private (TrayState State, string Tip)? _trayShown;

    // Whether the build-up hold is currently being applied.
    private bool _heldForBuildUp;

    public MainWindow()
    {
        InitializeComponent();
        Instance = this;

        SystemBackdrop = new MicaBackdrop();
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1360, 900));
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            // The minimum size keeps the navigation pane and page content usable. It applies only
            // with an overlapped presenter.
            presenter.PreferredMinimumWidth = 900;
            presenter.PreferredMinimumHeight = 600;
        }

        // Set the window icon explicitly from the bundled .ico.
        var icoPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "GalvaLia.ico");
        // A missing icon file is logged and the window keeps the default icon, rather than failing
        // startup.
        if (System.IO.File.Exists(icoPath))
        {
            AppWindow.SetIcon(icoPath);
            App.Log($"Window: icon set from {icoPath}.");
        }
        else
        {
            App.Log($"Window: icon NOT set, {icoPath} is missing; the title bar shows the default icon.");
        }

        // start the live connection to the bundled engine
        LiveEngine.Start(DispatcherQueue);

        // The tray mirrors the engine's live status continuously, and the build-up hold follows it too.
        var live = LiveEngine.Current;
        live.PropertyChanged += (_, _) => { UpdateTray(); UpdateBuildUp(); };
        // Tray alerts for serious detections, announced once per detection per session, as they are added.
        live.Detections.CollectionChanged += (_, _) => AnnounceNewDetections();

        // Tray events are marshalled onto the window's dispatcher queue before touching the
        // window.
        _tray.OpenRequested += () => DispatcherQueue.TryEnqueue(ShowWindow);
        _tray.ScanRequested += () => DispatcherQueue.TryEnqueue(() =>
        {
            ShowWindow();
            // Showing first rebuilds any page that was unloaded, and then selection moves to Scan
            // unless a hold is in force.
            SelectPage("scan");
        });
        _tray.ExitRequested += () => DispatcherQueue.TryEnqueue(() =>
        {
            // The flag must be set before Close, or the Closing handler cancels the close and only
            // hides the window.
            _reallyExiting = true;
            Close();
        });

        // Setup and the uninstaller ask the running GUI to exit through a named event.
        ListenForExitRequest();

        AppWindow.Closing += (_, args) =>
        {
            // A programmatic exit (the tray's Exit, or a request from Setup) really closes the window.
            if (_reallyExiting)
            {
                return;
            }
            // Cancelling and hiding keeps the process, the tray and the engine connection alive.
            // Only the paths that set _reallyExiting get past this.
            args.Cancel = true;
            AppWindow.Hide();
            // anything bound to the window's visibility shows nothing while it is down
            WindowPresence.Set(false);
        };

        // A minimised window is not being looked at either, so it is treated exactly as hidden.
        bool Minimized() => AppWindow.Presenter is OverlappedPresenter p && p.State == OverlappedPresenterState.Minimized;

        AppWindow.Changed += (_, change) =>
        {
            if (change.DidVisibilityChange || change.DidPresenterChange)
            {
                // Shown means visible and not minimised. Minimising alone is therefore enough to
                // unload the page and allow tray balloons.
                WindowPresence.Set(AppWindow.IsVisible && !Minimized());
            }
        };

        WindowPresence.Changed += OnPresenceChanged;

        // Runs only on a real close. It clears Instance so a relaunch does not try to bring back a
        // closed window, unhooks presence, removes the tray icon and stops the engine connection.
        Closed += (_, _) =>
        {
            Instance = null;
            WindowPresence.Changed -= OnPresenceChanged;
            _tray.Dispose();
            LiveEngine.Stop();
        };

        UpdateTray();
        AppState.Current.PropertyChanged += (_, _) => UpdateStatus();
        UpdateStatus();

        var start = Environment.GetEnvironmentVariable("AEGIS_START_PAGE");
        var first = Nav.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(i =>
            string.Equals(i.Tag as string, start, StringComparison.OrdinalIgnoreCase));
        // An unset or unknown AEGIS_START_PAGE falls back to the first menu item. The match
        // ignores case.
        Nav.SelectedItem = first ?? Nav.MenuItems[0];

        // Runs after the start page is chosen, so a hold already in force redirects even an
        // explicit start page to Home.
        UpdateBuildUp();
    }

    // While the engine holds the app, the only page that can be shown is Home, which explains the
    // build-up; every other nav item is disabled until the engine releases the hold.
    private void UpdateBuildUp()
    {
        var live = LiveEngine.Current;
        var held = live.IsHeld;

        BuildUpBar.Message = "The app opens once every component is live. " +
            (live.IsRestarting
                ? "The engine is restarting; it builds up its defences again when it is back."
                : live.ProtectionDetail.Length > 0
                    ? $"The engine is {live.ProtectionDetail}"
                    : "Waiting for the engine's first status report.");
        BuildUpBar.IsOpen = held;

        // The message above is refreshed on every status tick. Nav items, logging and the jump to
        // Home change only when the hold actually flips.
        if (held == _heldForBuildUp)
        {
            return;
        }
        _heldForBuildUp = held;
        App.Log(held
            ? (live.IsRestarting
                ? "Window: engine restarting; app held on Home."
                : "Window: engine building up its defences; app held on Home.")
            : (live.IsConnected
                ? "Window: engine reports full protection; app released."
                : "Window: engine not running; app released so its history can be read."));

        // Disable every nav item except Home while held, and land on Home.
        foreach (var item in Nav.MenuItems.OfType<NavigationViewItem>())
        {
            // Home is the only item that stays enabled while held. Every item is re-enabled on
            // release.
            item.IsEnabled = !held || string.Equals(item.Tag as string, "home", StringComparison.Ordinal);
        }
        if (held)
        {
            // Reached only on the transition into the hold, so a user already on Home is not
            // re-navigated on every tick.
            SelectPage("home");
        }
    }

    private void UpdateStatus()
    {
        var state = AppState.Current;
        OsText.Text = state.SimulateWin10
            ? "Windows 10 mode (simulated)"
            : state.Os.Display;

        ApplyFooter(Nav.IsPaneOpen);
    }

    // Footer layout follows whether the pane is open
    private void Nav_PaneOpening(NavigationView sender, object args) => ApplyFooter(true);
    private void Nav_PaneClosing(NavigationView sender, NavigationViewPaneClosingEventArgs args) => ApplyFooter(false);
    private void Nav_DisplayModeChanged(NavigationView sender, NavigationViewDisplayModeChangedEventArgs args)
        => ApplyFooter(sender.IsPaneOpen);

    // Folded footer: only the badge stays visible, with the offline word and OS version
    // moved into its tooltip and screen-reader name
    private void ApplyFooter(bool open)
    {
        // The folded text is built from the current offline and OS texts, so it stays accurate
        // after UpdateStatus changes the OS line.
        var folded = FooterText.Folded(OfflineText.Text, OsText.Text);
        OfflineText.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // An empty OS line stays collapsed even with the pane open, so no blank row takes up
        // space.
        OsText.Visibility = open && OsText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        FooterPanel.Margin = open
            ? new Microsoft.UI.Xaml.Thickness(12, 4, 12, 12)
            : new Microsoft.UI.Xaml.Thickness(8, 4, 4, 12);
        // The tooltip exists only while folded. The automation name is always set, so screen
        // readers get the full text either way.
        ToolTipService.SetToolTip(OfflineBadge, open ? null : folded);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(OfflineBadge, folded);
    }

    public void BringBack() => ShowWindow();

    // Name of the event Setup and the uninstaller signal to ask the running GUI to end (ListenForExitRequest).
    public const string ExitEventName = @"Local\GalvaLia.ManagementUI.Exit";
    private static System.Threading.EventWaitHandle? s_exitRequest;
    private static System.Threading.RegisteredWaitHandle? s_exitWait;

    // Command-line marker asking for the window to come up maximized. Matched case-insensitively.
    public const string MaximizedArgument = "--maximized";

    // The main window instance, exposed so the command-line relaunch can bring it back instead of starting a second one
    public static MainWindow? Instance { get; private set; }

    private bool _reallyExiting;

    private void ListenForExitRequest()
    {
        try
        {
            s_exitRequest = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ExitEventName);
            // The callback fires at most once (executeOnlyOnce), and the AutoReset event clears
            // itself once this wait is released. One signal ends the GUI, and nothing listens
            // after that.
            s_exitWait = System.Threading.ThreadPool.RegisterWaitForSingleObject(s_exitRequest, (_, _) =>
            {
                // The wait callback runs on a thread-pool thread, so closing the window is queued
                // onto the window's dispatcher.
                DispatcherQueue.TryEnqueue(() =>
                {
                    App.Log("Window: exit requested by Setup or the uninstaller; exiting as the tray's Exit does.");
                    // Same rule as the tray's Exit: set the flag first so the Closing handler lets
                    // the close through.
                    _reallyExiting = true;
                    Close();
                });
            }, null, System.Threading.Timeout.Infinite, executeOnlyOnce: true);

            App.Log($"Window: listening for an exit request from Setup or the uninstaller ({ExitEventName}).");
        }
        catch (Exception error) when
            (error is System.IO.IOException or System.UnauthorizedAccessException or System.Threading.WaitHandleCannotBeOpenedException)
        {
            // Failing to listen is never worth refusing to start the GUI over.
            App.Log($"Window: NOT listening for an exit request ({error.GetType().Name}: {error.Message}); Setup and the uninstaller will end this GUI with taskkill /F.");
        }
    }

    /// <summary>
    /// Skip(1) drops the executable path. An empty sequence simply yields false.
    /// </summary>
    public static bool LaunchedMaximized(System.Collections.Generic.IEnumerable<string> commandLine) =>
        // The first entry is always the executable, never one of the app's own arguments.
        commandLine.Skip(1).Any(argument => string.Equals(argument, MaximizedArgument, StringComparison.OrdinalIgnoreCase));

    public void MaximizeIfAsked(System.Collections.Generic.IEnumerable<string> commandLine)
    {
        if (!LaunchedMaximized(commandLine))
        {
            return;
        }
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.Maximize();
            // Logged only after Maximize was called. Without an overlapped presenter there is
            // nothing to maximise.
            App.Log("Window: maximized (--maximized, as Setup opens it at Finish).");
        }
        else
        {
            App.Log("Window: --maximized given, but the window has no overlapped presenter, so it was NOT maximized.");
        }
    }

    private void ShowWindow()
    {
        AppWindow.Show();
        if (AppWindow.Presenter is OverlappedPresenter presenter &&
            presenter.State == OverlappedPresenterState.Minimized)
        {
            // Show alone leaves a minimised window minimised, so it is restored before activation.
            presenter.Restore();
        }
        Activate();
        // the rebuild of the open page rides on this
        WindowPresence.Set(true);
    }

    // Navigates to the page a given nav tag points at. Kept public so other pages
    // can send the user somewhere.
    public void SelectPage(string tag)
    {
        // While held, any other tag is ignored. The tray's Scan action therefore only brings the
        // window back, on Home.
        if (_heldForBuildUp && !string.Equals(tag, "home", StringComparison.Ordinal))
        {
            return;
        }
        var item = Nav.MenuItems.OfType<NavigationViewItem>()
            .FirstOrDefault(i => string.Equals(i.Tag as string, tag, StringComparison.OrdinalIgnoreCase));
        if (item is not null)
        {
            Nav.SelectedItem = item;
        }
    }

    // Unloads the shown page while the window is away and rebuilds it when the window is shown again.
    private void OnPresenceChanged(bool shown)
    {
        if (!shown)
        {
            // Being hidden and then minimised can report "away" twice. The second report must not
            // overwrite the tag with the selection left behind after the content was cleared.
            if (_hiddenTag is null)
            {
                // Keep the tag already recorded.
                _hiddenTag = (Nav.SelectedItem as NavigationViewItem)?.Tag as string;
            }
            // Clearing the frame releases the page while away. The selection is left untouched, so
            // it still matches the rebuilt page on return.
            ContentFrame.Content = null;
            App.Log($"Window: page '{_hiddenTag}' unloaded while hidden; the engine connection, tray and alerts keep running.");
            return;
        }

        // The selected page is rebuilt only after a page was actually unloaded. At startup no tag is
        // recorded, so the initial selection stays as it is and is not navigated twice.
        if (_hiddenTag is not null && (Nav.SelectedItem as NavigationViewItem)?.Tag is string tag && _pages.TryGetValue(tag, out var pageType))
        {
            _hiddenTag = null;
            ContentFrame.Navigate(pageType);
            App.Log($"Window: shown; page '{tag}' rebuilt from the engine's current state.");
        }
    }

    // Mirrors live engine state into the tray: reduced once the engine is connected but still
    // building up or degraded, or while it is restarting; unprotected only when the engine is not running at all.
    private void UpdateTray()
    {
        var live = LiveEngine.Current;
        // Connected: Reduced while building up or degraded, otherwise Protected. Not connected:
        // Reduced while restarting, Unprotected otherwise.
        var state = live.IsConnected
            ? (live.IsBuildingUp || live.AnyDegraded ? TrayState.Reduced : TrayState.Protected)
            : live.IsRestarting ? TrayState.Reduced : TrayState.NotProtected;
        var tooltip = !live.IsConnected
            ? (live.IsRestarting ? "GalvaLia - engine service restarting." : "GalvaLia - engine service not running. Detection is stopped.")
            : live.IsBuildingUp
                ? "GalvaLia - building up its defences. Nothing is detected yet."
                : $"GalvaLia - {live.ProtectionHeadline}. {live.RuleCensus}.";
        // Only a real change is written to the tray.
        if (_trayShown is (var shownState, var shownTip) && shownState == state && shownTip == tooltip)
        {
            return;
        }
        _trayShown = (state, tooltip);

        _tray.Update(state, tooltip);
    }

    // Balloons a serious detection once per detection per session, and only while the window is away,
    // because the window itself shows it.
    private void AnnounceNewDetections()
    {
        foreach (var detection in LiveEngine.Current.Detections)
        {
            var loud = detection.Severity is Severity.High or Severity.Critical;
            // _notified.Add runs before the presence check, so a serious detection that arrives
            // while the window is shown is still marked as seen. It is never ballooned later when
            // the window is hidden.
            if (loud && _notified.Add(detection.Id) && !WindowPresence.IsShown)
            {
                _tray.Notify($"GalvaLia: {detection.SeverityLabel} detection",
                    $"{detection.TitledRule} on {detection.RootImage}",
                    TrayState.Reduced);
                App.Log($"Tray alert: {detection.SeverityLabel} detection {detection.Id}, {detection.TitledRule} on {detection.RootImage}.");
            }
        }
    }

    private void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItem is NavigationViewItem item)
        {
            var tag = item.Tag as string;
            if (tag is not null && _pages.TryGetValue(tag, out var pageType))
            {
                ContentFrame.Navigate(pageType, null, args.RecommendedNavigationTransitionInfo);
            }
        }
    }
}
