/*
 * Holds one capability's display text and picks a theme brush for its status, a warning one when
 * Warn is set, otherwise success.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using GalvaLia.ManagementUI.Services;
using WinRT;

namespace GalvaLia.ManagementUI.Models;

public sealed class CapabilityTile
{
    public string Glyph { get; init; } = "";
    public string Name { get; init; } = "";
    public string Status { get; init; } = "";
    public bool Warn { get; init; }
    /// <summary>
    /// Looked up through Palette.Res on every read, since the property keeps no cached brush.
    /// </summary>
    public Brush StatusBrush => Warn ? Palette.Res("AegisWarningBrush") : Palette.Res("AegisSuccessBrush");
}
