namespace GalvaLia.Detection.Sigma;

/// <summary>
/// The loader's audit of a rule directory: the rules it produced, which of them are usable, which
/// are degraded or unloadable and why, and what telemetry the ruleset needs.
/// </summary>
/// <param name="Rules">Every rule parsed from the directory, loadable or not.</param>
/// <param name="Failures">Files that could not be parsed at all, with the parser's reason.</param>
public sealed record SigmaLoadReport(
    IReadOnlyList<SigmaRule> Rules,
    IReadOnlyList<(string Path, string Reason)> Failures)
{
    /// <summary>Rules with nothing to announce — their fields, values and modifiers all resolve against GalvaLia telemetry.</summary>
    public IReadOnlyList<SigmaRule> Loadable => Rules.Where(r => r.LoadStatus == SigmaRuleStatus.Loadable).ToList();

    /// <summary>Rules loaded in a degraded state.</summary>
    public IReadOnlyList<SigmaRule> Degraded => Rules.Where(r => r.LoadStatus == SigmaRuleStatus.Degraded).ToList();

    /// <summary>Rules that could not load — unknown modifiers or missing fields — and are excluded from evaluation.</summary>
    public IReadOnlyList<SigmaRule> Unloadable => Rules.Where(r => r.LoadStatus == SigmaRuleStatus.Unloadable).ToList();

    /// <summary>Every rule the engine may evaluate: <see cref="Loadable"/> plus <see cref="Degraded"/>.</summary>
    public IReadOnlyList<SigmaRule> Active => Rules.Where(r => r.IsActive).ToList();

    /// <summary>
    /// Every Sysmon <c>EventID</c> the rules' <c>logsource.category</c> values map to; a category
    /// with no mapping contributes nothing.
    /// </summary>
    public IReadOnlySet<int> RequiredSysmonEventIds =>
        Rules.Select(r => r.LogsourceCategory)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(TelemetryProfile.CategoryEventIds.ContainsKey)
            .SelectMany(c => TelemetryProfile.CategoryEventIds[c])
            .ToHashSet();

    /// <summary>
    /// The single-line summary of the report.
    /// </summary>
    public string Headline =>
        $"Sigma rules: {Rules.Count} parsed, {Loadable.Count} loadable, {Degraded.Count} degraded, "
        + $"{Unloadable.Count} unloadable, {Failures.Count} unparseable";

    /// <summary>
    /// Renders the full report — the headline, then one line per unloadable or degraded rule with its
    /// warnings, then one line per unparseable file.
    /// </summary>
    public string Summarise()
    {
        // Order of sections: unloadable rules first, then degraded rules, then unparseable files.
        List<string> lines = new() { Headline };

        // Ordinal sorting by path keeps the output the same from one run to the next, whatever
        // order the directory was read in.
        foreach (SigmaRule rule in Unloadable.OrderBy(r => r.SourcePath, StringComparer.Ordinal))
        {
            lines.Add("  UNLOADABLE " + Path.GetFileName(rule.SourcePath) + ": " + string.Join("; ", rule.Warnings));
        }

        foreach (SigmaRule rule in Degraded.OrderBy(r => r.SourcePath, StringComparer.Ordinal))
        {
            lines.Add("  DEGRADED   " + Path.GetFileName(rule.SourcePath) + ": " + string.Join("; ", rule.Warnings));
        }

        // Failures stay in the order they were recorded; only the file name is shown, not the full
        // path.
        foreach ((string path, string reason) in Failures)
        {
            lines.Add("  UNPARSEABLE " + Path.GetFileName(path) + ": " + reason);
        }

        return string.Join(Environment.NewLine, lines);
    }
}
