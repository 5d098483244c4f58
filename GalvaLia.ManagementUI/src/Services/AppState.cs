using System.ComponentModel;

namespace GalvaLia.ManagementUI.Services;

/// <summary>
/// The app-wide state the shell and the pages read: the Windows this runs on, and whether the app is asked to
/// behave as on Windows 10.
/// </summary>
public sealed class AppState : INotifyPropertyChanged
{
    private bool _simulateWin10;

    public static AppState Current { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The Windows actually detected.</summary>
    public OsInfo Os { get; } = OsCompatService.Detect();

    /// <summary>Treat this machine as Windows 10 whatever it is.</summary>
    public bool SimulateWin10
    {
        get => _simulateWin10;
        set
        {
            if (value == _simulateWin10)
            {
                return;
            }
            _simulateWin10 = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SimulateWin10)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EffectiveIsWin11)));
        }
    }

    /// <summary>Windows 11 as the app treats it: detected, and not simulated away.</summary>
    public bool EffectiveIsWin11 => Os.IsWindows11 && !SimulateWin10;
}
