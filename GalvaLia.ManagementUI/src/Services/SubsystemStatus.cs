using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace GalvaLia.ManagementUI.Services;

/// <summary>
/// One subsystem as the window shows it: the engine's own state word and detail, and a note the window adds.
/// Anything but "live" is degraded; "off" is failed.
/// </summary>
public sealed record SubsystemStatus(string Name, string State, string Detail, string Note)
{
    public bool IsDegraded => State != "live";

    public string StateLabel => State;

    public Brush StateBrush => Palette.Res(State == "live" ? "AegisSuccessBrush" : State == "off" ? "AegisDangerBrush" : "AegisWarningBrush");

    public Brush StateBgBrush => Palette.Res(State == "live" ? "AegisSuccessBgBrush" : State == "off" ? "AegisDangerBgBrush" : "AegisWarningBgBrush");

    public Visibility NoteVisibility => Note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Segoe Fluent Icons glyph per subsystem name.</summary>
    public string Glyph => Name switch
    {
        "Engine service" => "\uE770",
        "Sigma rules" => "\uE8FD",
        "Telemetry" => "\uE9D9",
        "Local reasoning model" => "\uE945",
        "Triage model" => "\uE8A1",
        "Real-time file scanning" => "\uE8A5",
        "YARA rules" => "\uE943",
        "File scan queue" => "\uE81C",
        "Explanation queue" => "\uE916",
        "Service guard" => "\uEA18",
        _ => "\uE9CE",
    };
}
