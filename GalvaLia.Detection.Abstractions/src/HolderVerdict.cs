namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// What we know about who holds a file the current user cannot open.
/// </summary>
public enum HolderVerdict
{
    /// <summary>Not asked, or was not able to find out.</summary>
    Unknown,
    /// <summary>Asked; nothing holds it.</summary>
    NotHeld,
    /// <summary>Held, but by a system process.</summary>
    HeldByWindows,
    /// <summary>Held, and by something that is not us and not Windows. Still unresolved, and the interesting case.</summary>
    HeldByOther,

    /// <summary>
    /// Held, but by a process Windows reports as protected: a signed Protected Process Light application. The file
    /// remains retryable — it stays on <see cref="UnknownFiles"/> and <c>DueForRetry</c> picks it up. A consumer may
    /// down-rank this because it is distinct from <see cref="HeldByWindows"/>; the library does not suppress it.
    /// </summary>
    HeldBySignedApplication,
}
