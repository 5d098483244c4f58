using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GalvaLia.Detection.Sigma;

/// <summary>
/// String-matching semantics for Sigma field modifiers. Every comparison is case-insensitive ordinal.
///
/// The modifiers of a chain combine with AND semantics: a value matches when every comparison in the
/// chain succeeds. Under <c>|windash</c> the value matches when any of its dash variants does.
/// <c>|re</c> and <c>|cidr</c> decide the comparison on their own as soon as they appear in the chain.
/// <c>|all</c> has no effect on a single value and is skipped.
///
/// The <c>|re</c> modifier runs under the current evaluation budget (<see cref="RegexTimeout"/> by
/// default), so a catastrophically backtracking pattern cannot stall the engine; a timed-out match
/// counts as a non-match and sets <see cref="TimedOut"/>.
/// </summary>
/// <remarks>
/// Wildcard patterns are translated to regular expressions once per distinct pattern and cached in a
/// <see cref="ConcurrentDictionary{TKey,TValue}"/>.
/// </remarks>
public static class SigmaModifiers
{
    /// <summary>The default regex timeout, used when no evaluation budget is set.</summary>
    public static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Keyed by the raw rule value, escapes included, so patterns that differ only in escaping get
    /// separate entries; entries are never evicted.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> RegexCache = new();

    private const StringComparison Cmp = StringComparison.OrdinalIgnoreCase;

    /// <summary>
    /// Thread-static so that parallel evaluations on different threads each keep their own flag and
    /// budget without locking.
    /// </summary>
    [ThreadStatic] private static bool t_timedOut;
    [ThreadStatic] private static TimeSpan t_budget;

    /// <summary>
    /// Begins a fresh evaluation on this thread: clears the timeout flag and sets the timeout each
    /// regex match uses. A missing or non-positive budget falls back to <see cref="RegexTimeout"/>.
    /// </summary>
    public static void BeginEvaluation(TimeSpan? budget = null)
    {
        t_timedOut = false;
        // Zero stands for "no budget", and the Budget property then falls back to RegexTimeout; a
        // negative budget falls back the same way.
        t_budget = budget is { } b ? b : TimeSpan.Zero;
    }

    /// <summary>Whether any regex match in the current evaluation exceeded its budget.</summary>
    public static bool TimedOut => t_timedOut;

    /// <summary>
    /// Example: BeginEvaluation(TimeSpan.FromMilliseconds(50)) gives 50 ms; BeginEvaluation() or a
    /// budget of -1 ms gives 500 ms.
    /// </summary>
    private static TimeSpan Budget => t_budget > TimeSpan.Zero ? t_budget : RegexTimeout;

