using System;

namespace GalvaLia.ManagementUI.Services;

/// <summary>
/// Whether an GalvaLia window is on screen. Pages with motion on them consult this before
/// animating, so a window parked in the tray does not keep repainting a hidden canvas.
/// </summary>
public static class WindowPresence
{
    /// <summary>
    /// Starts true so pages animate before the first visibility report arrives.
    /// </summary>
    public static bool IsShown { get; private set; } = true;
    public static event Action<bool>? Changed;

    public static void Set(bool shown)
    {
        // Repeated reports are dropped, so Changed fires and the log line is written only on a
        // real transition.
        if (shown == IsShown)
        {
            return;
        }
        IsShown = shown;
        App.Log(shown ? "Window: shown; animated pages resume." : "Window: hidden or minimised; animated pages pause.");
        Changed?.Invoke(shown);
    }

}
