using System.Buffers;
using System.Collections.Concurrent;

namespace GalvaLia.Detection.Sigma;

/// <summary>
/// ASCII case-insensitive "does this string contain this needle", for the
/// long-string population rules match against (script blocks, command lines).
///
/// Both the value and the needle are folded to upper-case ASCII and then
/// searched ordinally. The last folded value is cached per thread so rules
/// reuse the folded form; folded needles are cached process-wide. Only a
/// provably-ASCII needle folds soundly; anything else declines so the caller
/// runs its culture regex instead.
/// </summary>
public static class FoldedContains
{
    private static readonly Lazy<char[]> Table = new(BuildTable, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>A fold table over all 65,536 UTF-16 code units: each unit maps
    /// to the upper-case ASCII character it compares equal to, or to itself,
    /// built by probing the runtime's own case-insensitive comparison once
    /// instead of hand-simulating Unicode mapping rules.</summary>
    private static char[] BuildTable()
    {
        // Every unit starts mapped to itself and changes only if one of the 128 ASCII probes
        // compares equal to it.
        char[] table = new char[0x10000];
        Span<char> single = stackalloc char[1];
        Span<char> probe = stackalloc char[1];
        for (int i = 0; i <= 0xFFFF; i++)
        {
            table[i] = (char)i;
            single[0] = (char)i;
            for (int upper = 0; upper <= 0x7F; upper++)
            {
                // Probes are folded to upper case first, so a unit equal to 'a' maps to 'A' and
                // both sides of a search land in one form.
                char folded = (char)(upper >= 'a' && upper <= 'z' ? upper - 32 : upper);
                probe[0] = folded;
                if (single.Equals(probe, StringComparison.OrdinalIgnoreCase))
                {
                    table[i] = folded;
                    break;
                }
            }
        }
        return table;
    }

    private static readonly ConcurrentDictionary<string, string?> Needles = new(StringComparer.Ordinal);

    /// <summary>Below this length the materialisation this avoids does not
    /// exist, so the regex path stays in charge.</summary>
    public const int MinLength = 1024;

    [ThreadStatic] private static string? _lastValue;
    [ThreadStatic] private static string? _lastFolded;
    private static long _searches;

    /// <summary>All searches; to prove the cache serves them from one fold.</summary>
    public static long Searches => Interlocked.Read(ref _searches);

    /// <summary>Whether <paramref name="value"/> case-insensitively contains
    /// <paramref name="needle"/>; null when the fast path does not apply (short
    /// value, empty or non-ASCII needle).</summary>
    public static bool? TryContains(string value, string needle)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(needle);
        // A short value or an empty needle gives null so the caller keeps its own path; it is not
        // reported as false.
        if (value.Length < MinLength || needle.Length == 0) return null;

        // Non-ASCII needles are cached as null as well, so the ASCII check runs once per distinct
        // needle.
        string? folded = Needles.GetOrAdd(needle, static n => IsAscii(n) ? Fold(n) : null);
        if (folded is null) return null;

        string search;
        // The cache matches by reference, not content: an equal string in a different instance is
        // folded again, and because the cache is per thread, threads never share folded values.
        if (ReferenceEquals(value, _lastValue) && _lastFolded is not null) search = _lastFolded;
        else
        {
            search = Fold(value);
            _lastValue = value;
            _lastFolded = search;
        }
        Interlocked.Increment(ref _searches);
        return search.Contains(folded, StringComparison.Ordinal);
    }

    /// <summary>Folds every UTF-16 unit through the fold table, so ASCII
    /// <c>a</c>-<c>z</c> become <c>A</c>-<c>Z</c>.</summary>
    public static string Fold(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        char[] table = Table.Value;
        return string.Create(text.Length, text, (span, source) =>
        {
            // The output keeps the input length exactly, one unit in and one unit out, so the
            // folded value matches the original unit for unit.
            for (int i = 0; i < source.Length; i++) span[i] = table[source[i]];
        });
    }

    private static bool IsAscii(string s)
    {
        foreach (char c in s) if (c > 0x7F) return false;
        return true;
    }
}
