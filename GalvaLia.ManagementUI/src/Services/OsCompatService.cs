using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Media;

namespace GalvaLia.ManagementUI.Services;

/// <summary>What Windows the console is running on, and what that means for each part of the product.</summary>
public sealed record OsInfo(string Display, int Build, bool IsWindows11);

/// One GalvaLia component and how it stands on Windows 11 and Windows 10.
public sealed class FeatureRow
{
    public const string Tested = "Tested";
    public string Feature { get; init; } = "";
    public string Win11 { get; init; } = "";
    public string Win10 { get; init; } = "";

    /// <summary>Set when the component runs reduced on Windows 10; that column is then shown as a warning.</summary>
    public bool DegradedOnWin10 { get; init; }

    /// <summary>
    /// Either flag turns the column to a warning, so a row marked Tested but degraded still warns.
    /// </summary>
    public Brush Win10Brush =>
        DegradedOnWin10 || Win10 != Tested ? Palette.Res("AegisWarningBrush") : Palette.Res("AegisTextSecondaryBrush");

    /// <summary>
    /// Any Win11 value other than exactly Tested, including the empty default, shows as a warning.
    /// </summary>
    public Brush Win11Brush =>
        Win11 != Tested ? Palette.Res("AegisWarningBrush") : Palette.Res("AegisTextSecondaryBrush");
}

/// Works out what Windows this is and which of our components it offers.
public static class OsCompatService
{
    public static OsInfo Detect()
    {
        var v = Environment.OSVersion.Version;
        // Build alone decides; Windows 11 still reports major version 10, so the major number
        // cannot tell them apart.
        bool win11 = v.Build >= 22000;   // Win11 is build 22000+; Win10 tops out at 19045
        // Builds below 17763 are labelled legacy but still count as not Windows 11.
        string name = win11 ? "Windows 11" : v.Build >= 17763 ? "Windows 10" : "Windows (legacy)";
        return new OsInfo($"{name} (build {v.Build})", v.Build, win11);
    }

    /// <summary>
    /// Shorthand for a component tested on both versions; rows with any other status are built out
    /// in full.
    /// </summary>
    private static FeatureRow Row(string feature) =>
        new() { Feature = feature, Win10 = FeatureRow.Tested, Win11 = FeatureRow.Tested };

    /// <summary>
    /// Advisories for the running OS. An empty array is a real answer: GalvaLia collects and
    /// inspects telemetry on any desktop Windows.
    /// </summary>
    public static IReadOnlyList<string> Advisories(bool effectiveWin11) => System.Array.Empty<string>();

    /// <summary>
    /// Every GalvaLia component against the Windows versions it has been tested on.
    /// </summary>
    public static IReadOnlyList<FeatureRow> Matrix { get; } = new List<FeatureRow>
    {
        Row("ETW kernel and Sysmon telemetry, signed per event"),
        Row("Sigma rule evaluation (curated SigmaHQ rules)"),
        Row("Behavioural scoring (two ONNX models, on the CPU)"),
        Row("Local reasoning model (fine-tuned 3B, on the CPU)"),
        new FeatureRow { Feature = "Triage model (Llama 3.2 1B first read, on the CPU)",
            Win10 = "Not tested", Win11 = FeatureRow.Tested },
        Row("Real-time and on-demand file scanning (ClamAV and YARA)"),
        Row("Response: suspend a process, quarantine and restore a file"),
        Row("Telemetry signing key protected with DPAPI (no TPM is used)"),
    };
}
