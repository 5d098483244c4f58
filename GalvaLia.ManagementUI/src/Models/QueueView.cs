using Microsoft.UI.Xaml.Media;
using GalvaLia.ManagementUI.Services;

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// One row of the work-in-flight panel. A row appears when its stage STARTS -
/// nothing is pre-seeded - and disappears when done.
/// </summary>
public sealed class QueueView
{
    public string Title { get; init; } = "";

    /// <summary>What it is handling right now, or where it sits.</summary>
    public string Detail { get; init; } = "";

    /// <summary>
    /// Rows without a state colour get a neutral dot.
    /// </summary>
    public Brush Dot { get; init; } = Palette.Res("AegisTextSecondaryBrush");
}
