namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// What the shared-read open produced for a file.
/// </summary>
public enum OpenOutcome
{
    /// <summary>A stream is available.</summary>
    Opened,
    /// <summary>The file is not there — removed between the event and the look, or never was.</summary>
    Absent,
    /// <summary>The file could not be shared-read even though it exists. This does not by itself imply any holder.</summary>
    Unreadable,
}
