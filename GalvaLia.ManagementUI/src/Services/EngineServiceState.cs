using System.ServiceProcess;

namespace GalvaLia.ManagementUI.Services;

/// <summary>How the engine's Windows service stands, as the service control manager reports it.</summary>
public enum EngineServiceStatus
{
    NotInstalled,
    Stopped,
    Pending,
    Running,
}

public static class EngineServiceState
{
    /// <summary>The engine service's name (aegis-service registers it so).</summary>
    public const string ServiceName = "GalvaLia.Engine";

    /// <summary>Starting, stopping, pausing or continuing all read as Pending: the service is on its way somewhere.</summary>
    public static EngineServiceStatus Query()
    {
        try
        {
            using var service = new ServiceController(ServiceName);
            return service.Status switch
            {
                ServiceControllerStatus.Running => EngineServiceStatus.Running,
                ServiceControllerStatus.StartPending or ServiceControllerStatus.StopPending
                    or ServiceControllerStatus.ContinuePending or ServiceControllerStatus.PausePending => EngineServiceStatus.Pending,
                _ => EngineServiceStatus.Stopped,
            };
        }
        catch (InvalidOperationException)
        {
            // The service control manager has no such service.
            return EngineServiceStatus.NotInstalled;
        }
    }
}
