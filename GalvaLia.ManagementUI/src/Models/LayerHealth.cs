using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using GalvaLia.ManagementUI.Services;

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// One protection layer's row: what it is, how fresh it is, and what state it is
/// in - the thing an analyst asks first, and what Overview shows beside the
/// alert-rate history.
/// </summary>
public sealed class LayerHealth
{
    public string Glyph { get; init; } = "";

    public string Name { get; init; } = "";

    public string Role { get; init; } = "";

    /// <summary>The age of the newest update on disk; empty for a layer with no version to date.</summary>
    public string Metric { get; init; } = "";

    /// <summary>
    /// The layer's state as shown on its badge.
    /// </summary>
    public string Status { get; init; } = "";

    /// <summary>
    /// Unavailable or stale but still running; painted as a warning unless Failed is also set.
    /// </summary>
    public bool Degraded { get; init; }

    /// <summary>
    /// The layer's invariant failed - not merely unavailable. Distinct from
    /// <see cref="Degraded"/>, and painted in the danger colour.
    /// </summary>
    public bool Failed { get; init; }

    /// <summary>
    /// One status colour for the badge and the footer's dot both.
    /// </summary>
    public Brush StatusBrush => Palette.Res(
        Failed ? "AegisDangerBrush"
        : Degraded ? "AegisWarningBrush"
        : "AegisSuccessBrush");

    /// <summary>The badge pill's tint, in the same severity vocabulary as <see cref="StatusBrush"/>.</summary>
    public Brush StatusBgBrush => Palette.Res(
        Failed ? "AegisDangerBgBrush"
        : Degraded ? "AegisWarningBgBrush"
        : "AegisSuccessBgBrush");

    /// <summary>
    /// The metric line, collapsed where the layer has no version to print - an
    /// empty TextBlock still reserves its line height.
    /// </summary>
    public Visibility MetricVisibility =>
        Metric.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
}
