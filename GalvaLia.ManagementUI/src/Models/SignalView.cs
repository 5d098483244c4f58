using Microsoft.UI.Xaml.Media;
using GalvaLia.ManagementUI.Services;

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// One signal's bar: its name, its value as text and how full the bar is.
/// </summary>
public sealed class SignalView
{
    public string Name { get; init; } = "";

    public string Value { get; init; } = "";

    public double Percent { get; init; }

    /// <summary>
    /// Without an explicit fill, a bar uses the accent brush resolved when the view is built.
    /// </summary>
    public Brush Fill { get; init; } = Palette.Res("AegisAccentBrush");
}
