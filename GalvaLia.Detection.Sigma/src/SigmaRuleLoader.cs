using GalvaLia.Detection.Abstractions;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace GalvaLia.Detection.Sigma;

/// <summary>
/// How much telemetry an evaluation run can draw on. This is not ambient state
/// consulted during a match: the caller passes it in.
/// </summary>
public sealed record TelemetryProfile
{
    /// <summary>
    /// Sigma logsource categories that only Sysmon supplies, mapped to the Sysmon
    /// event IDs that carry them. Categories the kernel ETW session supplies are
    /// listed in <see cref="KernelBackedCategories"/> instead.
    /// </summary>
    public static IReadOnlyDictionary<string, int[]> CategoryEventIds { get; } =
        new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["network_connection"] = [3],
            ["create_remote_thread"] = [8],
            ["process_access"] = [10],
            ["registry_set"] = [13],
            ["registry_add"] = [12, 13],
            ["registry_event"] = [12, 13],
            ["registry_delete"] = [12],
        };

    /// <summary>
    /// Sigma categories the kernel ETW session supplies ITSELF, mapped to the
    /// keyword or provider that does.
    /// </summary>
    public static IReadOnlyDictionary<string, string> KernelBackedCategories { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["process_creation"] = "Keywords.Process",
            ["image_load"] = "Keywords.ImageLoad",
            ["file_event"] = "Keywords.FileIOInit",
            ["file_delete"] = "Keywords.FileIOInit",
            ["ps_script"] = "Microsoft-Windows-PowerShell provider",
            ["ps_module"] = "Microsoft-Windows-PowerShell provider",
        };

    /// <summary>Every Sysmon ID that <see cref="CategoryEventIds"/> consumes. Deduplicated in table order.</summary>
    public static IReadOnlyList<int> ConsumedSysmonEventIds => SysmonEventIdsUsed;

    /// <summary>
    /// Recomputed on every access. It flattens the table in insertion order and keeps first
    /// occurrences, so the current table gives 3, 8, 10, 13, 12.
    /// </summary>
    static int[] SysmonEventIdsUsed =>
        [.. CategoryEventIds.Values.SelectMany(ids => ids).Distinct()];

    public SourceState Sysmon { get; init; } = SourceState.Absent;

    /// <summary>
    /// The one line an operator sees about Sysmon, phrased for the state it is
    /// actually in. <see cref="StateFor"/> quotes it when a category is supplied
    /// only by Sysmon and Sysmon is absent.
    /// </summary>
    public string SysmonDetail { get; init; } = "no Sysmon probe was run";

    /// <summary>Event IDs Sysmon has been seen emitting.</summary>
    public IReadOnlySet<int> SysmonEventIds { get; init; } = new HashSet<int>();

    /// <summary>A display note about what Sysmon retained. Never consulted by <see cref="StateFor"/>.</summary>
    public string SysmonRetained { get; init; } = "";

    /// <returns>
    /// Whether evaluation can draw on <paramref name="category"/>'s telemetry, with
    /// a reason an operator can read. The reason is empty when the state is
    /// <see cref="SourceState.Present"/>.
    /// </returns>
    public SourceState StateFor(string category, out string reason)
    {
        // An empty category is in neither table, so it falls through to Absent with the no-source
        // reason.
        ArgumentNullException.ThrowIfNull(category);

        if (!CategoryEventIds.TryGetValue(category, out var ids))
        {
            // Kernel-backed or PowerShell-channel-backed categories are supplied by
            // the ETW session this evaluator started.
            if (KernelBackedCategories.ContainsKey(category))
            {
                reason = "";
                return SourceState.Present;
            }

            reason =
                $"'{category}' has NO TELEMETRY SOURCE: it is not supplied by the kernel " +
                "ETW session and is not routed from Sysmon. The rule is reported " +
                "unloadable rather than counted as coverage nothing can provide.";
            return SourceState.Absent;
        }

        // Sysmon is judged Absent from this property alone, before any seen event IDs are
        // considered.
        if (Sysmon == SourceState.Absent)
        {
            reason =
                $"'{category}' rules are supplied only by Sysmon, and {Lowercase(SysmonDetail)}. " +
                "The rule is reported unloadable rather than counted as active coverage " +
                "it cannot provide.";
            return SourceState.Absent;
        }

        // One seen ID is enough. For registry_add ([12, 13]), having seen only 13 still counts as
        // Present.
        if (!ids.Any(SysmonEventIds.Contains))
        {
            reason =
                $"Sysmon is running but has never logged event id {Join(ids)}, which is what " +
                $"'{category}' rules match on. Its configuration probably excludes them. The rule " +
                "is loaded as degraded: it will match if the events start arriving, and it will " +
                "not trigger an automatic response in the meantime.";
            return SourceState.Unconfirmed;
        }

        reason = "";
        return SourceState.Present;
    }

    static string Join(int[] values) => string.Join(", ", values);

    /// <summary>
    /// Only the first character changes, so "Sysmon is not installed" reads "sysmon is not
    /// installed" mid-sentence. Null and empty pass through unchanged.
    /// </summary>
    static string Lowercase(string sentence) =>
        string.IsNullOrEmpty(sentence) ? sentence : char.ToLowerInvariant(sentence[0]) + sentence[1..];

    /// <summary>
    /// Every consumed ID is marked seen, so no Sysmon category can come out Unconfirmed under this
    /// profile.
    /// </summary>
    public static TelemetryProfile EverySourceAvailable { get; } = new()
    {
        Sysmon = SourceState.Present,
        SysmonDetail = "assumed present (fixture)",
        SysmonEventIds = new HashSet<int>(SysmonEventIdsUsed),
    };

    /// <summary>
    /// This detail is quoted into the Absent reason for every Sysmon-only category.
    /// </summary>
    public static TelemetryProfile KernelOnly { get; } = new() { Sysmon = SourceState.Absent, SysmonDetail = "Sysmon is not installed" };
}

