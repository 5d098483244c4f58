namespace GalvaLia.Detection.Yara;

/// <summary>Why a scan branch ended without examining its target.</summary>
public enum YaraUnexaminedReason
{
    /// <summary>
    /// Each of these means the target was never examined, so a missing match is not a clean result.
    /// </summary>
    Unreadable,
    TooLarge,
    TimedOut,
    ScanError,
}
