using System.Collections.Generic;
using System.Linq;
using GalvaLia.Engine.Contract;
using GalvaLia.Engine.Ipc;
using GalvaLia.ManagementUI.Services;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WinRT;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI.Text;
using Microsoft.UI.Text;
using System.ComponentModel;
namespace GalvaLia.ManagementUI.Views
{
    public sealed partial class ResponsePolicyPage : Page
    {
        private IReadOnlyList<string> _shownLines = [];
        private readonly EngineCommandClient _commands = new();

        /// <summary>
        /// The order must match the RadioButtons items in the XAML, because a selected index is
        /// turned into the value sent to the engine.
        /// </summary>
        private static readonly string[] Choices = ["critical", "high", "both"];

        /// <summary>How long an accepted setting is still shown as what was asked
        /// for, before the page gives up and shows the engine's own answer.</summary>
        private static readonly TimeSpan ConfirmWithin = TimeSpan.FromSeconds(15);

        /// <summary>Why the setting is not shown: the engine is not running, or
        /// response is off.</summary>
        private const string NotReporting = "The engine is not reporting this setting" +
            " (it is not running, or response is off), so it cannot be shown or changed.";

        private LiveDetectionService? _engine;
        private bool _syncing;
        private bool _sending;

        /// <summary>What was sent and accepted, and when, until the engine's own
        /// report catches up with it.</summary>
        private (string Value, DateTimeOffset At)? _accepted;

        public ResponsePolicyPage()
        {
            InitializeComponent();

            // No engine means nothing to put on this page; the bar says so.
            if (!LiveEngine.IsStarted)
            {
                OfflineBar.IsOpen = true;
                return;
            }

            _engine = LiveEngine.Current;
            _engine.PropertyChanged += OnEngineChanged;
            // The handler is detached on unload, so the engine no longer calls into a page that is
            // gone.
            Unloaded += (_, _) => _engine.PropertyChanged -= OnEngineChanged;
            Refresh();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
            => Advisory.Apply(AdvisoryBar);

        private void OnEngineChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means every property changed.
            if (e.PropertyName is nameof(LiveDetectionService.ResponsePolicy)
                or nameof(LiveDetectionService.AutoSuspend)
                or nameof(LiveDetectionService.IsConnected)
                or null or "")
            {
                Refresh();
            }
        }

        private void Refresh()
        {
            if (_engine is null) return;

            var lines = _engine.ResponsePolicy;
            // An empty policy list is treated as the engine not reporting.
            OfflineBar.IsOpen = lines.Count == 0;

            // Reassigning makes the list redraw, and reassigning an identical
            // list would redraw for nothing.
            if (!lines.SequenceEqual(_shownLines))
            {
                _shownLines = lines;
                PolicyLines.ItemsSource = lines;
            }

            ShowAutoSuspend(_engine.AutoSuspend);
        }

        /// <summary>Shows the auto-suspend setting the engine reports, or the one
        /// just accepted while the engine's report has not caught up with it, but
        /// never past <see cref="ConfirmWithin"/>.</summary>
        private void ShowAutoSuspend(string reported)
        {
            if (_sending)
            {
                // The result of the attempt is on the status line, and the engine
                // has not heard of this yet.
                return;
            }

            var shown = reported;
            if (_accepted is (var value, var at))
            {
                // The pending value is dropped once the engine reports the same value, once
                // ConfirmWithin has passed, or once the engine reports nothing. An empty report
                // means not reporting, and a stale pending value must not hide that.
                if (reported == value || DateTimeOffset.UtcNow - at > ConfirmWithin
                    || reported.Length == 0)
                {
                    _accepted = null;
                }
                else
                {
                    shown = value;
                }
            }

            // No engine, or one too old: there is no line to write to.
            var index = Array.IndexOf(Choices, shown);
            // Setting SelectedIndex raises SelectionChanged. The flag makes OnAutoSuspendChanged
            // ignore it, so showing a value never sends it back as a command.
            _syncing = true;
            AutoSuspendChoice.SelectedIndex = index;
            _syncing = false;
            // A value outside Choices, including an empty report, gives -1. That clears the
            // selection and locks the control.
            AutoSuspendChoice.IsEnabled = index >= 0;

            if (index < 0)
            {
                AutoSuspendStatus.Text = NotReporting;
            }
            else if (AutoSuspendStatus.Text == NotReporting)
            {
                // The line is alive again, so the explanation of why it was not is
                // gone.
                AutoSuspendStatus.Text = "";
            }
        }

        private async void OnAutoSuspendChanged(object sender, SelectionChangedEventArgs e)
        {
            // An index of -1 occurs when the selection is cleared, and there is nothing to send.
            if (_syncing || _engine is null || AutoSuspendChoice.SelectedIndex < 0)
            {
                return;
            }

            var wanted = Choices[AutoSuspendChoice.SelectedIndex];
            // This compares against the pending value first. Reselecting what was just accepted
            // sends nothing, even before the engine reports it.
            if (wanted == (_accepted?.Value ?? _engine.AutoSuspend))
            {
                return;
            }

            _sending = true;
            // This is cleared before sending, so a failed or rejected attempt falls back to the
            // engine's own report rather than an earlier accepted value.
            _accepted = null;
            // Locking the control keeps a second choice from being sent while this one is awaited.
            AutoSuspendChoice.IsEnabled = false;
            AutoSuspendStatus.Text = "changing...";
            try
            {
                var result = await _commands.SendAsync(
                    new EngineCommand { Kind = EngineCommandKind.SetAutoSuspend, Value = wanted },
                    TimeSpan.FromSeconds(30));

                // If the attempt succeeds, only Detail is shown. If it fails, the text reads
                // "Outcome: Detail".
                AutoSuspendStatus.Text = (result.Ok ? "" : $"{result.Outcome}: ") + result.Detail;
                if (result.Ok)
                {
                    // The press holds until the sensor's own snapshot moves past it.
                    _accepted = (wanted, DateTimeOffset.UtcNow);
                }
            }
            catch (Exception ex)
            {
                AutoSuspendStatus.Text = $"failed: {ex.Message}";
                App.Log($"SetAutoSuspend {wanted} failed: {ex}");
            }
            finally
            {
                // This must be reset before ShowAutoSuspend, which returns early while sending.
                // Engine changes that arrived during the send were skipped, so the display is
                // redrawn here.
                _sending = false;
                ShowAutoSuspend(_engine.AutoSuspend);
            }
        }
    }
}
