using System;
using System.Collections.Concurrent;

namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// A file that could not be scanned, with why, how many times we have tried, and when we last tried.
/// <paramref name="Holder"/> is what the lock analysis found about who has it held; null when the diagnosis
/// did not run.
/// </summary>
public sealed record UnknownFile(string Path, string Reason, int Attempts, DateTimeOffset LastTried,
    HolderVerdict? Holder = null)
{
    /// <summary>Held by a system process.</summary>
    public bool HeldByWindows => Holder is HolderVerdict.HeldByWindows;
    /// <summary>
    /// Held by a process Windows reports as protected — a signed PPL application. Distinct from
    /// <see cref="HeldByWindows"/>.
    /// </summary>
    public bool HeldBySignedApplication => Holder is HolderVerdict.HeldBySignedApplication;
    /// <summary>
    /// True when the holder is <see cref="HeldByWindows"/> or <see cref="HeldBySignedApplication"/>: an explained
    /// gap that is not counted as needing attention. NOT the same as "not retryable":
    /// <see cref="UnknownFiles.DueForRetry"/> goes by <see cref="LastTried"/> and the back-off alone.
    /// </summary>
    public bool Accepted => HeldByWindows || HeldBySignedApplication;
}
