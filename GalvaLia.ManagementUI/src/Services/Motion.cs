using Windows.UI.ViewManagement;
using Microsoft.UI.Xaml;

namespace GalvaLia.ManagementUI.Services;

/// <summary>
/// The user's own switch for animations, respected by every deliberate
/// animation the programme adds. Read at the moment of the animation, not
/// cached: changing the setting mid-session counts.
/// </summary>
public static class Motion
{
    /// <summary>
    /// One instance is kept for the process. AnimationsEnabled is asked afresh on each read.
    /// </summary>
    private static readonly UISettings Settings = new();

    public static bool Enabled => Settings.AnimationsEnabled;
}
