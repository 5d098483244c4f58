using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaLia.Detection.Sigma;

/// <summary>
/// A single field modifier–qualified condition, for example <c>Image|endswith: '\cmd.exe'</c>.
/// </summary>
public sealed record SigmaFieldCondition(
    string Field,
    IReadOnlyList<string> Modifiers,
    IReadOnlyList<string> Values,
    bool RequireAll,
    bool IsUnsupported = false)
{
    public bool Matches(string? actual)
    {
        if (IsUnsupported)
        {
            // An unsupported modifier makes the condition fail closed. It never matches, whatever
            // the field value.
            return false;
        }

        if (Values.Count == 0)
        {
            // An empty value list never matches. Without this check, All would return true for
            // RequireAll.
            return false;
        }

        return RequireAll
            ? Values.All(v => SigmaModifiers.Matches(actual, v, Modifiers))
            : Values.Any(v => SigmaModifiers.Matches(actual, v, Modifiers));
    }
}

/// <summary>
/// A named selection block: all conditions within it must match (implicit AND).
/// </summary>
public sealed record SigmaSelectionGroup(IReadOnlyList<SigmaFieldCondition> Conditions)
{
    /// <param name="fieldLookup">Returns the event's value for a given field name, or null if absent.</param>
    public bool Matches(Func<string, string?> fieldLookup) =>
        Conditions.Count > 0 && Conditions.All(c => c.Matches(fieldLookup(c.Field)));
}

/// <summary>
/// A selection: a list of groups, any one of which matches (OR semantics across groups).
/// </summary>
public sealed record SigmaSelection(string Name, IReadOnlyList<SigmaSelectionGroup> Groups)
{
    /// <summary>
    /// A selection with no groups never matches.
    /// </summary>
    public bool Matches(Func<string, string?> fieldLookup) =>
        Groups.Any(g => g.Matches(fieldLookup));
}

/// <summary>
/// A compiled Sigma detection block. Evaluation is per-call: each referenced selection is
/// evaluated at most once per call (case-insensitive by name), and repeated references
/// within one condition reuse the cached result.
/// </summary>
public sealed record SigmaDetection(
    IReadOnlyList<SigmaSelection> Selections,
    ConditionNode Condition)
{
    public bool Matches(Func<string, string?> fieldLookup)
    {
        // The cache is created per call, so results never leak between events. A selection is
        // evaluated at most once per call even when the condition references it several times.
        var cache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        return Condition.Evaluate(name =>
        {
            if (cache.TryGetValue(name, out var cached))
            {
                return cached;
            }

            // The first selection with the name wins. An unknown name evaluates to false and is
            // cached like any other result.
            var selection = Selections.FirstOrDefault(s =>
                s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            var result = selection is not null && selection.Matches(fieldLookup);
            cache[name] = result;
            return result;
        });
    }
}
