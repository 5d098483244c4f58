using System.IO;

namespace GalvaLia.Service;

/// <summary>Where the register of suspended processes lives.</summary>
/// <remarks>
/// Under the machine-wide application data folder, so the service that suspends processes and the
/// console commands that list and resume them read the same file.
/// </remarks>
public static class SuspensionLayout
{
    /// <summary>
    /// Resolved once per process; both the service and the console commands compute the same path
    /// from the machine-wide folder.
    /// </summary>
    public static string RegisterPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GalvaLia", "suspended.jsonl");
}
