using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using GalvaLia.Engine.Contract;
using GalvaLia.ManagementUI.Services;

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// One file with a problem - already on disk, found by a scan. Scans import
/// nothing: these are the files sitting on the machine, matched against the
/// same signature databases real-time detection uses.
/// </summary>
public sealed class ScanRow : System.ComponentModel.INotifyPropertyChanged
{
    // Backing fields with explicit change events: these change after the row
    // is bound, so they go through PropertyChanged.
    private string _status = "";

    private bool _canAct = true;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void Changed(string name) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    public string Status
    {
        get => _status;
        // StatusVisibility is derived from the status, so both are raised together or the pill
        // would keep its old visibility.
        set { _status = value; Changed(nameof(Status)); Changed(nameof(StatusVisibility)); }
    }

    /// <summary>
    /// Whether this file still CAN be acted on - false once it is quarantined or
    /// deleted, where the buttons go away rather than sitting there dead.
    /// </summary>
    public bool CanAct { get => _canAct; set { _canAct = value; Changed(nameof(CanAct)); } }

    public Visibility StatusVisibility =>
        _status.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public string Signature { get; init; } = "";

    public string Path { get; init; } = "";

    /// <summary>
    /// The severity as reported; parsed for the row's colours.
    /// </summary>
    public string Severity { get; init; } = "";

    /// <summary>
    /// An unrecognised or empty severity falls back to Unknown instead of throwing, so any reported
    /// string still gets colours.
    /// </summary>
    private Severity Parsed => Enum.TryParse(Severity, ignoreCase: true, out Severity s) ? s : GalvaLia.ManagementUI.Models.Severity.Unknown;

    public Brush SeverityBrush => Palette.Text(Parsed);

    public Brush SeverityBgBrush => Palette.Background(Parsed);

    /// <summary>
    /// What recognised the file, as a sentence of its own.
    /// </summary>
    public string Attribution { get; init; } = "";

    /// <summary>
    /// Which engine flagged this - "clamav", "yara", ... - straight from the
    /// result's `detector` field.
    /// </summary>
    public string Detector { get; init; } = "";

    /// <summary>
    /// Example: detector "yara", signature "Foo" gives "Flagged by YARA rule Foo"; only ClamAV
    /// results say "signature".
    /// </summary>
    public string FlaggedBy => $"Flagged by {EngineName(Detector)} {(IsClamAv ? "signature" : "rule")} {Signature}";

    /// <summary>
    /// Case-insensitive, so "ClamAV" and "clamav" both count as the signature engine.
    /// </summary>
    private bool IsClamAv => Detector.Equals("clamav", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The engine's displayed name. Unknown values render as received rather
    /// than being guessed at.
    /// </summary>
    public static string EngineName(string detector) => detector.ToLowerInvariant() switch
    {
        "clamav" => "ClamAV",
        "yara" => "YARA",
        "" => "an engine",
        _ => detector,
    };
}
