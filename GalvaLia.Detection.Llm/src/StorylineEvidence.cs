using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using GalvaLia.Reasoning.Schema;

namespace GalvaLia.Detection.Llm;

/// <summary>
/// The deterministic storyline generator's vocabulary, and facts mined from
/// it.
/// </summary>
/// <remarks>
/// <para>
/// Storylines are read as clauses such as <c>"{ParentImage} spawned {Image}"</c>,
/// <c>"{n} outbound connection to {m} host"</c>, <c>"loaded {n} image"</c> and
/// <c>"executed {n} encoded command"</c>. Registry and file clauses are read
/// in the same way.
/// </para>
/// <para>
/// The conclusion sentences are recognised by their wording. A sentence that
/// carries one of the reasoner's own conclusion phrases is set aside whole and
/// is never mined for facts.
/// </para>
/// </remarks>
public static partial class StorylineEvidence
{
    /// <summary>
    /// Matching is a plain case-insensitive substring test, so "suggests" also matches inside
    /// longer words and phrases.
    /// </summary>
    private static readonly string[] ConclusionMarkers =
    [
        "consistent with", "indicative of", "suggests", "appears to", "is typical of", "characteristic of",
    ];

    // A sentence boundary is whitespace after a period; the decimal points
    // inside numbers ("13.3 GB", "93.1%") are not followed by whitespace and
    // stay inside their sentence.
    [GeneratedRegex(@"(?<=\.)\s+")]
    private static partial Regex SentenceBoundary();

    [GeneratedRegex(@"^(?<parent>[\w.\-]+\.exe)\s+spawned\s+(?<child>[\w.\-]+\.exe)", RegexOptions.IgnoreCase)]
    private static partial Regex SpawnPattern();

    [GeneratedRegex(@"(?<n>\d+)\s+outbound connection", RegexOptions.IgnoreCase)]
    private static partial Regex ConnectionPattern();

    [GeneratedRegex(@"to\s+(?<n>\d+)\s+host", RegexOptions.IgnoreCase)]
    private static partial Regex HostPattern();

    [GeneratedRegex(@"loaded\s+(?<n>\d+)\s+image", RegexOptions.IgnoreCase)]
    private static partial Regex ImagePattern();

    [GeneratedRegex(@"(?:set|wrote|modified)\s+(?<n>\d+)\s+registry", RegexOptions.IgnoreCase)]
    private static partial Regex RegistryPattern();

    [GeneratedRegex(@"wrote\s+(?<n>\d+)\s+file", RegexOptions.IgnoreCase)]
    private static partial Regex FilePattern();

    [GeneratedRegex(@"(?:executed|ran)\s+(?<n>\d+)\s+(?:encoded\s+)?command", RegexOptions.IgnoreCase)]
    private static partial Regex CommandPattern();

    /// <summary>
    /// Mines the facts and the reasoner's own conclusion out of a storyline.
    /// Sentences that name no fact are returned as unrecognised. An empty
    /// storyline yields no facts, no conclusion and no unrecognised sentences.
    /// </summary>
    public static EvidenceSet Extract(string? storyline)
    {
        var facts = new List<string>();
        var unrecognised = new List<string>();
        // Each conclusion sentence is appended in storyline order and joined with ". ", because
        // the split removed the periods.
        var conclusion = "";
        if (string.IsNullOrWhiteSpace(storyline))
        {
            return new EvidenceSet(Array.Empty<string>(), "", Array.Empty<string>());
        }

        foreach (var raw in SentenceBoundary().Split(storyline))
        {
            // The trailing period is stripped here, which is why the fact keys and the joined
            // conclusion never carry it.
            var sentence = raw.Trim().TrimEnd('.');
            if (sentence.Length == 0)
            {
                continue;
            }

            // Conclusion sentences are checked before the patterns, so a count inside one never
            // becomes a fact.
            if (ConclusionMarkers.Any(
                    m => sentence.Contains(m, StringComparison.OrdinalIgnoreCase)))
            {
                conclusion = conclusion.Length == 0 ? sentence : conclusion + ". " + sentence;
                continue;
            }

            var before = facts.Count;
            // The spawn pattern is anchored at the start of the sentence; a spawn clause preceded
            // by other words is not read.
            var spawn = SpawnPattern().Match(sentence);
            if (spawn.Success)
            {
                facts.Add("spawned:" + spawn.Groups["parent"].Value.ToLowerInvariant()
                          + ">" + spawn.Groups["child"].Value.ToLowerInvariant());
            }

            // A single sentence can yield several facts, one per family, but each pattern takes
            // only its first match in the sentence.
            Add(facts, "connections", ConnectionPattern(), sentence);
            Add(facts, "hosts", HostPattern(), sentence);
            Add(facts, "images", ImagePattern(), sentence);
            Add(facts, "registry", RegistryPattern(), sentence);
            Add(facts, "files", FilePattern(), sentence);
            Add(facts, "commands", CommandPattern(), sentence);

            // Comparing against the fact count taken before mining marks a sentence unrecognised
            // only when no family matched it.
            if (facts.Count == before)
            {
                unrecognised.Add(sentence);
            }
        }

        // Ordinal sorting gives the same fact order whatever order the storyline clauses came in,
        // so Compare and callers see a stable list. Duplicate facts are kept.
        facts.Sort(StringComparer.Ordinal);
        return new EvidenceSet(facts, conclusion, unrecognised);
    }

    /// <summary>
    /// Every connection or image count the storyline states that exceeds the
    /// window's own count, as <c>"connections:3 but the window has 0"</c>.
    /// A count the window does satisfy is not questioned here.
    /// </summary>
    public static IReadOnlyList<string> Fabrications(EvidenceSet evidence, ReasoningWindow window)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        ArgumentNullException.ThrowIfNull(window);

        var fabrications = new List<string>();
        var limits = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["connections"] = window.Stats.OutboundConnections,
            ["images"] = window.Stats.ImageLoads,
        };
        foreach (var fact in evidence.Facts)
        {
            var parts = fact.Split(':', 2);
            // Only the connection and image families have a window limit; other facts, and counts
            // that fail to parse, pass without being questioned.
            if (parts.Length == 2 && limits.TryGetValue(parts[0], out var limit)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var stated)
                && stated > limit)
            {
                fabrications.Add($"{fact} but the window has {limit}");
            }
        }

        return fabrications;
    }

    private static void Add(List<string> facts, string name, Regex pattern, string sentence)
    {
        var match = pattern.Match(sentence);
        // A number too large for int fails TryParse and is dropped rather than throwing.
        if (match.Success && int.TryParse(
                match.Groups["n"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var count))
        {
            facts.Add(name + ":" + count);
        }
    }

    /// <summary>
    /// The per-family split between two evidence sets: the facts only the
    /// baseline states, the facts only the candidate states, and whether the
    /// two conclusions differ.
    /// </summary>
    public static (IReadOnlyList<string> Unsupported, IReadOnlyList<string> Corroborating, bool ConclusionChanged) Compare(
        EvidenceSet baseline, EvidenceSet candidate)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(candidate);

        var unsupported = new List<string>();
        // Except applies set semantics, so a repeated fact appears at most once in each result.
        unsupported.AddRange(baseline.Facts.Except(candidate.Facts, StringComparer.Ordinal));
        var corroborating = new List<string>();
        corroborating.AddRange(candidate.Facts.Except(baseline.Facts, StringComparer.Ordinal));
        return (unsupported, corroborating,
            !string.Equals(baseline.Conclusion, candidate.Conclusion, StringComparison.Ordinal));
    }
}
