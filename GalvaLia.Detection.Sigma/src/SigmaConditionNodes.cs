namespace GalvaLia.Detection.Sigma;

/// <summary>
/// Immutable AST nodes for the Sigma condition grammar defined under
/// <c>sigmahq.io/docs/basics/conditions</c>. Records model identifier, boolean,
/// and quantified-pattern leaves so the parser can produce a single canonical
/// tree shape that the evaluator walks without per-node runtime type checks.
/// Thread safety: every node is fully immutable after construction. Allocation
/// behaviour: nodes are heap immutable instances; the parser builds a single
/// tree per condition and discards the parse state when it returns.
/// </summary>
public abstract record ConditionNode
{
    /// <summary>
    /// Walks the subtree rooted at this node and returns true when the supplied
    /// per-selection predicate reports a match suitable for evaluating the
    /// surrounding boolean expression. Implementations recurse to combine
    /// child results via the canonical and/or/not boolean operators.
    /// </summary>
    /// <param name="selectionMatched">Per-selection predicate the matcher threads through the evaluation.</param>
    /// <returns>True when the boolean expression evaluates to true; false otherwise.</returns>
    public abstract bool Evaluate(Func<string, bool> selectionMatched);

    /// <summary>
    /// Returns the full list of named-group references the node depends on. The
    /// quantified-pattern parser uses this to expand "1 of selection*" and
    /// "1 of them" against the set of named-group names defined in the parent
    /// detection block. Empty leaves return empty enumerables.
    /// </summary>
    /// <param name="allSelections">The detection block's complete named-group set.</param>
    /// <returns>The selections referenced (transitively) from this node.</returns>
    public abstract IEnumerable<string> ReferencedSelections(IReadOnlyCollection<string> allSelections);

    /// <summary>
    /// Returns true when there is at least one set of unmatched selections in
    /// <paramref name="deadSelections"/> that would cause the surrounding
    /// boolean expression to evaluate to true. <c>SigmaCondition.Matches</c>
    /// short-circuits on those selection sets so false-positive matches against
    /// events that do not satisfy any non-quantified combination are not
    /// reported.
    /// </summary>
    /// <param name="allSelections">The detection block's complete named-group set.</param>
    /// <param name="deadSelections">Set of named groups that did not match the current event.</param>
    /// <returns>True when at least one combination of still-possible matches exists.</returns>
    public abstract bool CanStillMatch(IReadOnlyCollection<string> allSelections, IReadOnlySet<string> deadSelections);
}

/// <summary>
/// Leaf node referencing a selection by name. <c>Evaluate</c> reads the
/// per-selection predicate at the name to determine whether the matcher treats
/// the rule's selection as satisfied for the current event — the building
/// block the recursive-descent walk through the tree composes into the rest
/// of a Sigma condition string. Thread safety: <c>Name</c> is an init-only
/// property the parser sets before the node is shared. Allocation behaviour:
/// one record per identifier occurrence in the parsed condition.
/// </summary>
/// <param name="Name">The selection name as it appears in the rule's detection block.</param>
public sealed record IdentifierNode(string Name) : ConditionNode
{
    /// <inheritdoc />
    public override bool Evaluate(Func<string, bool> selectionMatched)
    {
        // Names the predicate does not recognise get whatever result the predicate returns for
        // them.
        return selectionMatched(Name);
    }

    /// <inheritdoc />
    public override IEnumerable<string> ReferencedSelections(IReadOnlyCollection<string> allSelections)
    {
        return [Name];
    }

    /// <inheritdoc />
    public override bool CanStillMatch(IReadOnlyCollection<string> allSelections, IReadOnlySet<string> deadSelections)
    {
        // A selection already known not to match rules out this leaf, while an unknown name stays
        // possible.
        return !deadSelections.Contains(Name);
    }
}