    /// <summary>
    /// Tests an GalvaLia event value against one Sigma rule value under the given modifier chain.
    /// </summary>
    /// <param name="actual">The field value drawn from the normalized event; <c>null</c> when absent.</param>
    /// <param name="ruleValue">
    /// The single value from the rule — a literal (with <c>\*</c>, <c>\?</c>, <c>\\</c> escapes and
    /// <c>*</c>/<c>?</c> wildcards), a regex under <c>|re</c>, or a CIDR block under <c>|cidr</c>.
    /// A <c>null</c> rule value is the Sigma null literal and matches only a field that is absent.
    /// </param>
    /// <param name="modifiers">The modifier chain, already validated and in source order.</param>
    public static bool Matches(string? actual, string? ruleValue, IReadOnlyList<string> modifiers)
    {
        ArgumentNullException.ThrowIfNull(modifiers);

        // A null rule value is tested before a null actual, so null against null matches while any
        // other pairing with a null actual fails.
        if (ruleValue is null)
        {
            return actual is null;
        }

        if (actual is null)
        {
            return false;
        }

        // Windash and all are stripped here, so CompareOne sees only the comparison modifiers.
        List<string> core = new(modifiers.Count);
        bool windash = false;
        foreach (string modifier in modifiers)
        {
            if (modifier.Equals("windash", StringComparison.OrdinalIgnoreCase))
            {
                windash = true;
                continue;
            }

            // |all only combines a value list; on a single value it has no effect.
            if (modifier.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            core.Add(modifier);
        }

        // Each variant goes through the full chain, and the first variant that passes decides the
        // match.
        IReadOnlyList<string> variants = windash ? WindashVariants(ruleValue) : new[] { ruleValue };

        foreach (string variant in variants)
        {
            if (CompareOne(actual, variant, core))
            {
                return true;
            }
        }

        return false;
    }

    private static bool CompareOne(string actual, string ruleValue, IReadOnlyList<string> modifiers)
    {
        // |re and |cidr decide the comparison on their own as soon as they appear in the chain.
        foreach (string modifier in modifiers)
        {
            // The first re or cidr in the chain wins, and any contains, startswith or endswith
            // beside it is ignored.
            if (modifier.Equals("re", StringComparison.OrdinalIgnoreCase))
            {
                return RegexMatch(actual, ruleValue);
            }

            if (modifier.Equals("cidr", StringComparison.OrdinalIgnoreCase))
            {
                return CidrMatch(actual, ruleValue);
            }
        }

        bool wild = HasUnescapedWildcard(ruleValue);
        // A wildcard value is passed to WildcardMatch with its escapes intact, so the unescaped
        // literal is needed only on the non-wildcard path.
        string literal = wild ? "" : Unescape(ruleValue);

        // An empty chain, for example one holding only windash or all, means exact
        // case-insensitive equality.
        if (modifiers.Count == 0)
        {
            // Plain equality, or a wildcard match when the value carries an unescaped * or ?.
            return wild ? WildcardMatch(actual, ruleValue) : actual.Equals(literal, Cmp);
        }

        foreach (string modifier in modifiers)
        {
            bool pass;
            if (modifier.Equals("contains", StringComparison.OrdinalIgnoreCase))
            {
                // When TryContains returns null, the ordinary case-insensitive Contains decides.
                pass = wild
                    ? WildcardMatch(actual, "*" + CloseTrailingBackslash(ruleValue) + "*")
                    : FoldedContains.TryContains(actual, literal) ?? actual.Contains(literal, Cmp);
            }
            else if (modifier.Equals("startswith", StringComparison.OrdinalIgnoreCase))
            {
                // Appending an unescaped * turns the glob into a prefix match; a lone trailing
                // backslash in the value is doubled first so it cannot pair with that *.
                pass = wild ? WildcardMatch(actual, CloseTrailingBackslash(ruleValue) + "*") : actual.StartsWith(literal, Cmp);
            }
            else if (modifier.Equals("endswith", StringComparison.OrdinalIgnoreCase))
            {
                pass = wild ? WildcardMatch(actual, "*" + ruleValue) : actual.EndsWith(literal, Cmp);
            }
            else
            {
                // The loader reports such rules as unloadable, so an unknown modifier here is a
                // programming error rather than a non-match.
                throw new InvalidOperationException(
                "Unsupported Sigma modifier '" + modifier + "' reached evaluation; the loader should have reported this rule as unloadable.");
            }

            // Every modifier must pass (AND semantics), so the first failure ends the comparison.
            if (!pass)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Resolves the <c>\</c> escapes of a rule value into the literal text they stand for.
    /// <c>\*</c> is a literal asterisk and <c>\?</c> a literal question mark; <c>\\</c> collapses to
    /// a single backslash. A <c>\</c> that escapes nothing is kept as written.
    /// </summary>
    public static string Unescape(string pattern)
    {
        ArgumentNullException.ThrowIfNull(pattern);

        if (!pattern.Contains('\\', StringComparison.Ordinal))
        {
            return pattern;
        }

        StringBuilder builder = new(pattern.Length);
        for (int i = 0; i < pattern.Length; i++)
        {
            // Only \*, \? and \\ are escapes; for example "a\b" stays "a\b" and "a\\b" becomes
            // "a\b".
            if (pattern[i] == '\\' && i + 1 < pattern.Length
                && pattern[i + 1] is '*' or '?' or '\\')
            {
                builder.Append(pattern[i + 1]);
                i++;
            }
            else
            {
                builder.Append(pattern[i]);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Whether a rule value carries a wildcard that a comparison must treat as a pattern — an
    /// unescaped <c>*</c> or <c>?</c>. <c>\*</c> and <c>\?</c> stand for their literal characters
    /// and do not count.
    /// </summary>
    public static bool HasUnescapedWildcard(string pattern)
    {
        ArgumentNullException.ThrowIfNull(pattern);

        for (int i = 0; i < pattern.Length; i++)
        {
            bool escaped = pattern[i] == '\\' && i + 1 < pattern.Length;
            // An escaped pair is skipped whole, so "\\*" counts as an escaped backslash followed
            // by a real wildcard.
            if (escaped && pattern[i + 1] is '*' or '?' or '\\')
            {
                i++;
                continue;
            }

            if (pattern[i] is '*' or '?')
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The variants a <c>|windash</c> chain compares against: the value itself plus every combination
    /// of dash characters at its option-like dashes (a <c>-</c> or <c>/</c> not preceded by a word
    /// character and followed by one; at most the first four). A value with no such dash yields the
    /// value alone.
    /// </summary>
    public static IReadOnlyList<string> WindashVariants(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // The ASCII hyphen, slash, en dash, em dash and horizontal bar are the five substitutes
        // tried at each position.
        ReadOnlySpan<char> runes = new[] { '-', '/', '–', '—', '―' };

        List<int> dashes = new();
        for (int i = 0; i < value.Length; i++)
        {
            // Option-like means a dash at the start of the value or after a non-word character,
            // with a word character after it; "a-b" does not qualify but " -c" does.
            if ((value[i] is '-' or '/') && !(i > 0 && IsWordChar(value[i - 1]))
                && i + 1 < value.Length && IsWordChar(value[i + 1]))
            {
                dashes.Add(i);
            }
        }

        if (dashes.Count == 0)
        {
            return new[] { value };
        }

        // Growth is 5^n, so the cap at four positions keeps the list to at most 625 variants.
        if (dashes.Count > 4)
        {
            dashes.RemoveRange(4, dashes.Count - 4);
        }

        // Every rune set includes the original dash, so the value itself appears among the
        // variants; the list can hold repeats.
        List<string> variants = new() { value };
        foreach (int index in dashes)
        {
            List<string> next = new(variants.Count * runes.Length);
            foreach (string prev in variants)
            {
                foreach (char rune in runes)
                {
                    char[] c = prev.ToCharArray();
                    c[index] = rune;
                    next.Add(new string(c));
                }
            }

            variants = next;
        }

        return variants;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    private static string CloseTrailingBackslash(string p)
    {
        for (int i = 0; i < p.Length; i++)
        {
            if (p[i] == '\\' && i + 1 < p.Length && p[i + 1] is '*' or '?' or '\\')
            {
                i++;
                continue;
            }

            if (p[i] == '\\' && i == p.Length - 1)
            {
                return p + "\\";
            }
        }

        return p;
    }

    /// <summary>
    /// Tests an IP address against a Sigma <c>|cidr</c> block: an IPv4 or IPv6 network address
    /// optionally suffixed with <c>/&lt;prefix length&gt;</c>. A bare address that equals the actual
    /// value also matches.
    /// </summary>
    /// <param name="actual">The normalized field value; blank or unparseable is never a match.</param>
    /// <param name="cidr">The rule value — an address or <c>address/prefix-length</c>.</param>
    public static bool CidrMatch(string? actual, string cidr)
    {
        ArgumentNullException.ThrowIfNull(cidr);

        if (string.IsNullOrWhiteSpace(actual) || !IPAddress.TryParse(actual, out IPAddress? ip))
        {
            return false;
        }

        int slash = cidr.IndexOf('/', StringComparison.Ordinal);
        if (slash < 0)
        {
            // A value without a slash is compared as a single address; a value that does not parse
            // never matches.
            return IPAddress.TryParse(cidr, out IPAddress? exact) && ip.Equals(exact);
        }

        if (!IPAddress.TryParse(cidr[..slash], out IPAddress? network)
            || !int.TryParse(cidr[(slash + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int prefix))
        {
            return false;
        }

        // IPv4 and IPv6 never match each other, so an IPv4-mapped IPv6 address will not fall
        // inside an IPv4 block.
        if (ip.AddressFamily != network.AddressFamily)
        {
            return false;
        }

        byte[] actualBytes = ip.GetAddressBytes();
        byte[] networkBytes = network.GetAddressBytes();
        int bits = actualBytes.Length * 8;

        // The prefix length must fit the address family: 0 to 32 for IPv4, 0 to 128 for IPv6;
        // prefix 0 matches any address of that family.
        if (prefix < 0 || prefix > bits)
        {
            return false;
        }

        int wholeBytes = prefix / 8;
        for (int i = 0; i < wholeBytes; i++)
        {
            if (actualBytes[i] != networkBytes[i])
            {
                return false;
            }
        }

        int remainder = prefix % 8;
        if (remainder == 0)
        {
            return true;
        }

        // Example: for prefix 20, wholeBytes is 2 and remainder is 4, so the mask 0xF0 compares
        // the top four bits of the third byte.
        byte mask = (byte)(0xFF << (8 - remainder));
        return (actualBytes[wholeBytes] & mask) == (networkBytes[wholeBytes] & mask);
    }

    private static bool RegexMatch(string actual, string pattern)
    {
        try
        {
            // The pattern is not cached here, so the regex is parsed again on every call.
            return Regex.IsMatch(actual, pattern, RegexOptions.IgnoreCase, Budget);
        }
        catch (RegexMatchTimeoutException)
        {
            // A timed-out match counts as a non-match; the flag lets the evaluator tell it apart
            // from an ordinary miss.
            t_timedOut = true;
            return false;
        }
    }

    /// <summary>
    /// Matches a Sigma glob — <c>*</c> any run of characters, <c>?</c> exactly one, <c>\*</c>,
    /// <c>\?</c> and <c>\\</c> their literal characters, everything else literal — against an actual
    /// string. The translated expression is cached per pattern; the match runs under the current
    /// evaluation budget.
    /// </summary>
    public static bool WildcardMatch(string actual, string pattern)
    {
        ArgumentNullException.ThrowIfNull(actual);
        ArgumentNullException.ThrowIfNull(pattern);

        Regex cached = RegexCache.GetOrAdd(pattern, static p =>
        {
            StringBuilder expression = new(p.Length * 2 + 2);
            expression.Append('^');
            for (int i = 0; i < p.Length; i++)
            {
                if (p[i] == '\\' && i + 1 < p.Length && p[i + 1] is '*' or '?' or '\\')
                {
                    // An escaped *, ? or \ becomes its literal character, matching what Unescape
                    // produces.
                    expression.Append(Regex.Escape(p[++i].ToString()));
                }
                else if (p[i] == '*')
                {
                    expression.Append(".*");
                }
                else if (p[i] == '?')
                {
                    expression.Append('.');
                }
                else
                {
                    expression.Append(Regex.Escape(p[i].ToString()));
                }
            }

            expression.Append('$');
            // Singleline lets * (".*") run across newlines, and the anchors force the whole value
            // to match.
            return new Regex(expression.ToString(), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline, RegexTimeout);
        });

        // The cached instance carries the default timeout and is never changed; a different budget
        // gets a fresh instance built from the same expression.
        try
        {
            // Compiled is removed for the one-off instance, since compiling a regex that runs once
            // only adds cost.
            return Budget == RegexTimeout
                ? cached.IsMatch(actual)
                : new Regex(cached.ToString(), cached.Options & ~RegexOptions.Compiled, Budget).IsMatch(actual);
        }
        catch (RegexMatchTimeoutException)
        {
            t_timedOut = true;
            return false;
        }
    }
}
