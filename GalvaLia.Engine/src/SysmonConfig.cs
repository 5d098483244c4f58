using System.Globalization;
using System.Xml.Linq;

namespace GalvaLia.Engine;

/// <summary>
/// What a Sysmon configuration turns on, read from the file rather than
/// assumed.
/// </summary>
/// <remarks>
/// The rules target Sysmon event ids, but whether those fire depends on the
/// configuration, and a rule that names an event id the configuration never
/// enables matches nothing, quietly.
/// </remarks>
public static class SysmonConfig
{
    /// <summary>
    /// The Sysmon event id each rule group inside the configuration produces.
    /// </summary>
    private static readonly Dictionary<string, int[]> ElementEventIds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ProcessCreate"] = [1],
        ["FileCreateTime"] = [2],
        ["NetworkConnect"] = [3],
        ["ProcessTerminate"] = [5],
        ["DriverLoad"] = [6],
        ["ImageLoad"] = [7],
        ["CreateRemoteThread"] = [8],
        ["RawAccessRead"] = [9],
        ["ProcessAccess"] = [10],
        ["FileCreate"] = [11],
        ["RegistryEvent"] = [12, 13, 14],
        ["FileCreateStreamHash"] = [15],
        ["PipeEvent"] = [17, 18],
        ["WmiEvent"] = [19, 20, 21],
        ["DnsQuery"] = [22],
        ["FileDelete"] = [23],
        ["ClipboardChange"] = [24],
        ["ProcessTampering"] = [25],
        ["FileDeleteDetected"] = [26],
    };

    /// <summary>
    /// The event ids a configuration gives anything to match, and any it
    /// could not make sense of at all.
    /// </summary>
    /// <remarks>
    /// A group whose onmatch is include, the default when none is named, enables
    /// its event only when it holds filters. A group with any other onmatch
    /// enables its event whether or not it holds filters.
    /// </remarks>
    public static IReadOnlySet<int> EnabledEventIds(string xml, out string? problem)
    {
        ArgumentNullException.ThrowIfNull(xml);
        var enabled = new HashSet<int>();
        XDocument document;
        try
        {
            // Only well-formedness is checked; elements are matched by local name anywhere,
            // whatever their nesting or namespace.
            document = XDocument.Parse(xml);
        }
        catch (System.Xml.XmlException ex)
        {
            problem = "the configuration is not well-formed XML: " + ex.Message;
            return enabled;
        }

        foreach (var element in document.Descendants())
        {
            if (!ElementEventIds.TryGetValue(element.Name.LocalName, out var ids))
            {
                continue;
            }
            // Compared case-insensitively, so "Include" acts like include and any other value such
            // as exclude enables the event.
            var onMatch = element.Attribute("onmatch")?.Value ?? "include";
            if (!string.Equals(onMatch, "include", StringComparison.OrdinalIgnoreCase)
                || element.Elements().Any())
            {
                foreach (var id in ids)
                {
                    enabled.Add(id);
                }
            }
        }

        // An empty string, not null, means no problem, so callers should test for empty as well as
        // null.
        problem = enabled.Count == 0
            ? "the configuration enables no event types at all"
            : "";
        return enabled;
    }

    /// <summary>
    /// The same reading over a configuration file, with any read problem
    /// returned rather than thrown.
    /// </summary>
    public static IReadOnlySet<int> EnabledEventIdsFrom(string path, out string? problem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            return EnabledEventIds(File.ReadAllText(path), out problem);
        }
        catch (IOException ex)
        {
            problem = "could not read " + path + ": " + ex.Message;
            // Only IOException is caught; an access denial propagates to the caller.
            return new HashSet<int>();
        }
    }

    /// <summary>
    /// The event ids the loaded rules match on that the configuration does
    /// not produce, in order.
    /// </summary>
    public static IReadOnlyList<int> Missing(IReadOnlySet<int> required, IReadOnlySet<int> enabled)
    {
        ArgumentNullException.ThrowIfNull(required);
        ArgumentNullException.ThrowIfNull(enabled);
        // Sorted ascending, so required {22, 3, 1} with only 1 enabled gives [3, 22].
        return [.. required.Where(id => !enabled.Contains(id)).Order()];
    }

    /// <summary>A sentence for a status surface, naming what the gap means.</summary>
    public static string Describe(IReadOnlyList<int> missing)
    {
        ArgumentNullException.ThrowIfNull(missing);
        return missing.Count == 0
            ? "the Sysmon configuration covers every event id the rule set needs"
            : "the Sysmon configuration does NOT enable event id "
                + string.Join(", ", missing.Select(id => id.ToString(CultureInfo.InvariantCulture)))
                + ", which the loaded rules match on. Those rules cannot fire on this machine.";
    }
}
