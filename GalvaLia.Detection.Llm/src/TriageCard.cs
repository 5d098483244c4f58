/*
 * Turns a rendered incident window and the rule detections into a short text brief with a RULES
 * section and a FACTS section. Build splits the window into lines, reads the first line as a
 * header carrying root= and outbound= tokens, and parses lines starting with '[' as process
 * starts. The first few parsed starts form the process chain. Their joined command lines feed flag
 * detection. The first start's executable path decides where the root ran and whether these are
 * the product's own processes.
 */
using System.Text.RegularExpressions;

namespace GalvaLia.Detection.Llm;

/// <summary>
/// The renaming fact is added only when both RenamedImage and RenamedAs are non-empty.
/// OwnInstallFolder is an optional second way to recognise the product's own processes.
/// </summary>
public sealed record TriageCardInput(
    string RenderedWindow,
    IReadOnlyList<GalvaLia.Detection.Abstractions.DetectionResult> Detections,
    GalvaLia.Detection.Abstractions.DetectionSeverity PresentedSeverity,
    string? RenamedImage = null,
    string? RenamedAs = null,
    string? OwnInstallFolder = null);

/// <summary>
/// Text is the whole brief. Facts holds the same fact lines that appear under FACTS, in the same
/// order.
/// </summary>
public sealed record TriageCardText(string Text, IReadOnlyList<string> Facts);

/// <summary>Builds the small, factual brief the triage LLM receives. Every line is derived
/// mechanically from the renderer or the rules, so the brief carries no model output and
/// nothing of the incident beyond the bounded window, the rule names, and the severity.</summary>
public static partial class TriageCard
{
    /// <summary>
    /// Number of parsed process starts that form the chain and whose command lines are scanned.
    /// Later starts still feed the parent lookup and the Run-key count.
    /// </summary>
    public const int ChainLength = 4;

    public static TriageCardText Build(TriageCardInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Removing carriage returns lets CRLF windows split cleanly. An empty window splits into
        // one empty line, so the header is "" and no process facts result.
        var lines = input.RenderedWindow.Replace("\r", "", StringComparison.Ordinal)
            .Split('\n');
        var header = lines.Length > 0 ? lines[0] : "";
        var processStarts = lines.Where(l => l.StartsWith('[')).ToList();
        var facts = new List<string>();

        // Maps pid to image across all parsed starts, not just the chain, so a chain entry can
        // name a parent that appears later. A repeated pid keeps the last image.
        var parents = new Dictionary<string, string>(StringComparer.Ordinal);
        var starts = new List<(string Image, string Pid, string Ppid, string Cmd)>();
        foreach (var s in processStarts)
        {
            var m = ProcessStart().Match(s);
            // Bracketed lines that are not process starts are skipped here but still counted for
            // Run-key writes below.
            if (!m.Success) continue;
            parents[m.Groups[2].Value] = m.Groups[1].Value;
            starts.Add((m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value));
        }

        var window = starts.Take(ChainLength).ToList();
        // Example: explorer.exe (pid 10, parent not seen) and cmd.exe (ppid 10) give "explorer.exe
        // started" and "explorer.exe started cmd.exe".
        var segments = window
            .Select(s => parents.TryGetValue(s.Ppid, out var pImage)
                ? $"{pImage} started {s.Image}"
                : $"{s.Image} started")
            .ToList();
        if (segments.Count > 0)
            facts.Add("Process chain: " + string.Join("; ", segments) + ".");

        // All chain command lines are joined into one string, so each flag is reported at most
        // once however many commands contain it.
        var cmd = string.Join(' ', window.Select(s => s.Cmd));
        var flags = new List<string>();
        if (EncodedCommand().IsMatch(cmd)) flags.Add("an encoded (base64) PowerShell command");
        if (HiddenWindow().IsMatch(cmd)) flags.Add("a hidden window");
        if (Decode().IsMatch(cmd)) flags.Add("a -decode of a base64 file (certutil syntax)");
        if (Download().IsMatch(cmd)) flags.Add("a download");
        if (SysmonVerify().IsMatch(cmd)) flags.Add("GalvaLia's own Sysmon self-check");
        if (flags.Count > 0)
            facts.Add("Command lines show: " + string.Join(", ", flags) + ".");

        // Only the first chain entry is used. ExePath takes the shortest drive-letter path ending
        // in .exe that contains no quote.
        var rootPath = window.Count > 0 ? ExePath().Match(window[0].Cmd) : null;
        var rootPathText = rootPath is { Success: true } ? rootPath.Groups[1].Value : "";
        // The header's root= token wins over the first image name.
        var rootName = RootName(header) ?? (window.Count > 0 ? window[0].Image : "the root process");
        var where = WhereRan(rootPathText);
        if (where is not null) facts.Add($"{rootName} ran from {where}.");

        // Insert(0) puts this fact first. The own-process fact below is inserted later and so ends
        // up ahead of it.
        if (!string.IsNullOrEmpty(input.RenamedImage) && !string.IsNullOrEmpty(input.RenamedAs))
            facts.Insert(0, $"{input.RenamedImage} is really {input.RenamedAs}, renamed to look like something else.");

        if (IsOwn(rootPathText, input.OwnInstallFolder))
            facts.Insert(0, "These are GalvaLia's own processes (its installation self-check); the rule fired on the security product itself.");

        // Counts every bracketed line, not just the chain, that contains the Run key path,
        // ignoring case.
        var runAutostarts = processStarts.Count(e => e.Contains(@"CurrentVersion\Run", StringComparison.OrdinalIgnoreCase));
        if (runAutostarts > 0)
            facts.Add($"{runAutostarts} write(s) to a Windows Run (autostart) registry key.");

        var outbound = Outbound().Match(header);
        // The network fact is always present. A missing, unparsable or zero count all yield the
        // "No outbound" line.
        facts.Add(outbound.Success && int.TryParse(outbound.Groups[1].Value, out var outboundCount) && outboundCount > 0
            ? $"{outboundCount} outbound network connection(s)."
            : "No outbound network connections.");

        var text = new System.Text.StringBuilder();
        text.Append("Severity from the rules: ")
            .Append(input.PresentedSeverity.ToString().ToLowerInvariant())
            .Append(", ")
            .Append(input.Detections.Count)
            .Append(" rule(s).\nRULES");
        // Sorted by descending severity value. The sort is stable, so rules of equal severity keep
        // their input order.
        foreach (var d in input.Detections.OrderByDescending(static d => d.Severity))
            text.Append("\n- ").Append(d.RuleName).Append(" (").Append(d.Severity.ToString().ToLowerInvariant()).Append(')');
        text.Append("\nFACTS");
        foreach (var f in facts) text.Append("\n- ").Append(f);
        return new TriageCardText(text.ToString(), facts);
    }

