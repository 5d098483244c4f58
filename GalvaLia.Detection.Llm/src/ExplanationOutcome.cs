using GalvaLia.Detection.Abstractions;
using Microsoft.Extensions.Logging;
using GalvaLia.Reasoning;
namespace GalvaLia.Detection.Llm;

/// <summary>How an escalation came out. Reported per escalation; the aggregate is tallied downstream.</summary>
public enum ExplanationOutcome
{
    /// <summary>A verdict was produced and fed back.</summary>
    Explained,

    /// <summary>The model's completion did not parse.</summary>
    ContractBroken,

    /// <summary>The model was unreachable, or the pass failed for some other reason.</summary>
    Failed,

    /// <summary>Nothing crossed the threshold this cycle, so the model never saw it.</summary>
    NotEscalated,

    /// <summary>No model was present at all. Never collapsed into "the model said benign".</summary>
    ModelUnavailable,

    /// <summary>
    /// Abandoned rather than queued deeper, and counted rather than hidden so the event is visible.
    /// </summary>
    DroppedUnderLoad,
}
