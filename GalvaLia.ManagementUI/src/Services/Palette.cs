using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace GalvaLia.ManagementUI.Services;

/// <summary>
/// Theme-aware brushes for the places a palette has to be chosen in code rather than by XAML
/// markup: list-row tinting and any other row whose colour depends on what the event is rather
/// than on static layout. Resolved from the current application resources at the moment of use,
/// so a column always reflects the palette in effect when it is rebuilt.
/// </summary>
public static class Palette
{
    /// <summary>
    /// Looked up on every call, so a key missing from the resources throws here rather than at
    /// startup.
    /// </summary>
    public static Brush Res(string key) =>
        (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Only Informational gets the muted text; High and Critical are danger, and every other
    /// severity, including values added later, falls to warning.
    /// </summary>
    public static Brush Text(GalvaLia.ManagementUI.Models.Severity s) => s switch
    {
        Models.Severity.Informational => Res("AegisTextSecondaryBrush"),
        Models.Severity.High or Models.Severity.Critical => Res("AegisDangerBrush"),
        _ => Res("AegisWarningBrush"),
    };

    /// <summary>
    /// Mirrors Text case for case so foreground and background always pair up for the same
    /// severity.
    /// </summary>
    public static Brush Background(GalvaLia.ManagementUI.Models.Severity s) => s switch
    {
        Models.Severity.Informational => Res("AegisSurfaceBrush"),
        Models.Severity.High or Models.Severity.Critical => Res("AegisDangerBgBrush"),
        _ => Res("AegisWarningBgBrush"),
    };
}
