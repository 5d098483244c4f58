namespace GalvaLia.Response;

/// <summary>
/// The tally the Response section reports.
///
/// <para><see cref="IsConserved"/> holds when every attempt is counted under exactly
/// one outcome.</para>
/// </summary>
public sealed record QuarantineStats(
    long Attempted,
    long Quarantined,
    long AlreadyGone,
    long Locked,
    long AccessDenied,
    long Failed,
    long Refused = 0)
{
    /// <summary>
    /// Any attempt left uncounted, or counted twice, breaks this equality; for example 10 attempted
    /// against 7+1+1+0+0+0 gives false.
    /// </summary>
    public bool IsConserved
        => Attempted == Quarantined + AlreadyGone + Locked + AccessDenied + Failed + Refused;

    /// <summary>
    /// Every counter and the conservation check appear in one line, so an unbalanced tally shows in
    /// the report.
    /// </summary>
    public override string ToString()
        => $"attempted={Attempted} quarantined={Quarantined} already_gone={AlreadyGone} " +
           $"locked={Locked} access_denied={AccessDenied} failed={Failed} refused={Refused} " +
           $"conserved={IsConserved}";
}

/// <summary>
/// A request to quarantine one item.
///
/// <para><see cref="SubjectPath"/> is the request that was named; it may differ from
/// <see cref="Path"/>.</para>
/// </summary>
public sealed record QuarantineRequest(
    string Path,
    string DetectionId = "",
    string RuleName = "",
    string RuleAuthor = "",
    string Severity = "",
    string Reason = "",
    ResponseActor Actor = ResponseActor.Product,
    int? HoldingProcessId = null,
    bool IsDegraded = false,
    string SubjectPath = "");
