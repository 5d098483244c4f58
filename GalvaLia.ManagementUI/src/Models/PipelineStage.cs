using System.ComponentModel;
using Microsoft.UI.Xaml;

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// One stage of the detection pipeline as drawn on the page. Only the
/// throughput changes after the stage is bound.
/// </summary>
public sealed class PipelineStage : INotifyPropertyChanged
{
    private string _throughput = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Glyph { get; init; } = "";

    public string Name { get; init; } = "";

    public string Detail { get; init; } = "";

    public string Unit { get; init; } = "";

    /// <summary>Whether the arrow to the next stage is drawn.</summary>
    public Visibility ArrowVisibility { get; init; }

    public string Throughput
    {
        get => _throughput;
        // Setting an equal value raises nothing, so a poll that reports the same throughput does
        // not redraw the stage.
        set { if (value == _throughput) return; _throughput = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Throughput))); }
    }
}
