namespace GalvaLia.Detection.Yara;

/// <summary>
/// Operator tunables for the Yara scanning pipeline.
///
/// 1. <c>MaxFileBytes = 64 MB</c>. Size cap for scanning a file in-process.
///
/// 2. <c>ScanTimeout = 30 s</c>. Hard cap on any single YARA scan.
/// </summary>
public sealed record YaraOptions
{
    /// <summary>
    /// File-size cap for in-process scanning. Default 64 MB.
    /// </summary>
    public long MaxFileBytes { get; init; } = 64L * 1024 * 1024;

    /// <summary>
    /// Hard wall-clock cap on any single YARA scan. Default 30 s.
    /// </summary>
    public TimeSpan ScanTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Paths excluded from scanning. Empty by default.
    /// </summary>
    public IReadOnlyList<string> ExcludedPaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Directory event logs are written to. Default
    /// <c>%SystemRoot%\System32\winevt\Logs\</c>.
    /// </summary>
    public string EventLogFolder { get; init; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System), "winevt", "Logs");
}
