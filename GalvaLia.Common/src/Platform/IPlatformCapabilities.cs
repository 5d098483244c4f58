namespace GalvaLia.Common.Platform;

using System.Text.Json.Serialization;

/// <summary>
/// Whether the running service matches the binary on disk.
/// </summary>
public enum BinaryFreshness
{
    /// <summary>
    /// Freshness could not be determined.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// The service is not currently running.
    /// </summary>
    NotRunning = 1,

    /// <summary>
    /// The running service matches the current build.
    /// </summary>
    Current = 2,

    /// <summary>
    /// A newer build is present than the one loaded by the running service.
    /// </summary>
    Stale = 3,

    /// <summary>
    /// The running service is a different binary.
    /// </summary>
    DifferentBinary = 4,
}

/// <summary>
/// Exposes what the current host supports, so callers can branch on platform facts without querying
/// them directly.
/// </summary>
public interface IPlatformCapabilities
{
    PlatformInfo Platform { get; }

    bool HasFullEtwProviderSet { get; }

    bool SupportsModernPowerShellLogging { get; }

    Scope DpapiScope { get; }

    bool IsElevated { get; }
}

/// <summary>
/// Stored numbers depend on these explicit values, so keep them fixed.
/// </summary>
public enum Scope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

/// <summary>
/// Serialized as the lowercase names below, so renaming a member leaves the JSON unchanged, but
/// changing a name string alters the wire format.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SignatureState>))]
public enum SignatureState
{
    [JsonStringEnumMemberName("unknown")]
    Unknown = 0,

    /// <summary>
    /// Both names round-trip, so they must stay distinct.
    /// </summary>
    [JsonStringEnumMemberName("signed")]
    ValidlySigned = 1,

    [JsonStringEnumMemberName("unsigned")]
    NotValidlySigned = 2,
}

/// <summary>
/// Values are explicit and not consecutive, so code must not assume a contiguous range or use them
/// as array indexes.
/// </summary>
public enum WindowsRelease
{
    Unknown = 0,
    Windows10 = 10,
    Windows11 = 11,
    WindowsServer2019 = 19,
    WindowsServer2022 = 22,
    WindowsServer2025 = 25,
}
