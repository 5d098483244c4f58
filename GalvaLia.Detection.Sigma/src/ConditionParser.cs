/*
 * Turns a Sigma condition string into a ConditionNode tree by recursive descent. Parse tokenises
 * the text, then calls ParseOr, which descends through ParseAnd, ParseNot and ParsePrimary; all of
 * them consume tokens by advancing the shared _position. Quantifiers such as "1 of sel*" or "all
 * of them" are resolved during parsing into a sorted list of matching selection names. Any token
 * left over after the top-level expression is an error.
 */
using System.Globalization;

namespace GalvaLia.Detection.Sigma;

/// <summary>The Sigma condition expression parser.</summary>
public sealed class ConditionParser
{
    /// <summary>Parses one Sigma condition into its tree.</summary>
    /// <param name="condition">The condition text, e.g. <c>selection and not filter</c>.</param>
    /// <param name="selectionNames">The names of the detection's selections, for <c>of</c> quantifiers.</param>
    public static ConditionNode Parse(string condition, IReadOnlyCollection<string> selectionNames)
    {
        ArgumentNullException.ThrowIfNull(condition);
        ArgumentNullException.ThrowIfNull(selectionNames);
        if (string.IsNullOrWhiteSpace(condition)) throw new SigmaConditionException("condition is empty");

        ConditionParser parser = new(Tokenise(condition), selectionNames);
        ConditionNode node = parser.ParseOr();
        // Catches input that parses as a complete expression but has more after it, e.g. "a b"
        // yields identifier a and leaves b unconsumed.
        if (parser._position < parser._tokens.Count)
            throw new SigmaConditionException(
                $"unexpected token '{parser._tokens[parser._position]}' at position {parser._position} in condition '{condition}'");
        return node;
    }

    /// <summary>Splits the condition into tokens; identifiers may contain <c>*</c> and <c>_</c>.</summary>
    private static List<string> Tokenise(string condition)
    {
        List<string> tokens = [];
        int index = 0;
        while (index < condition.Length)
        {
            char current = condition[index];
            if (char.IsWhiteSpace(current))
            {
                index++;
                continue;
            }
            if (current == '(' || current == ')')
            {
                tokens.Add(current.ToString());
                index++;
                continue;
            }
            // A run of letters, digits, '*' and '_' becomes one token, so "sel_*" stays whole;
            // keywords such as "and" are plain word tokens here and are only recognised by the
            // parser.
            if (char.IsLetterOrDigit(current) || current is '*' or '_')
            {
                int start = index;
                while (index < condition.Length &&
                       (char.IsLetterOrDigit(condition[index]) || condition[index] is '*' or '_'))
                    index++;
                tokens.Add(condition[start..index]);
                continue;
            }
            // Any other character, such as '|' or '=', rejects the whole condition.
            throw new SigmaConditionException($"unexpected character '{current}' at position {index} in condition '{condition}'");
        }
        return tokens;
    }

    private readonly IReadOnlyList<string> _tokens;
    private readonly IReadOnlyCollection<string> _selectionNames;
    private int _position;

    private ConditionParser(IReadOnlyList<string> tokens, IReadOnlyCollection<string> selectionNames)
    {
        _tokens = tokens;
        _selectionNames = selectionNames;
    }

    private string? Peek() => _position < _tokens.Count ? _tokens[_position] : null;

    private bool PeekIs(string keyword) => Peek() is { } token && token.Equals(keyword, StringComparison.OrdinalIgnoreCase);

    private string Next()
    {
        if (_position >= _tokens.Count) throw new SigmaConditionException("unexpected end of condition");
        return _tokens[_position++];
    }

    // or < and < not < parenthesised < identifier | 1 of them.
    private ConditionNode ParseOr()
    {
        // Each level calls the next-tighter one, so "a or b and c" builds Or(a, And(b, c)), and
        // repeated operators fold left: "a or b or c" is Or(Or(a, b), c).
        ConditionNode node = ParseAnd();
        while (PeekIs("or"))
        {
            _position++;
            node = new OrNode(node, ParseAnd());
        }
        return node;
    }

    private ConditionNode ParseAnd()
    {
        ConditionNode node = ParseNot();
        while (PeekIs("and"))
        {
            _position++;
            node = new AndNode(node, ParseNot());
        }
        return node;
    }

    private ConditionNode ParseNot()
    {
        if (PeekIs("not"))
        {
            _position++;
            // Recursing into ParseNot rather than ParsePrimary lets "not not a" nest, while "not a
            // and b" still binds as And(Not(a), b).
            return new NotNode(ParseNot());
        }
        return ParsePrimary();
    }

    private ConditionNode ParsePrimary()
    {
        if (PeekIs("("))
        {
            _position++;
            ConditionNode inner = ParseOr();
            // Only a ')' closes the group; end of input or another token here throws.
            if (!PeekIs(")")) throw new SigmaConditionException("missing closing parenthesis in condition");
            _position++;
            return inner;
        }

        string token = Next();
        // "1" and "all" are quantifier words; any other integer, e.g. "3", counts through
        // TryParse. A number not followed by "of" falls through and becomes an identifier.
        bool quantifierWord = token.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                              token.Equals("all", StringComparison.OrdinalIgnoreCase);
        bool quantifierCount = int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count);
        if (quantifierWord || quantifierCount)
        {
            if (PeekIs("of"))
            {
                _position++;
                string pattern = Next();
                bool requireAll = token.Equals("all", StringComparison.OrdinalIgnoreCase);
                return BuildQuantified(pattern, requireAll, requireAll ? 0 : count);
            }
        }

        // Only ')' can still arrive here, as in "a and )", because a leading '(' was taken above.
        if (token is "(" or ")")
            throw new SigmaConditionException("unexpected '" + token + "' in condition");
        return new IdentifierNode(token);
    }

    private QuantifiedNode BuildQuantified(string pattern, bool requireAll, int count)
    {
        // "them" takes every selection; any other pattern keeps only the names it
        // wildcard-matches.
        List<string> candidates = pattern.Equals("them", StringComparison.OrdinalIgnoreCase)
            ? _selectionNames.ToList()
            : _selectionNames.Where(name => SigmaModifiers.WildcardMatch(name, pattern)).ToList();
        // Ordinal sorting gives the candidates a fixed order, whatever order the selection names
        // came in.
        candidates.Sort(StringComparer.Ordinal);
        // Math.Max raises a count of 0 to 1, so "all" (passed as 0) and "0 of x" both end up with
        // a count of 1.
        return new QuantifiedNode(pattern, requireAll, Math.Max(count, 1)) { Candidates = candidates };
    }
}
