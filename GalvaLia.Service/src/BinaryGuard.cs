using GalvaLia.Common.Platform;

namespace GalvaLia.Service;

/// <summary>
/// Startup check: is the binary I just loaded still the binary on disk, and
/// did it even carry build provenance?
/// </summary>
public static class BinaryGuard
{
    /// <summary>
    /// Both stamp paths sit under the machine-wide application data folder, shared by engine and
    /// collector.
    /// </summary>
    public static string EngineStampPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GalvaLia", "running-engine.json");

    public static string CollectorStampPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GalvaLia", "running-collector.json");

    /// <summary>
    /// Result of the engine's own check, to be embedded in the stamp so the
    /// collector can report it without repeating the file comparison.
    /// </summary>
    public static RunningBinaryStamp StampEngine() => RunningBinary.Stamp(EngineStampPath);

    /// <summary>
    /// Writes a warning if the binary that loaded is not the binary on disk.
    /// Never stops the process.
    /// </summary>
    public static bool Report(TextWriter output)
    {
        // `&=` on bool does not short-circuit, so the collector is still checked and reported
        // after the engine fails.
        bool ok = true;
        ArgumentNullException.ThrowIfNull(output);

        ok &= ReportOne(output, "engine", EngineStampPath, Environment.ProcessPath);
        // The engine compares against its own process path; the collector passes no expected path.
        ok &= ReportOne(output, "collector", CollectorStampPath, expected: null);
        return ok;
    }

    public static string Describe(string stampPath, string? expected)
    {
        // The freshness state is discarded; only the reason text is returned.
        RunningBinary.Check(stampPath, expected, out var reason);
        return reason;
    }

    private static bool ReportOne(TextWriter output, string name, string stampPath, string? expected)
    {
        var state = RunningBinary.Check(stampPath, expected, out var reason);
        if (state != BinaryFreshness.Current)
        {
            // Only these two states print and return false. Every other non-Current state returns
            // true without output.
            if (state is BinaryFreshness.Stale or BinaryFreshness.DifferentBinary)
            {
                // A hard warning, because these two mean we are measuring the
                // wrong build.
                output.WriteLine();
                output.WriteLine("  ############################################################");
                output.WriteLine($"  ##  THE RUNNING {name.ToUpperInvariant()} IS NOT THE BINARY ON DISK");
                output.WriteLine("  ##");
                // Width 56 plus the six-character "  ##  " prefix gives at most 62 columns, the
                // width of the 62-character "#" border line.
                foreach (var line in Wrap(reason, 56))
                {
                    output.WriteLine($"  ##  {line}");
                }
                output.WriteLine("  ##");
                output.WriteLine("  ##  Nothing below this line says anything about the code you");
                output.WriteLine("  ##  just built. Restart the service first:");
                // Capitalise turns the name into the service suffix, for example GalvaLia.Engine.
                output.WriteLine($"  ##      net stop GalvaLia.{Capitalise(name)}");
                output.WriteLine($"  ##      net start GalvaLia.{Capitalise(name)}");
                output.WriteLine("  ############################################################");
                output.WriteLine();
                return false;
            }
        }
        return true;
    }

    private static string Capitalise(string name) => name switch
    {
        "engine" => "Engine",
        "collector" => "Collector",
        _ => name,
    };

    private static string[] Wrap(string text, int width)
    {
        // Runs of spaces collapse; empty or all-space text yields an empty array.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<string>();
        var current = new System.Text.StringBuilder();
        foreach (var w in words)
        {
            // The +1 is the joining space. A word longer than width is never split; it gets a line
            // of its own. For example, width 10 turns "alpha beta gamma" into "alpha beta"
            // (exactly 10) and "gamma".
            if (current.Length > 0 && current.Length + 1 + w.Length > width)
            {
                lines.Add(current.ToString());
                current.Clear();
            }
            if (current.Length > 0) current.Append(' ');
            current.Append(w);
        }
        if (current.Length > 0) lines.Add(current.ToString());
        return lines.ToArray();
    }
}
