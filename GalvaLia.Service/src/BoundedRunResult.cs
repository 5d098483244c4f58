/*
 * Immutable value record holding a bounded run's outcome, exit code, elapsed time, detail.
 */
namespace GalvaLia.Service;

public sealed record BoundedRunResult(
    BoundedRunOutcome Outcome,
    int ExitCode,
    TimeSpan Elapsed,
    string Detail);
