namespace GalvaLia.Detection.Yara;

/// <summary>The classified outcome of a memory scan, decisive before any YARA verdict is read.</summary>
public enum MemoryScanOutcome
{
    /// <summary>
    /// Only this outcome means the memory was examined to the end.
    /// </summary>
    Scanned,
    /// <summary>
    /// The scan ran but covered only part of the memory.
    /// </summary>
    Truncated,
    NotRunning,
    IdentityMismatch,
    AccessDenied,
}
