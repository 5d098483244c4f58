using System;
using System.Threading;
namespace GalvaLia.Detection.Llm;
#region ReasoningPhase

/// <summary>
/// Which part of an escalation is running right now.
/// </summary>
/// <remarks>
/// The escalation pass reports these as it goes so the operator sees "ingesting the card" instead of a
/// cycle that simply stops.
/// </remarks>
public enum ReasoningPhase
{
    /// <summary>Prefill: the forward pass over the card.</summary>
    Reading,

    /// <summary>Decode of the verdict.</summary>
    Generating,

    /// <summary>The pass finished. Carried so a sink never confuses "finished" with "stalled".</summary>
    Done,
}
#endregion ReasoningPhase

#region ReasoningTier

/// <summary>Which tier of the reasoner a report comes from.</summary>
public enum ReasoningTier
{
    /// <summary>The triage tier.</summary>
    Triage,

    /// <summary>The deep tier.</summary>
    Deep,
}
#endregion ReasoningTier

#region TriageAssessment

/// <summary>The triage assessment of a trace.</summary>
public enum TriageAssessment { LikelyBenign, Suspicious, LikelyMalicious }
#endregion TriageAssessment

#region IReasoningProgressSource

/// <summary>Something that reports progress while an escalation pass runs.</summary>
public interface IReasoningProgressSource
{
    /// <summary>Raised for each progress report.</summary>
    event Action<ReasoningProgress> Progress;
}
#endregion IReasoningProgressSource

#region ITriageReasoner

/// <summary>
/// Runs triage on an escalated card.
/// </summary>
public interface ITriageReasoner : IDisposable
{
    /// <summary>
    /// Whether a model is present to run escalations.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Runs one escalation to completion, in whichever configuration <see cref="IsAvailable"/> reports.
    /// </summary>
    /// <remarks>
    /// Returning a task lets a consumer watch the pass go by; a consumer that wants to find out what
    /// the pass did simply awaits it.
    /// </remarks>
    System.Threading.Tasks.Task<TriageOutcome> TriageAsync(string windowId, string card, CancellationToken cancellationToken);
}
#endregion ITriageReasoner

#region ReasoningProgress

/// <summary>
/// One progress report of an escalation pass: which tier and window, how far the prompt has been
/// read, how many tokens have been generated and the text so far.
/// </summary>
/// <param name="PromptRead">Prompt tokens read so far while reading; null once reading is over.</param>
/// <param name="ReadingTime">How long the prompt read took, once it is over.</param>
public sealed record ReasoningProgress(
    ReasoningTier Tier,
    ReasoningPhase Phase,
    string WindowId,
    int PromptTokens,
    int? PromptRead,
    int GeneratedTokens,
    TimeSpan Elapsed,
    TimeSpan? ReadingTime,
    string Text);
#endregion ReasoningProgress
