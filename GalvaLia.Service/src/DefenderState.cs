using System.Runtime.Versioning;
using GalvaLia.Common.Guard;

namespace GalvaLia.Service;

/// <summary>
/// Whether Microsoft Defender's service (WinDefend) is on this machine and running, as the Service
/// Control Manager reports it. Read-only.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DefenderState
{
    public const string ServiceName = "WinDefend";

    /// <summary>The presence, and the raw reading it was judged from.</summary>
    public static (DefenderPresence Presence, string Raw) Check() => Judge(ServiceManager.Read(ServiceName));

    public static (DefenderPresence Presence, string Raw) Judge(ServiceReading reading)
    {
        ArgumentNullException.ThrowIfNull(reading);
        var raw = $"{ServiceName} service: {reading.State}" +
                  (reading.ProcessId != 0 ? $", pid {reading.ProcessId}" : "") +
                  (reading.Why.Length > 0 ? $" ({reading.Why})" : "");
        var presence = reading.State switch
        {
            ServiceRunState.NotInstalled => DefenderPresence.NotInstalled,
            ServiceRunState.Running or ServiceRunState.StartPending or ServiceRunState.ContinuePending
                or ServiceRunState.PausePending or ServiceRunState.Paused => DefenderPresence.Running,
            ServiceRunState.Stopped or ServiceRunState.StopPending => DefenderPresence.NotRunning,
            _ => DefenderPresence.Unknown,
        };
        return (presence, raw);
    }

    /// <summary>The service's start type in words: "automatic", "manual", "disabled", "not installed" or "unknown".</summary>
    public static string StartType()
    {
        var reading = ServiceManager.Read(ServiceName);
        if (reading.State == ServiceRunState.NotInstalled)
            return "not installed";
        return reading.Start switch
        {
            ServiceStartKind.Automatic => "automatic",
            ServiceStartKind.Manual => "manual",
            ServiceStartKind.Disabled => "disabled",
            ServiceStartKind.Boot => "boot",
            ServiceStartKind.System => "system",
            _ => "unknown" + (reading.Why.Length > 0 ? $" ({reading.Why})" : ""),
        };
    }
}
