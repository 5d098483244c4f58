using GalvaLia.Detection.Reasoning;
using GalvaLia.Reasoning.Schema;

namespace GalvaLia.Detection.Llm;

/// <summary>The deep tier: explains one window with the local model.</summary>
public interface ILlmReasoner
{
    /// <summary>Whether a model is loaded to explain with.</summary>
    bool IsAvailable { get; }

    /// <summary>The most prompt tokens one explanation may read; a larger window is cut to fit.</summary>
    int PromptTokenBudget { get; }

    /// <summary>How many prompt tokens explaining this window would read, after cutting it to the budget.</summary>
    int ExpectedPromptTokens(ReasoningWindow window);

    /// <summary>Explains a window; the events of <paramref name="matchedSequences"/> are kept first when it is cut.</summary>
    Task<Explanation> ExplainAsync(ReasoningWindow window, IReadOnlySet<long> matchedSequences, CancellationToken cancellationToken);
}

/// <summary>
/// One generation: the parsed answer, how long it took, and how much of the window the bounded
/// prompt showed (events and matched events shown of the total).
/// </summary>
public sealed record Explanation(
    VerdictParseResult Result,
    string Completion,
    TimeSpan Elapsed,
    int PromptTokens,
    int EventsShown,
    int EventsTotal,
    int MatchedShown,
    int MatchedTotal);

/// <summary>A window's terminal outcome from the <see cref="ReasoningCore"/>.</summary>
public sealed record ExplainedWindow(
    ReasoningCandidate Candidate,
    ExplanationOutcome Outcome,
    ReasoningVerdict? Verdict,
    string? Detail,
    TimeSpan? Elapsed,
    int PromptTokens,
    int EventsShown,
    int EventsTotal,
    int MatchedShown,
    int MatchedTotal)
{
    /// <summary>Seconds the generation ran; 0 when no inference ran.</summary>
    public double InferenceSeconds => Elapsed?.TotalSeconds ?? 0;
}
