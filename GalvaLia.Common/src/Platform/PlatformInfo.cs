namespace GalvaLia.Common.Platform;

/// <summary>
/// What host this agent is running on, richer than <c>RuntimeInformation.OSDescription</c>.
/// </summary>
public sealed record PlatformInfo(
    WindowsRelease Release,
    Version OsVersion,
    string DisplayName,
    bool IsServerSku);
