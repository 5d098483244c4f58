/*
 * Holds one routed detection's display strings and brushes. Each brush starts from a neutral
 * palette resource until an initializer supplies a severity or agreement colour.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using GalvaLia.ManagementUI.Services;

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// One routed detection: the first read, where it was routed, the deeper
/// look, and whether the two agreed.
/// </summary>
public sealed class RouteView
{
    public string Time { get; init; } = "";

    public string Title { get; init; } = "";

    public string SeverityLabel { get; init; } = "";

    /// <summary>
    /// Both severity brushes default independently, so an initializer that sets only one keeps the
    /// neutral value for the other.
    /// </summary>
    public Brush SeverityBrush { get; init; } = Palette.Res("AegisTextSecondaryBrush");

    public Brush SeverityBgBrush { get; init; } = Palette.Res("AegisSurfaceBrush");

    public string FirstRead { get; init; } = "";

    public string Routing { get; init; } = "";

    public string Deep { get; init; } = "";

    public double Rank { get; init; }

    public string Agreement { get; init; } = "";

    public Brush AgreementBrush { get; init; } = Palette.Res("AegisTextSecondaryBrush");

    public string Disagreement { get; init; } = "";

    /// <summary>
    /// An empty Agreement or Disagreement collapses its element rather than leaving a blank line,
    /// so each shows only when its text is set.
    /// </summary>
    public Visibility ShowAgreement =>
        Agreement.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ShowDisagreement =>
        Disagreement.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
}
