namespace GalvaLia.Response;

/// <summary>
/// What containment needs from a detection.
/// </summary>
/// <param name="IsDegraded">A synthetic self-probe detection.</param>
/// <param name="SubjectPath">The path the verdict was about. Null for
/// process-rooted incidents.</param>
public sealed record ContainmentRequest(
    int ProcessId,
    string ImagePath,
    string DetectionId,
    string RuleName,
    string RuleAuthor,
    string Severity,
    string? Reason,
    ResponseActor Actor,
    bool IsDegraded,
    string? SubjectPath);

/// <summary>
/// Pairs an existing suspension with what acting on it produced.
/// </summary>
public sealed record HeldAction(SuspensionEntry Entry, ContainmentResult Result);

/// <summary>
/// ClosedGone counts entries closed rather than acted on, so it is not included in Acted.
/// </summary>
public sealed record HeldActionReport(
    IReadOnlyList<HeldAction> Acted, int ClosedGone);

/// <summary>
/// Entry is optional, null unless the outcome concerns a suspension.
/// </summary>
public sealed record ContainmentResult(
    ContainmentOutcome Outcome, string Detail, SuspensionEntry? Entry = null);