/// <summary>
/// Boolean AND node — both operands must match for the combined expression to
/// be true. The parser builds left-recursive shapes when the source condition
/// chains multiple AND clauses (matching the SigmaHQ behaviourally-equivalent
/// nested binary-tree convention). Thread safety: child references are
/// init-only. Allocation behaviour: one record per AND in the parsed tree.
/// </summary>
/// <param name="Left">Subtree on the left side of the operator.</param>
/// <param name="Right">Subtree on the right side of the operator.</param>
public sealed record AndNode(ConditionNode Left, ConditionNode Right) : ConditionNode
{
    /// <inheritdoc />
    public override bool Evaluate(Func<string, bool> selectionMatched)
    {
        // && short-circuits, so the right subtree's predicate calls are skipped when the left side
        // is false. The predicate must not rely on being called for every selection.
        return Left.Evaluate(selectionMatched) && Right.Evaluate(selectionMatched);
    }

    /// <inheritdoc />
    public override IEnumerable<string> ReferencedSelections(IReadOnlyCollection<string> allSelections)
    {
        // Concat keeps duplicates and is lazy, so a name used on both sides appears twice and the
        // subtrees are walked when enumerated.
        return Left.ReferencedSelections(allSelections).Concat(Right.ReferencedSelections(allSelections));
    }

    /// <inheritdoc />
    public override bool CanStillMatch(IReadOnlyCollection<string> allSelections, IReadOnlySet<string> deadSelections)
    {
        // Both operands must stay reachable for the conjunction to be possible.
        return Left.CanStillMatch(allSelections, deadSelections) && Right.CanStillMatch(allSelections, deadSelections);
    }
}

/// <summary>
/// Boolean OR node — at least one operand must match for the combined
/// expression to be true. Shares the same nested binary-tree construction as
/// <see cref="AndNode"/>. Thread safety: child references are init-only.
/// Allocation behaviour: one record per OR in the parsed tree.
/// </summary>
/// <param name="Left">Subtree on the left side of the operator.</param>
/// <param name="Right">Subtree on the right side of the operator.</param>
public sealed record OrNode(ConditionNode Left, ConditionNode Right) : ConditionNode
{
    /// <inheritdoc />
    public override bool Evaluate(Func<string, bool> selectionMatched)
    {
        // || short-circuits, so the right subtree is not evaluated once the left side matches.
        return Left.Evaluate(selectionMatched) || Right.Evaluate(selectionMatched);
    }

    /// <inheritdoc />
    public override IEnumerable<string> ReferencedSelections(IReadOnlyCollection<string> allSelections)
    {
        return Left.ReferencedSelections(allSelections).Concat(Right.ReferencedSelections(allSelections));
    }

    /// <inheritdoc />
    public override bool CanStillMatch(IReadOnlyCollection<string> allSelections, IReadOnlySet<string> deadSelections)
    {
        // One reachable operand is enough to keep the disjunction possible.
        return Left.CanStillMatch(allSelections, deadSelections) || Right.CanStillMatch(allSelections, deadSelections);
    }
}

/// <summary>
/// Boolean NOT node — inverts the truth value of its operand. The grammar
/// produces NOT only from explicit <c>not</c> tokens in the source string, so
/// the parser owns the responsibility for producing the canonical inverse form
/// callers expect. Thread safety: operand is init-only. Allocation behaviour:
/// one record per NOT in the parsed tree.
/// </summary>
/// <param name="Operand">Node whose truth value the NOT inverts.</param>
public sealed record NotNode(ConditionNode Operand) : ConditionNode
{
    /// <inheritdoc />
    public override bool Evaluate(Func<string, bool> selectionMatched)
    {
        // The inversion also applies to the result of a quantified child, so "not 1 of x*" is true
        // when no candidate matched.
        return !Operand.Evaluate(selectionMatched);
    }

    /// <inheritdoc />
    public override IEnumerable<string> ReferencedSelections(IReadOnlyCollection<string> allSelections)
    {
        // Selections under a NOT are still reported as referenced even though matching them makes
        // the node false.
        return Operand.ReferencedSelections(allSelections);
    }

