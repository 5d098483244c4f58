using GalvaLia.ManagementUI.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GalvaLia.ManagementUI.Views;

/// <summary>
/// What content the engine is running on: the rule sets it loaded and their census, as the engine reports them.
/// Content ships with the engine and is replaced with it; this page reads, it does not fetch.
/// </summary>
public sealed partial class UpdatesPage : Page
{
    private readonly TextBlock _sigma = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _yara = new() { TextWrapping = TextWrapping.Wrap };

    public UpdatesPage()
    {
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Padding = new Thickness(24),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Updates", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                    new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Rules, signatures and models ship with the engine and are updated with it. Nothing on this page is fetched from anywhere.",
                    },
                    _sigma,
                    _yara,
                },
            },
        };
        if (!LiveEngine.IsStarted)
        {
            _sigma.Text = "engine not started";
            return;
        }
        var engine = LiveEngine.Current;
        engine.PropertyChanged += OnEngineChanged;
        Unloaded += (_, _) => engine.PropertyChanged -= OnEngineChanged;
        Refresh();
    }

    private void OnEngineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(LiveDetectionService.RuleCensus) or nameof(LiveDetectionService.YaraCensus) or null or "")
        {
            Refresh();
        }
    }

    private void Refresh()
    {
        var engine = LiveEngine.Current;
        _sigma.Text = $"Sigma rules: {engine.RuleCensus}.";
        _yara.Text = $"YARA rules: {engine.YaraCensus}.";
    }
}
