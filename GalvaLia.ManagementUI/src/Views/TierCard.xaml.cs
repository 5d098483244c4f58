using System;
using System.Collections.Generic;
using System.Linq;
using GalvaLia.Engine.Contract;
using GalvaLia.ManagementUI.Models;
using GalvaLia.ManagementUI.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace GalvaLia.ManagementUI.Views
{
    /// <summary>
    /// One reasoning tier: its state and model, the incident it is reasoning on -- severity,
    /// title, elapsed time and the tokens as they stream in, "_"-terminated -- and the queue
    /// waiting behind it, drawn in the tier's colour.
    ///
    /// The caret is a local timer of its own. Unloading stops it, and pausing freezes it
    /// together with the pulse, so the caret stops rather than blinking at a box that will
    /// not fill.
    /// </summary>
    public sealed partial class TierCard : Microsoft.UI.Xaml.Controls.UserControl
    {
        private string _text = "";
        /// <summary>
        /// Starts as a key no joined queue can produce, so the first Update always fills the list,
        /// even when the queue is empty and the key is "".
        /// </summary>
        private string _queueKey = "\0";
        private bool _pulsing, _caret, _active;
        private readonly DispatcherTimer _caretTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

        private SolidColorBrush _accent = new(Color.FromArgb(255, 0x2B, 0xB3, 0xA3));
        private readonly SolidColorBrush _frameIdle = new(Color.FromArgb(255, 0x1F, 0x3A, 0x5A));

        public TierCard()
        {
            InitializeComponent();
            _caretTimer.Tick += (_, _) =>
            {
                // Each 500 ms tick flips the caret, so a full blink takes one second.
                _caret = !_caret;
                RenderText();
            };
            // Unloading stops only the caret timer; the storyboard is left as it is.
            Unloaded += (_, _) => _caretTimer.Stop();
        }

        /// <summary>The tier's name in three voices, and its colour.</summary>
        public void Configure(string label, string title, string family, string tag, Color accent)
        {
            TierLabel.Text = label;
            TierTitle.Text = title;
            ModelFamily.Text = family;
            TagText.Text = tag;
            _accent = new SolidColorBrush(accent);
            AccentLine.Background = _accent;
            PulseDot.Fill = _accent;
            Progress.Foreground = _accent;
            Badge.BorderBrush = _accent;
            Spinner.Foreground = _accent;
        }

        /// <summary>
        /// Hold still where you are. The text stays -- the box keeps everything it showed.
        /// </summary>
        public void Pause()
        {
            // Pause leaves _active alone, so RenderText still appends a caret; the timer is
            // stopped, so the caret freezes in whichever state it last had.
            Pulse.Stop();
            _caretTimer.Stop();
            // Clearing _pulsing lets the next Update with an active phase start the pulse and
            // caret again.
            _pulsing = false;
            PulseDot.Opacity = 0.35;
            Progress.IsIndeterminate = false;
            Spinner.IsActive = false;
        }

        public void Update(ReasoningTierLive tier, IReadOnlyList<ReasoningQueueEntry> queue,
            string idleNote, bool paused = false)
        {
            ModelName.Text = tier.Model.Length > 0 ? tier.Model : "no model";

            var (state, bg, fg) = tier.State switch
            {
                "live"    => ("live",    Brush(0x12, 0x3B, 0x33), Brush(0x6E, 0xE7, 0xB7)),
                "loading" => ("loading", Brush(0x3B, 0x30, 0x12), Brush(0xF2, 0xB8, 0x4B)),
                _         => ("off",     Brush(0x3A, 0x1F, 0x25), Brush(0xF6, 0xA5, 0xA5)),
            };
            StateText.Text = state;
            StateChip.Background = bg;
            StateText.Foreground = fg;

            // Only these two phases count as busy; they decide the incident row, spinner, frame
            // colour, elapsed time and caret.
            _active = tier.Phase is "generating" or "reading";

            // Progress through the prompt, counted when the count is known.
            var read = tier.PromptRead is int r ? $"{r:N0} of {tier.PromptTokens:N0} prompt tokens read" : $"reading a {tier.PromptTokens:N0}-token prompt";

            // A paused tier that is busy says what it was doing and that it resumes.
            PhaseText.Text = !paused || !_active
                ? (tier.Phase switch
                {
                    "reading"    => read,
                    "generating" => $"writing its answer: {tier.Generated} tokens so far",
                    _ => tier.State == "live"
                        ? idleNote
                        : tier.Detail,
                })
                : "paused for a first read -- " + (tier.Phase == "reading" ? read : $"{tier.Generated} tokens written") + "; resumes where it stopped";
            IncidentRow.Visibility = _active ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            if (_active)
            {
                // Severity is parsed case-insensitively; anything unparsable is coloured as
                // Unknown, while the chip still shows the raw text.
                var sev = Enum.TryParse<Severity>(tier.ActiveSeverity, true, out var ps) ? ps : Severity.Unknown;
                SevText.Text = tier.ActiveSeverity.Length > 0 ? tier.ActiveSeverity : "incident";
                SevText.Foreground = Palette.Text(sev);
                SevChip.Background = Palette.Background(sev);
                IncidentTitle.Text = tier.ActiveTitle.Length > 0 ? tier.ActiveTitle : tier.ActiveId;
            }

            // With the count known this is a real bar that fills; without it, the bar says
            // "busy" and the phase line carries the detail.
            if (tier.Phase == "reading" && tier.PromptRead is int read2 && tier.PromptTokens > 0)
            {
                Progress.IsIndeterminate = false;
                Progress.Value = Math.Clamp(100.0 * read2 / tier.PromptTokens, 0, 100);
            }
            else
            {
                // The bar only spins while busy; idle tiers show an empty, still bar.
                Progress.IsIndeterminate = _active;
                Progress.Value = 0;
            }

            // Only the generating phase keeps streamed text; every other phase clears the box.
            _text = tier.Phase switch
            {
                "generating" => tier.Text,
                "reading"    => "",
                _            => "",
            };

            // _pulsing guards against restarting the storyboard and timer on every Update, which
            // would reset the pulse and caret phase on each refresh.
            if (_active && !_pulsing && !paused)
            {
                // With motion off, the caret timer still runs but the pulse dot stays at its
                // resting opacity.
                if (Motion.Enabled) Pulse.Begin();
                _caretTimer.Start();
                _pulsing = true;
            }
            else if (!_active && _pulsing)
            {
                // Leaving the active phases resets the dot to the same opacity Pause uses, so an
                // idle card always looks the same.
                Pulse.Stop();
                _caretTimer.Stop();
                _pulsing = false;
                PulseDot.Opacity = 0.35;
            }
            Spinner.IsActive = _active && Motion.Enabled && !paused;
            Spinner.Visibility = _active ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            Frame.BorderBrush = _active ? _accent : _frameIdle;
            RenderText();

            ElapsedValue.Text = _active ? $"{tier.ElapsedSeconds:F0}s" : "-";
            RateValue.Text = tier.TokensPerSecond > 0 ? $"{tier.TokensPerSecond:F1}" : "-";
            ThreadsValue.Text = tier.Threads > 0 ? tier.Threads.ToString() : "-";
            DoneValue.Text = tier.Completed.ToString("N0");
            DoneLabel.Text = tier.AverageSeconds > 0 ? "done, avg " + Duration(tier.AverageSeconds) : "done";

            // The queue: how many wait, and the first four of them.
            QueueHeader.Text = queue.Count == 0
                ? "nothing waiting"
                : $"{queue.Count} waiting, most severe first, then highest rank{(queue.Count > 4 ? " (first 4 shown)" : "")}:";

            // Only the four shown entries and the fields drawn from them make up the key; an
            // unchanged key returns early and keeps the existing ItemsSource instead of rebuilding
            // it.
            var key = string.Join("|", queue.Take(4).Select(q => $"{q.Id}:{q.Severity}:{q.Rank}:{q.Requested}"));
            // This return skips nothing else, because every other field is set above; keep new
            // per-update work above this line.
            if (key == _queueKey) return;
            _queueKey = key;
            QueueList.ItemsSource = queue.Take(4).Select(q =>
            {
                var sev = Enum.TryParse<Severity>(q.Severity, true, out var qs) ? qs : Severity.Unknown;
                return new QueueView
                {
                    Title = q.Title.Length > 0 ? q.Title : q.Id,
                    Detail = q.Requested ? "asked for by an operator" : q.Rank > 0 ? $"{q.Severity}, rank {q.Rank}" : q.Severity,
                    Dot = Palette.Text(sev),
                };
            }).ToList();
        }

        private void RenderText() =>
            StreamText.Text = _active ? (_text.Length == 0 ? "" : _text) + (_caret ? "_" : " ") : _text.Length > 0 ? _text : "";
        /// <summary>
        /// Below 90 seconds, shown as whole seconds; from 90 on, as minutes with one decimal, so 95
        /// gives "1.6m".
        /// </summary>
        private static string Duration(double seconds) => seconds < 90 ? $"{seconds:F0}s" : $"{seconds / 60:F1}m";
        private static SolidColorBrush Brush(byte r, byte g, byte b) => new(Color.FromArgb(255, r, g, b));
    }
}