    /// <inheritdoc />
    public override bool CanStillMatch(IReadOnlyCollection<string> allSelections, IReadOnlySet<string> deadSelections)
    {
        // NOT can evaluate to true even when no selection matched, so a NOT
        // node always reports that it can still match.
        return true;
    }
}

/// <summary>
/// Quantified-pattern node — the <c>1 of</c>, <c>N of</c>, and <c>all of</c>
/// expressions over a name pattern that the Sigma grammar supports. The pattern
/// is either <c>them</c> (every named group in the detection block) or a
/// <c>namePrefix*</c> wildcard that resolves against the detection block's
/// named-group set. The node matches when at least <c>Count</c> of the resolved
/// candidates match, or every candidate when <c>RequireAll</c> is set. Thread
/// safety: patterns and counts are init-only properties populated by the parser.
/// Allocation behaviour: one record per quantified expression in the parsed tree
/// plus the resolved candidate string list.
/// </summary>
/// <param name="Pattern">The selection pattern, either <c>them</c> or a <c>prefix*</c> wildcard.</param>
/// <param name="RequireAll">True when the quantifier is <c>all</c>; otherwise a count over the resolved candidates.</param>
/// <param name="Count">Numeric quantifier when <paramref name="RequireAll"/> is false.</param>
public sealed record QuantifiedNode(string Pattern, bool RequireAll, int Count) : ConditionNode
{
    /// <summary>
    /// Candidate selections the pattern resolves to against the detection
    /// block's named-group set. Empty when the pattern matches no group.
    /// </summary>
    public required IReadOnlyList<string> Candidates { get; init; }

    /// <inheritdoc />
    public override bool Evaluate(Func<string, bool> selectionMatched)
    {
        // An empty candidate list makes "all of" vacuously true and any "N of" false, for example
        // "1 of filter*" when no group starts with filter.
        if (Candidates.Count == 0)
        {
            return RequireAll;
        }
        int matchedCount = 0;
        foreach (string candidate in Candidates)
        {
            if (selectionMatched(candidate))
            {
                matchedCount++;
                // This exits as soon as the tally reaches Count. With candidates [a, b, c], Count
                // 2 and a, b matched, it returns after b and never queries c.
                if (!RequireAll && matchedCount >= Count)
                {
                    return true;
                }
                // This skips the RequireAll check below, so a matched candidate never ends an "all
                // of" loop.
                continue;
            }
            // For "all of", the first unmatched candidate decides the result, and later candidates
            // are not queried.
            if (RequireAll)
            {
                return false;
            }
        }
        // An "all of" walk reaches this line only when every candidate matched. An "N of" walk
        // compares the final tally, for example 1 match against Count 2 gives false.
        return !RequireAll ? matchedCount >= Count : true;
    }

    /// <inheritdoc />
    public override IEnumerable<string> ReferencedSelections(IReadOnlyCollection<string> allSelections)
    {
        // The pattern was resolved when the node was built, so allSelections is not consulted and
        // the resolved names are returned rather than the pattern.
        return Candidates;
    }

    /// <inheritdoc />
    public override bool CanStillMatch(IReadOnlyCollection<string> allSelections, IReadOnlySet<string> deadSelections)
    {
        if (Candidates.Count == 0)
        {
            // This mirrors the empty-list rule in Evaluate, so the early check never rejects a
            // node that would evaluate to true.
            return RequireAll;
        }
        // Duplicate names in Candidates are counted once per occurrence. With candidates [a, b, c]
        // and dead set {b}, surviving is 2.
        int surviving = Candidates.Count(c => !deadSelections.Contains(c));
        // Continuing that example, Count 2 still gives true, while RequireAll gives false because
        // 2 differs from 3.
        return RequireAll ? surviving == Candidates.Count : surviving >= Count;
    }
}
