using System.ComponentModel;
using Microsoft.UI.Xaml.Media;

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// One cell of the alert-rate history - a fixed 24h-by-hour grid, zero-filled, so
/// a quiet hour draws an empty cell rather than a gap in the timeline.
/// </summary>
public sealed class RateBar : System.ComponentModel.INotifyPropertyChanged
{
    private double _height;
    private string _tip = "";
#pragma warning disable CS1591

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public double Height
    {
        get => this._height;
        // Equal heights raise no event, so refilling the 24 cells each poll redraws only the hours
        // that changed.
        set { if (value == _height) return; _height = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Height))); }
    }

    /// <summary>
    /// Same rule as Height: an unchanged tooltip raises nothing.
    /// </summary>
    public string Tip { get => _tip; set { if (value == _tip) return; _tip = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Tip))); } }

#pragma warning restore CS1591
}
