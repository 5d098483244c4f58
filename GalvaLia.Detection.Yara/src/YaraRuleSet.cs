/*
 * Compiles a YARA rule file with the YARA-X native library and records what the build produced.
 * `Load` reads the file once and hashes its bytes. It splits the text into single rules by brace
 * matching that steps over comments and quoted strings. Each rule is added to one compiler,
 * prefixed with every import line of the file, so a rule that fails is listed and the rest still
 * build. After the build, the compiled rules are walked to fill the metadata catalog. The same
 * hash backs `SourceSha256` and `IsOwnSource`. `Dispose` frees the native rules once, however many
 * times it is called.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GalvaLia.Detection.Yara;

/// <summary>A rule that could not be compiled, and the compiler's error.</summary>
public sealed record YaraRuleFailure(string Rule, string Error);

/// <summary>What a compiled rule's metadata says about it. <see cref="Id"/> is the catalog key,
/// <c>namespace:identifier</c>.</summary>
public sealed record YaraRuleInfo(string Namespace, string Identifier, string Author, string Description, int Score,
    string Id, IReadOnlyList<string> References, string LicenseUrl);

/// <summary>
/// A compiled YARA corpus. The source is compiled rule by rule, so one rule that does not compile is
/// reported in <see cref="Failed"/> and the rest still load.
/// </summary>
public sealed partial class YaraRuleSet : IDisposable
{
    /// <summary>
    /// SHA-256 of the raw file bytes, not of the decoded text; `IsOwnSource` compares against it.
    /// </summary>
    private readonly byte[] _sourceHash;
    /// <summary>
    /// Set to zero by `Dispose`, after which `Handle` returns 0.
    /// </summary>
    private nint _handle;

    private YaraRuleSet(nint handle, byte[] sourceHash, string sourcePath)
    {
        _handle = handle;
        _sourceHash = sourceHash;
        SourcePath = sourcePath;
        SourceSha256 = Convert.ToHexStringLower(sourceHash);
    }

    /// <summary>The native compiled rules.</summary>
    public nint Handle => _handle;
    /// <summary>
    /// The number of rules in the built native set. A rule whose add failed is counted in
    /// `Declared` but is not among the built rules.
    /// </summary>
    public int Compiled { get; private set; }
    public int Declared { get; private set; }
    public IReadOnlyList<YaraRuleFailure> Failed { get; private set; } = [];
    public IReadOnlyDictionary<string, YaraRuleInfo> Catalog { get; private set; } = new Dictionary<string, YaraRuleInfo>();
    /// <summary>Identifiers of the rules that match on text strings alone.</summary>
    public IReadOnlySet<string> StringOnly { get; private set; } = new HashSet<string>();
    public TimeSpan CompileTime { get; private set; }
    public string SourceSha256 { get; }
    public string SourcePath { get; }

    /// <summary>True when <paramref name="data"/> is this corpus's own source file.</summary>
    public bool IsOwnSource(ReadOnlySpan<byte> data) => SHA256.HashData(data).AsSpan().SequenceEqual(_sourceHash);

    /// <summary>Compiles the rule file at <paramref name="path"/>.</summary>
    public static YaraRuleSet Load(string path)
    {
        // The same bytes are decoded for splitting and hashed for the fingerprint, so the hash
        // matches the file as stored.
        byte[] bytes = File.ReadAllBytes(path);
        string source = Encoding.UTF8.GetString(bytes);
        var clock = Stopwatch.StartNew();
        var failed = new List<YaraRuleFailure>();
        var stringOnly = new HashSet<string>(StringComparer.Ordinal);
        // Splitting happens before the compiler exists, so a malformed file costs no native
        // resources at this stage.
        var rules = SplitRules(source);

        if (YaraXNative.yrx_compiler_create(0, out nint compiler) != YrxResult.Success)
            throw new InvalidOperationException("YARA-X could not create a compiler: " + YaraXNative.LastError());
        nint handle;
        try
        {
            // Each rule is added as its own source, so module imports declared once at the top of
            // the file are repeated in front of every rule. For example, `import "pe"` is prefixed
            // to each rule's text.
            string imports = string.Concat(ImportLine().Matches(source).Select(m => m.Value + "\n"));
            // Rules are added in file order. Each source ends with a NUL byte because the native
            // call takes a terminated UTF-8 string.
            foreach (var (name, text) in rules)
            {
                // A failed add leaves the compiler as it was, so the rules after it still compile.
                if (YaraXNative.yrx_compiler_add_source(compiler, Encoding.UTF8.GetBytes(imports + text + "\0")) != YrxResult.Success)
                    failed.Add(new YaraRuleFailure(name, YaraXNative.LastError()));
                else if (IsStringOnly(text))
                    stringOnly.Add(name);
            }
            // Built once all rules are added. The compiler is destroyed in the `finally` whether
            // the build succeeds or an add throws.
            handle = YaraXNative.yrx_compiler_build(compiler);
        }
        finally
        {
            YaraXNative.yrx_compiler_destroy(compiler);
        }
        // A zero handle means the build failed as a whole, unlike a single rule's add failure.
        if (handle == 0)
            throw new InvalidOperationException("YARA-X could not build the rules: " + YaraXNative.LastError());

        var set = new YaraRuleSet(handle, SHA256.HashData(bytes), path)
        {
            Declared = rules.Count,
            Compiled = YaraXNative.yrx_rules_count(handle),
            Failed = failed,
            StringOnly = stringOnly,
        };
        // The catalog is read before `CompileTime` is taken, so the reported time includes the
        // metadata walk.
        set.Catalog = ReadCatalog(handle);
        set.CompileTime = clock.Elapsed;
        return set;
    }

    /// <summary>
    /// Visits each compiled rule through a native callback and keys it as `namespace:identifier`; a
    /// repeated key keeps the last rule seen. An empty author becomes "unknown". A missing or
    /// non-integer score becomes `YaraScanner.HighScore`. Every `reference` entry is kept in
    /// metadata order.
    /// </summary>
    private static Dictionary<string, YaraRuleInfo> ReadCatalog(nint handle)
    {
        var catalog = new Dictionary<string, YaraRuleInfo>(StringComparer.Ordinal);
        YaraXNative.RuleCallback onRule = (rule, _) =>
        {
            YaraXNative.yrx_rule_identifier(rule, out nint id, out nuint idLength);
            YaraXNative.yrx_rule_namespace(rule, out nint ns, out nuint nsLength);
            string identifier = YaraXNative.Utf8(id, idLength), space = YaraXNative.Utf8(ns, nsLength);
            var meta = new List<(string Key, string Value)>();
            YaraXNative.MetadataCallback onMeta = (m, _) => meta.Add(YaraXNative.ReadMetadata(m));
            YaraXNative.yrx_rule_iter_metadata(rule, onMeta, 0);
            // The native iteration holds only a function pointer, so the delegate must stay alive
            // until the call returns.
            GC.KeepAlive(onMeta);
            // A missing key yields the default tuple, whose `Value` is null, which is why the
            // fallback to "" is needed. When a key repeats, the first value wins.
            string Meta(string key) => meta.FirstOrDefault(m => m.Key == key).Value ?? "";
            string key = space + ":" + identifier;
            catalog[key] = new YaraRuleInfo(space, identifier,
                Meta("author") is { Length: > 0 } author ? author : "unknown",
                Meta("description"),
                int.TryParse(Meta("score"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int score)
                    ? score : YaraScanner.HighScore,
                key,
                meta.Where(m => m.Key == "reference").Select(m => m.Value).ToList(),
                Meta("license_url"));
        };
        YaraXNative.yrx_rules_iter(handle, onRule, 0);
        // Same reason as the metadata callback: `onRule` must outlive the native `yrx_rules_iter`
        // call.
        GC.KeepAlive(onRule);
        return catalog;
    }

    /// <summary>Splits a source into its rules (name and text), skipping comments and string literals
    /// when looking for the braces that close each rule.</summary>
    private static List<(string Name, string Text)> SplitRules(string source)
    {
        var rules = new List<(string, string)>();
        // Every rule header counts, including headers with `private` or `global` modifiers.
        foreach (Match start in RuleStart().Matches(source))
        {
            // A header that sits inside a comment or a string literal is not a rule.
            if (InCommentOrString(source, start.Index)) continue;
            // Brace counting starts at the first `{` after the header, and the rule ends where the
            // depth returns to zero.
            int depth = 0, i = source.IndexOf('{', start.Index);
            for (; i >= 0 && i < source.Length; i++)
            {
                char c = source[i];
                if (c == '"') i = SkipQuoted(source, i);
                else if (c == '/' && i + 1 < source.Length && source[i + 1] == '/') i = IndexOrEnd(source, "\n", i);
                else if (c == '/' && i + 1 < source.Length && source[i + 1] == '*') i = IndexOrEnd(source, "*/", i) + 1;
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0) break;
            }
            int end = i < 0 ? source.Length : Math.Min(source.Length, i + 1);
            rules.Add((start.Groups["name"].Value, source[start.Index..end]));
        }
        return rules;
    }

    /// <summary>
    /// Rescans from the start of the source, skipping strings and comments the same way
    /// `SplitRules` does. If a skip jumps to or past `at`, the position was inside one. Example: in
    /// `// rule x`, the `//` at 0 skips to the newline, which lies beyond the header, so the header
    /// is ignored.
    /// </summary>
    private static bool InCommentOrString(string source, int at)
    {
        for (int i = 0; i < at; i++)
        {
            char c = source[i];
            if (c == '"') i = SkipQuoted(source, i);
            else if (c == '/' && i + 1 < source.Length && source[i + 1] == '/') i = IndexOrEnd(source, "\n", i);
            else if (c == '/' && i + 1 < source.Length && source[i + 1] == '*') i = IndexOrEnd(source, "*/", i) + 1;
            if (i >= at) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the index of the closing quote, of a newline that ends an unterminated string, or
    /// the length of the string. A backslash skips the next character, so `\"` does not end the
    /// string.
    /// </summary>
    private static int SkipQuoted(string s, int i)
    {
        for (i++; i < s.Length && s[i] != '"' && s[i] != '\n'; i++)
            if (s[i] == '\\') i++;
        return i;
    }

    /// <summary>
    /// The search starts two characters on, past the opener itself. A missing closer yields the
    /// string's length, so the skip runs to the end.
    /// </summary>
    private static int IndexOrEnd(string s, string what, int from)
    {
        int found = s.IndexOf(what, from + 2, StringComparison.Ordinal);
        return found < 0 ? s.Length : found;
    }

    /// <summary>A rule whose strings are all text and whose condition only counts them.</summary>
    private static bool IsStringOnly(string rule)
    {
        // Every non-blank line of the strings section that is not a `//` comment must be a quoted
        // text string, optionally followed by modifier words. The condition must be `any`, `all`
        // or a count of `them` or of a parenthesised `$` list. Example: `$a = "x" nocase` with
        // `any of them` qualifies. A hex string such as `{ 4D 5A }` does not. A rule with no
        // strings section does not.
        var strings = StringsSection().Match(rule);
        var condition = ConditionSection().Match(rule);
        if (!strings.Success || !condition.Success) return false;
        var lines = strings.Groups[1].Value.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//"));
        return lines.All(l => TextString().IsMatch(l)) && CountCondition().IsMatch(condition.Groups[1].Value.Trim());
    }

    [GeneratedRegex(@"(?m)^\s*import\s+""[^""]*""")]
    private static partial Regex ImportLine();
    /// <summary>
    /// A rule header at line start, with any number of `private`/`global` modifiers; the name is
    /// captured as `name`.
    /// </summary>
    [GeneratedRegex(@"(?m)^\s*(?:(?:private|global)\s+)*rule\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)")]
    private static partial Regex RuleStart();
    [GeneratedRegex(@"(?s)\bstrings\s*:(.*?)\bcondition\s*:")]
    private static partial Regex StringsSection();
    /// <summary>
    /// Greedy up to the last `}` at the end of the rule text, so it takes the whole condition body.
    /// </summary>
    [GeneratedRegex(@"(?s)\bcondition\s*:(.*)}\s*$")]
    private static partial Regex ConditionSection();
    /// <summary>
    /// Accepts a string line like `$s1 = "abc\"d" ascii wide`: escaped quotes stay inside the
    /// literal, and only bare words may follow it.
    /// </summary>
    [GeneratedRegex(@"^\$\w*\s*=\s*""(?:[^""\\]|\\.)*""(\s+\w+)*$")]
    private static partial Regex TextString();
    /// <summary>
    /// Accepts `2 of ($a*, $b)` or `all of them`. Any other operator or expression makes the rule
    /// not string-only.
    /// </summary>
    [GeneratedRegex(@"^(any|all|\d+)\s+of\s+(them|\(\s*\$\w*\*?(\s*,\s*\$\w*\*?)*\s*\))$")]
    private static partial Regex CountCondition();

    public void Dispose()
    {
        // `Interlocked.Exchange` hands the nonzero handle to exactly one caller, so concurrent or
        // repeated calls destroy the rules at most once.
        nint handle = Interlocked.Exchange(ref _handle, 0);
        if (handle != 0) YaraXNative.yrx_rules_destroy(handle);
    }
}
