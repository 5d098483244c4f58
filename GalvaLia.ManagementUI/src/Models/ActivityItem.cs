using Microsoft.UI.Xaml.Media;
using GalvaLia.ManagementUI.Services;

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// One accounting record - what the guard did, one line.
/// </summary>
public sealed class ActivityItem
{
    /// <summary>System Time cell - the same fixed field Detection History has.</summary>
    public string Time { get; init; } = "";

    public string Glyph { get; init; } = "";

    public string Stage { get; init; } = "";

    /// <summary>What was done, as one line of text.</summary>
    public string Text { get; init; } = "";

    /// <summary>
    /// Records with no brush of their own use the secondary text colour.
    /// </summary>
    public Brush Brush { get; init; } = Palette.Res("AegisTextSecondaryBrush");

    /// <summary>
    /// The detection this is about, for the row's glanceable path/process. May
    /// match no retained detection - every caller treats that as a miss rather
    /// than an error.
    /// </summary>
    public string DetectionId { get; init; } = "";
}