    /// <summary>Either marker alone suffices: the default install path, or the live install
    /// folder when one is given.</summary>
    private static bool IsOwn(string rootPath, string? ownFolder) =>
        rootPath.Length > 0 &&
        (rootPath.IndexOf(@"\Program Files\GalvaLia\", StringComparison.OrdinalIgnoreCase) == 2 ||
         (!string.IsNullOrEmpty(ownFolder) &&
          rootPath.StartsWith(ownFolder.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Order matters: the GalvaLia folder is checked before the generic Program Files test, and
    /// temp before Downloads, so the most specific label wins.
    /// </summary>
    private static string? WhereRan(string path)
    {
        if (path.Length == 0) return null;
        // An index of exactly 2 means the path starts with a drive prefix such as "C:" directly
        // followed by this folder.
        if (path.IndexOf(@"\Program Files\GalvaLia\", StringComparison.OrdinalIgnoreCase) == 2) return "GalvaLia's own install folder";
        if (path.Contains(@"\AegisDemo\", StringComparison.OrdinalIgnoreCase)) return @"a non-standard folder (C:\AegisDemo)";
        if (TempFolder().IsMatch(path)) return "a temporary folder";
        if (path.Contains(@"\Downloads\", StringComparison.OrdinalIgnoreCase)) return "a Downloads folder";
        // The last check has no trailing separator, so it also matches "\Program Files (x86)".
        if (SystemFolder().IsMatch(path)) return "the Windows system folder";
        if (path.Contains(@"\Program Files", StringComparison.OrdinalIgnoreCase)) return "Program Files";
        return null;
    }

    /// <summary>
    /// Returns null when the header has no root= token, letting Build fall back to the first image
    /// name.
    /// </summary>
    private static string? RootName(string header)
    {
        var m = Root().Match(header);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Groups are 1 image, 2 pid, 3 ppid, 4 the rest of the line as the command. There is no start
    /// anchor, so any timestamp before "] " is allowed.
    /// </summary>
    [GeneratedRegex(@"\] process start (\S+) \(pid (\d+), ppid (\d+)\) cmd=(.*)$")] private static partial Regex ProcessStart();
    /// <summary>
    /// Needs whitespace on both sides of the switch, so a switch at the very end of the joined
    /// command line does not match.
    /// </summary>
    [GeneratedRegex(@"(?i)\s-(enc|encodedcommand|e)\s")] private static partial Regex EncodedCommand();
    [GeneratedRegex(@"(?i)-w(indowstyle)?\s+hidden")] private static partial Regex HiddenWindow();
    [GeneratedRegex(@"(?i)\s-decode\s")] private static partial Regex Decode();
    [GeneratedRegex(@"(?i)urlcache|downloadstring|invoke-webrequest|https?://")] private static partial Regex Download();
    [GeneratedRegex(@"(?i)sysmon-verify")] private static partial Regex SysmonVerify();
    [GeneratedRegex(@"([A-Za-z]:\\[^""]+?\.exe)")] private static partial Regex ExePath();
    [GeneratedRegex(@"(?i)\\(Temp|AppData\\Local\\Temp)\\")] private static partial Regex TempFolder();
    [GeneratedRegex(@"(?i)\\Windows\\System32\\|\\Windows\\SysWOW64\\")] private static partial Regex SystemFolder();
    [GeneratedRegex(@"outbound=(\d+)")] private static partial Regex Outbound();
    [GeneratedRegex(@"\broot=(\S+)")] private static partial Regex Root();
}
