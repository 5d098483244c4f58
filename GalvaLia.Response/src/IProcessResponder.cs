namespace GalvaLia.Response;

/// <summary>
/// The primitives the product has for taking control of a process, separated from the decision
/// of when to use them.
///
/// The default option for a detection is a temporary suspension, because it stops execution
/// while keeping the file intact for analysis. Termination is available, but it is offered
/// separately rather than being the single fixed disposition — an operator may need the process
/// to keep running while its details are reviewed.
///
/// This exists as a seam rather than calling into the OS directly because everything above it —
/// who is eligible, what is recorded, what the operator is shown — is decided here, and needs
/// to be exercised without a live system to act on.
/// </summary>
public interface IProcessResponder
{
    /// <summary>Suspends every thread of the process.</summary>
    bool Suspend(int processId, out string detail);

    /// <summary>Resumes a suspended process.</summary>
    bool Resume(int processId, out string detail);

    /// <summary>
    /// Ends the process. This cannot be undone the way Suspend can, which is why it is a separate
    /// call. On failure, detail says why.
    /// </summary>
    bool Terminate(int processId, out string detail);
}