/// <summary>
/// Three states, not two: a source that cannot supply a category differs from one
/// that is present but has not yet produced the category's events.
/// </summary>
public enum SourceState
{
    /// <summary>No source can supply the category. The rule cannot fire at all.</summary>
    Absent,

    /// <summary>A source is present but has never produced this category's event IDs. Rules over it are inert but would become live; an operator needs to be able to see the difference.</summary>
    Unconfirmed,

    /// <summary>The source has been seen producing the needed event IDs.</summary>
    Present,
}

/// <summary>
/// Degraded covers two different causes, gaps and unconfirmed telemetry. The warnings tell them
/// apart.
/// </summary>
public enum SigmaRuleStatus
{
    /// <summary>Every field present, every modifier understood, the condition evaluable.</summary>
    Loadable,

    /// <summary>Loads, but part of it can never match, or its source has not yet produced the needed events. See <see cref="SigmaRule.Gaps"/>.</summary>
    Degraded,

    /// <summary>Cannot be loaded at all.</summary>
    Unloadable,
}

/// <summary>
/// Loads a Sigma rule directory into the engine's rule model, REPORTING what it
/// could not.
/// </summary>
public sealed class SigmaRuleLoader(TelemetryProfile telemetry)
{
    static readonly IDeserializer Yaml = new DeserializerBuilder().Build();

    /// <summary>
    /// The profile is fixed for the loader's lifetime, and every file it loads is judged against
    /// it.
    /// </summary>
    public TelemetryProfile Telemetry { get; } = telemetry ?? throw new ArgumentNullException(nameof(telemetry));

    public SigmaLoadReport LoadDirectory(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var loaded = new List<SigmaRule>();
        var failures = new List<(string, string)>();

        // Ordinal ordering keeps rule and failure order the same whatever order the file system
        // enumerates in. Only the top-level directory is read.
        foreach (var path in Directory.EnumerateFiles(directory, "*.yml").OrderBy(p => p, StringComparer.Ordinal))
        {
            try
            {
                loaded.Add(LoadFile(path));
            }
            // I/O and parse failures are expected for a corrupt input file: report them
            // rather than misreporting a bad file as a parser-coverage problem.
            catch (Exception e) when (e is IOException or YamlException or InvalidCastException)
            {
                failures.Add((path, $"{e.GetType().Name}: {e.Message}"));
            }
        }

        return new(loaded, failures);
    }

    public SigmaRule LoadFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var text = File.ReadAllText(path);
        // An empty file deserializes to null. Turning that into a YamlException lets LoadDirectory
        // record it as a per-file failure instead of aborting.
        var root = Yaml.Deserialize<Dictionary<object, object?>>(text) ?? throw new YamlException("empty document");
        // A missing title or id falls back to the file name without extension, so both are never
        // null.
        var title = Scalar(root, "title") ?? Path.GetFileNameWithoutExtension(path);
        var id = Scalar(root, "id") ?? Path.GetFileNameWithoutExtension(path);
        var author = Scalar(root, "author");
        // A blank or whitespace-only author becomes "unknown".
        author = string.IsNullOrWhiteSpace(author)
            ? "unknown"
            : author.Trim();

