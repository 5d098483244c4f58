using System.ComponentModel;
using GalvaLia.Engine.Contract;
using Microsoft.UI.Xaml;

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// One file a scan could not examine, with every engine that could not: one row per file, so a file both
/// engines missed is listed once and rescanned with both.
/// </summary>
public sealed class UnexaminedRow : INotifyPropertyChanged
{
    private string _status = "";
    private bool _canRescan = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Path { get; init; } = "";

    /// <summary>"ClamAV", "YARA", or "ClamAV and YARA".</summary>
    public string Engines { get; init; } = "";

    public string Reason { get; init; } = "";

    /// <summary>The one engine that could not examine the file, left out of its rescan; empty when both could not.</summary>
    public string Without { get; init; } = "";

    public string RescanTip => Without.Length > 0
        ? $"Scan this file again with {Other(Without)} only; {Without} could not examine it."
        : "Scan this file again with both engines.";

    public string Status
    {
        get => _status;
        set
        {
            _status = value ?? "";
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusVisibility)));
        }
    }

    public Visibility StatusVisibility => _status.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public bool CanRescan
    {
        get => _canRescan;
        set { _canRescan = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanRescan))); }
    }

    /// <summary>The result's entries folded to one row per file (paths compared as Windows does), in first-seen order.</summary>
    public static IReadOnlyList<UnexaminedRow> From(IEnumerable<ScanUnexaminedFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        return [.. files.GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase).Select(file =>
        {
            var engines = file.Select(f => f.Engine).Where(e => !string.IsNullOrWhiteSpace(e))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return new UnexaminedRow
            {
                Path = file.First().Path,
                Engines = engines.Count == 0 ? "The scanning engines" : string.Join(" and ", engines),
                Reason = string.Join("; ", file.Select(f => f.Reason).Where(r => !string.IsNullOrWhiteSpace(r)).Distinct()),
                Without = engines.Count == 1 ? engines[0] : "",
            };
        })];
    }

    /// <summary>A rescan's answer, as the row's status line.</summary>
    public static string Describe(EngineCommandResult result, string without)
    {
        ArgumentNullException.ThrowIfNull(result);
        string by = string.IsNullOrEmpty(without) ? "both engines" : Other(without);
        if (!result.Ok)
        {
            return $"Did not run: {result.Detail}";
        }
        return result.Unexamined > 0 ? $"{by} could not examine it either. {result.Detail}"
            : result.Detections > 0 ? $"Examined by {by}: {result.Detections} detection(s), recorded and acted on. {result.Detail}"
            : $"Examined by {by}: nothing found. {result.Detail}";
    }

    // The engine that is not the one named; the engine refuses anything but ClamAV or YARA.
    private static string Other(string engine) =>
        engine.Equals("ClamAV", StringComparison.OrdinalIgnoreCase) ? "YARA" : "ClamAV";
}
