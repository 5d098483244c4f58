namespace GalvaLia.ManagementUI.Services;

/// <summary>The tray icon's state. TrayIcon indexes its icons by this order.</summary>
public enum TrayState
{
    Protected,
    Reduced,
    NotProtected,
}
