/*
 * Carries one request's outcome, entry, detail text and optional holding process id.
 */
namespace GalvaLia.Response;

/// <summary>The outcome of one request.</summary>
public sealed record QuarantineResult(
    QuarantineOutcome Outcome,
    QuarantineEntry? Entry,
    string Detail,
    int? HoldingProcessId = null)
{
    /// <summary>
    /// True only when the outcome is Quarantined and an entry is present.
    /// </summary>
    public bool Succeeded => Outcome == QuarantineOutcome.Quarantined && Entry is not null;
}
