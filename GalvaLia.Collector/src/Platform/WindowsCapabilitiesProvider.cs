/*
 * Works out once, at construction, which Windows release and edition the host runs and whether the
 * process is elevated. The constructor asks RtlGetVersion for the version and falls back to
 * Environment.OSVersion when that call fails. It then classifies the release, builds the
 * PlatformInfo that the capability properties read, and checks administrator membership; nothing
 * is read again later.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using GalvaLia.Common.Platform;

namespace GalvaLia.Collector.Platform;

/// <summary>
/// What this Windows host offers, read once: the release and server SKU (RtlGetVersion), whether
/// the process is elevated, and what follows from the release.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsCapabilitiesProvider : IPlatformCapabilities
{
    public WindowsCapabilitiesProvider()
    {
        // Size is set to the marshalled struct size before the call, since RtlGetVersion reads it
        // to know which layout it is filling.
        var info = new OsVersionInfoEx { Size = (uint)Marshal.SizeOf<OsVersionInfoEx>() };
        var version = RtlGetVersion(ref info) == 0
            ? new Version((int)info.Major, (int)info.Minor, (int)info.Build)
            : Environment.OSVersion.Version;
        // A ProductType of 0, which the zero-initialized struct holds if nothing filled it, counts
        // as workstation, not server.
        bool server = info.ProductType != WorkstationProductType && info.ProductType != 0;
        var release = Classify(version, server);
        string name = release == WindowsRelease.Unknown ? "Windows" : ReleaseName(release);
        // Example: a workstation at 10.0.22631 classifies as Windows11 and gets the name "Windows
        // 11 (10.0.22631)".
        Platform = new PlatformInfo(release, version, $"{name} ({version})", server);

        using var identity = WindowsIdentity.GetCurrent();
        IsElevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public PlatformInfo Platform { get; }

    /// <summary>
    /// True for every classified release; a version below 10, or a server build below the 2019
    /// threshold, gives Unknown and so false.
    /// </summary>
    public bool HasFullEtwProviderSet => Platform.Release != WindowsRelease.Unknown;

    /// <summary>Script Block Logging in the Microsoft-Windows-PowerShell channel: Windows 10 / Server 2016 on.</summary>
    public bool SupportsModernPowerShellLogging => Platform.OsVersion.Major >= 10;

    public Scope DpapiScope => Scope.LocalMachine;

    public bool IsElevated { get; }

    /// <summary>
    /// Example: a server at build 14393 falls through every arm to Unknown, while a workstation at
    /// any major-10 build is at least Windows10.
    /// </summary>
    private static WindowsRelease Classify(Version v, bool server)
    {
        if (v.Major < 10) return WindowsRelease.Unknown;
        if (!server) return v.Build >= 22000 ? WindowsRelease.Windows11 : WindowsRelease.Windows10;
        return v.Build switch
        {
            >= 26100 => WindowsRelease.WindowsServer2025,
            >= 20348 => WindowsRelease.WindowsServer2022,
            >= 17763 => WindowsRelease.WindowsServer2019,
            _ => WindowsRelease.Unknown,
        };
    }

    private static string ReleaseName(WindowsRelease release) => release switch
    {
        WindowsRelease.Windows10 => "Windows 10",
        WindowsRelease.Windows11 => "Windows 11",
        WindowsRelease.WindowsServer2019 => "Windows Server 2019",
        WindowsRelease.WindowsServer2022 => "Windows Server 2022",
        WindowsRelease.WindowsServer2025 => "Windows Server 2025",
        _ => "Windows",
    };

    private const byte WorkstationProductType = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OsVersionInfoEx
    {
        public uint Size, Major, Minor, Build, PlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string CsdVersion;
        public ushort ServicePackMajor, ServicePackMinor, SuiteMask;
        public byte ProductType, Reserved;
    }

    [DllImport("ntdll.dll")]
    private static extern int RtlGetVersion(ref OsVersionInfoEx info);
}
