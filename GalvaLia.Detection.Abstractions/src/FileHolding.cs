namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// Says what holds a file: the verdict on the holder and the holders found.
/// </summary>
public sealed record FileHolding(
    HolderVerdict Verdict,
    // The holders found for the file; may be null when there is nothing to name.
    string? Holders);
