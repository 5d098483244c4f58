using Microsoft.UI.Xaml.Media;
using GalvaLia.ManagementUI.Services;

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// One cell of the thread grid - a colour, with the detail in the tooltip.
/// </summary>
public sealed class ThreadCell
{
    /// <summary>
    /// An unset cell draws in the surface colour, so it reads as empty rather than missing.
    /// </summary>
    public Brush Fill { get; init; } = Palette.Res("AegisSurfaceBrush");

    public string Tip { get; init; } = "";
}
