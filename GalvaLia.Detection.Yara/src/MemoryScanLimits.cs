namespace GalvaLia.Detection.Yara;

/// <summary>Budget for one memory scan, so a huge process cannot wedge the host.</summary>
public sealed record MemoryScanLimits
{
    /// <summary>
    /// Defaults work out to 256 MiB total, 64 MiB per region and 20 seconds per scan.
    /// </summary>
    public long MaxBytes { get; init; } = 256L * 1024 * 1024;
    public int MaxRegionBytes { get; init; } = 64 * 1024 * 1024;
    public TimeSpan MaxDuration { get; init; } = TimeSpan.FromSeconds(20);
}