        var logsource = Map(root, "logsource");
        // Both are lowercased so that later lookups and the reported category are consistent. A
        // missing logsource gives an empty category, which is not a supported category.
        var category = (Scalar(logsource, "category") ?? string.Empty).ToLowerInvariant();
        var product = (Scalar(logsource, "product") ?? string.Empty).ToLowerInvariant();

        var warnings = new List<string>();
        var gaps = new List<SigmaGap>();
        SigmaDetection? detection = null;
        var load = SigmaRuleStatus.Loadable;

        // The category must be routed before telemetry is asked about it. An unrouted category
        // therefore reports the routing message, never the telemetry one.
        if (!SigmaFieldCatalogue.SupportedCategories.Contains(category))
        {
            load = SigmaRuleStatus.Unloadable;
            warnings.Add($"logsource category '{category}' is not routed to any payload type");
        }
        else if (Telemetry.StateFor(category, out var sourceNote) == SourceState.Absent)
        {
            load = SigmaRuleStatus.Unloadable;
            warnings.Add(sourceNote);
        }
        else
        {
            try
            {
                detection = ParseDetection(root, category, gaps);
                // ParseDetection also throws SigmaConditionException when the detection section or
                // its condition is missing, so those rules land here as Unloadable too.
                load = ClassifyStatus(detection, gaps, warnings);

                // Sysmon never having logged these events is worth SAYING, not hiding.
                // The rule genuinely may never fire while they are excluded, and an
                // operator needs to be able to see the difference between "broken"
                // and "quiet". It is not Unloadable, because it can evaluate and will
                // fire once the events start arriving.
                if (load == SigmaRuleStatus.Loadable &&
                    Telemetry.StateFor(category, out var unconfirmedReason) == SourceState.Unconfirmed)
                {
                    load = SigmaRuleStatus.Degraded;
                    warnings.Add(unconfirmedReason);
                }
            }
            catch (SigmaConditionException e)
            {
                load = SigmaRuleStatus.Unloadable;
                warnings.Add($"condition could not be parsed: {e.Message}");
            }
        }

        return new()
        {
            Id = id,
            Title = title,
            Author = author,
            Description = (Scalar(root, "description") ?? string.Empty).Trim(),
            Level = ParseLevel(Scalar(root, "level")),
            SigmaStatus = Scalar(root, "status") ?? string.Empty,
            LogsourceCategory = category,
            LogsourceProduct = product,
            TechniqueIds = ExtractTechniques(root),
            References = List(root, "references").Select(v => v ?? string.Empty).ToList(),
            SourcePath = path,
            LoadStatus = load,
            Gaps = gaps,
            Warnings = warnings,
            Detection = detection,
        };
    }

    /// <summary>
    /// Whether a rule with gaps is still worth evaluating.
    ///
    /// A selection whose every group contains a gap is dead. The rule stays
    /// degraded if the condition can still match without the dead selections, and
    /// is unloadable otherwise; only then are its gaps marked fatal.
    /// </summary>
    static SigmaRuleStatus ClassifyStatus(SigmaDetection detection, List<SigmaGap> gaps, List<string> warnings)
    {
        var allNames = detection.Selections.Select(s => s.Name).ToList();

        // A selection that is referenced but never defined is one that can never
        // match.
        var undefined = detection.Condition.ReferencedSelections(allNames)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(name => !allNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            .ToList();
        // An undefined reference returns before gaps are examined, so in that case gaps keep
        // IsFatal false and are not added to the warnings.
        if (undefined.Count > 0)
        {
            warnings.Add($"condition references undefined selection(s): {string.Join(", ", undefined)}");
            return SigmaRuleStatus.Unloadable;
        }

        var deadSelections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var selection in detection.Selections)
        {
            // A group counts as dead if any one of its conditions hits a gap. Gaps are matched by
            // selection name and field or modifier, not by group, so a gap on a field marks every
            // group in that selection that uses the same field.
            var deadGroups = selection.Groups.Count(group => group.Conditions.Any(c =>
                gaps.Any(gap =>
                    gap.SelectionName.Equals(selection.Name, StringComparison.OrdinalIgnoreCase) &&
                    ((gap.Kind == "field" && gap.Name.Equals(c.Field, StringComparison.OrdinalIgnoreCase)) ||
                     (gap.Kind == "modifier" && c.Modifiers.Contains(gap.Name, StringComparer.OrdinalIgnoreCase))))));

            // A selection with no groups is never counted dead. That happens when its value is a
            // scalar or a list with no mappings in it.
            if (selection.Groups.Count > 0 && deadGroups == selection.Groups.Count)
            {
                deadSelections.Add(selection.Name);   // every alternative is dead: the block is unreachable
            }
        }

        // This is checked after the dead-selection scan. With no gaps that scan finds nothing, so
        // returning here loses nothing.
        if (gaps.Count == 0)
        {
            return SigmaRuleStatus.Loadable;
        }

        // The dead selections are passed in, and the condition decides whether it can still be
        // satisfied without them. A dead selection under a negation or beside a live OR branch
        // leaves the rule live.
        var live = detection.Condition.CanStillMatch(allNames, deadSelections);
        for (var i = 0; i < gaps.Count; i++)
        {
            // A gap is fatal only when the whole rule is dead and its own selection is one of the
            // dead ones. A gap in a selection that still has a working group stays non-fatal even
            // then.
            var fatal = !live && deadSelections.Contains(gaps[i].SelectionName);
            gaps[i] = gaps[i] with { IsFatal = fatal };
        }
        foreach (var gap in gaps)
        {
            warnings.Add(gap.ToString());
        }

        if (!live)
        {
            warnings.Add("every branch the condition requires depends on telemetry we do not collect");
            return SigmaRuleStatus.Unloadable;
        }

        warnings.Add(
            deadSelections.Count == 0
                ? "still matches: the gap is inside a block that has a working alternative"
                : $"still matches: dead block(s) [{string.Join(", ", deadSelections.OrderBy(d => d, StringComparer.Ordinal))}] sit under a negation or beside a live alternative. A lost exclusion means MORE false positives, not fewer detections");
        return SigmaRuleStatus.Degraded;
    }

    static SigmaDetection ParseDetection(Dictionary<object, object?> root, string category, List<SigmaGap> gaps)
    {
        var detection = Map(root, "detection") ?? throw new SigmaConditionException("rule has no detection section");
        var expression = Scalar(detection, "condition") ?? throw new SigmaConditionException("detection has no condition");

        var selections = new List<SigmaSelection>();
        foreach (var (keyObj, value) in detection)
        {
            var key = keyObj?.ToString() ?? string.Empty;
            // These two keys sit beside the selections in the detection mapping but are not
            // selections, so they must not become names the condition can reference.
            if (key.Equals("condition", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("timeframe", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            selections.Add(new(key, ParseGroups(key, value, category, gaps)));
        }

        var node = ConditionParser.Parse(expression, selections.Select(s => s.Name).ToList());
        return new(selections, node);
    }

    /// <summary>
    /// A selection is either an ALL-group (a mapping) or a group of such groups (a
    /// sequence). Each sequence element is independent, which is what makes the two
    /// shapes meaningfully different.
    /// </summary>
    static List<SigmaSelectionGroup> ParseGroups(
        string selectionName, object? value, string category, List<SigmaGap> gaps)
    {
        var groups = new List<SigmaSelectionGroup>();

        // Sequence elements that are not mappings are skipped, which can leave a selection with
        // fewer groups or none.
        if (value is List<object?> list)
        {
            foreach (var item in list)
            {
                if (item is Dictionary<object, object?> dict)
                {
                    groups.Add(new(ParseConditions(selectionName, dict, category, gaps)));
                }
            }
        }
        else if (value is Dictionary<object, object?> map)
        {
            groups.Add(new(ParseConditions(selectionName, map, category, gaps)));
        }

        return groups;
    }

    static List<SigmaFieldCondition> ParseConditions(
        string selectionName, Dictionary<object, object?> map, string category, List<SigmaGap> gaps)
    {
        var conditions = new List<SigmaFieldCondition>();

        foreach (var (keyObj, value) in map)
        {
            var key = keyObj?.ToString() ?? string.Empty;
            // "CommandLine|contains|all" gives field "CommandLine" and modifiers ["contains",
            // "all"]. An empty key has no parts, so the field stays the empty string.
            var parts = key.Split('|', StringSplitOptions.RemoveEmptyEntries);
            var field = parts.Length > 0 ? parts[0] : key;
            var modifiers = parts.Skip(1).ToList();

            var dead = false;
            if (!SigmaFieldCatalogue.IsSupported(category, field))
            {
                gaps.Add(new("field", field, selectionName, false));
                dead = true;
            }
            foreach (var mod in modifiers)
            {
                if (!SigmaFieldCatalogue.SupportedModifiers.Contains(mod))
                {
                    gaps.Add(new("modifier", mod, selectionName, false));
                    dead = true;
                }
            }

            conditions.Add(new(
                field,
                modifiers,
                Values(value),
                modifiers.Contains("all", StringComparer.OrdinalIgnoreCase),
                dead));
        }

        return conditions;
    }

    /// <summary>
    /// A null value becomes a single null entry, so every condition carries at least one value.
    /// </summary>
    static List<string?> Values(object? value) => value switch
    {
        null => [null],
        List<object?> list => list.Select(v => v?.ToString()).ToList(),
        _ => [value.ToString()],
    };

    /// <summary>
    /// "attack.t1059.001" becomes "T1059.001". Tags not starting with "attack.t" are ignored, and
    /// repeats are dropped.
    /// </summary>
    static IReadOnlyList<string> ExtractTechniques(Dictionary<object, object?> root) =>
        List(root, "tags")
            .Where(t => t is not null && t.StartsWith("attack.t", StringComparison.OrdinalIgnoreCase))
            .Select(t => t![("attack.".Length)..].ToUpperInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// A missing or unrecognised level maps to Informational, not to an error.
    /// </summary>
    static GalvaLia.Detection.Abstractions.DetectionSeverity ParseLevel(string? level) => level?.ToLowerInvariant() switch
    {
        "critical" => GalvaLia.Detection.Abstractions.DetectionSeverity.Critical,
        "high" => GalvaLia.Detection.Abstractions.DetectionSeverity.High,
        "medium" => GalvaLia.Detection.Abstractions.DetectionSeverity.Medium,
        "low" => GalvaLia.Detection.Abstractions.DetectionSeverity.Low,
        _ => GalvaLia.Detection.Abstractions.DetectionSeverity.Informational,
    };

    /// <summary>
    /// The first key that matches case-insensitively wins. If its value is not a mapping, the
    /// result is null, the same as a missing key.
    /// </summary>
    static Dictionary<object, object?>? Map(Dictionary<object, object?>? source, string key)
    {
        if (source is null)
        {
            return null;
        }
        foreach (var (k, v) in source)
        {
            if (string.Equals(k?.ToString(), key, StringComparison.OrdinalIgnoreCase))
            {
                return v as Dictionary<object, object?>;
            }
        }
        return null;
    }

    static string? Scalar(Dictionary<object, object?>? source, string key)
    {
        if (source is null)
        {
            return null;
        }
        foreach (var (k, v) in source)
        {
            if (string.Equals(k?.ToString(), key, StringComparison.OrdinalIgnoreCase))
            {
                return v?.ToString();
            }
        }
        return null;
    }

    /// <summary>
    /// A scalar value is treated as a one-item list, and an explicit null as an empty list.
    /// </summary>
    static List<string?> List(Dictionary<object, object?> source, string key)
    {
        foreach (var (k, v) in source)
        {
            if (!string.Equals(k?.ToString(), key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            return v is List<object?> list
                ? list.Select(i => i?.ToString()).ToList()
                : (v is null ? [] : [v.ToString()]);
        }
        return [];
    }
}

/// <summary>
/// Which Sigma rules cannot fire at all without Sysmon.
///
/// Kept beside the loader it reuses, deliberately not inside it: the loader asks
/// what a rule set loads as; this asks what is LOST when one source is removed.
/// </summary>
public static class SysmonDependency
{
    /// <summary>
    /// Rules that load WITH Sysmon and NOT without it, identified by the source
    /// path the loader reports.
    ///
    /// A rule that is unloadable without Sysmon for another reason is excluded:
    /// its category still has a source, so nothing Sysmon-related is holding it
    /// back.
    /// </summary>
    public static IReadOnlyList<SigmaRule> RulesNeedingSysmon(string rulesDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rulesDirectory);

        // The directory is loaded twice, once per profile. Rules are paired by source path,
        // compared case-insensitively.
        var everything = new SigmaRuleLoader(TelemetryProfile.EverySourceAvailable).LoadDirectory(rulesDirectory);
        var fireWithSysmon = everything.Rules
            .Where(r => r.LoadStatus != SigmaRuleStatus.Unloadable)
            .Select(r => r.SourcePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var kernelOnly = TelemetryProfile.KernelOnly;
        var withoutSysmon = new SigmaRuleLoader(kernelOnly).LoadDirectory(rulesDirectory);

        // Rules that load with Sysmon but fail without it for a parse or gap reason are dropped.
        // Only those whose category has no source at all remain.
        return withoutSysmon.Unloadable
            .Where(r => fireWithSysmon.Contains(r.SourcePath))
            .Where(r => kernelOnly.StateFor(r.LogsourceCategory, out _) == SourceState.Absent)
            .ToList();
    }
}
