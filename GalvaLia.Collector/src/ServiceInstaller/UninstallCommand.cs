using System.ServiceProcess;

namespace GalvaLia.Collector.ServiceInstaller;

/// <summary>Stops the collector service if it runs, then removes it from the Service Control Manager.</summary>
public static class UninstallCommand
{
    public static int Run(string name)
    {
        try
        {
            using var service = new ServiceController(name);
            if (service.Status is not ServiceControllerStatus.Stopped)
            {
                Console.WriteLine($"Stopping service {name}...");
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }
        catch (InvalidOperationException ex)
        {
            // Not installed, or not stoppable: sc delete below says which.
            Console.WriteLine(ex.Message);
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            Console.Error.WriteLine($"Service {name} did not stop within 30 s; it is marked for deletion.");
        }

        int code = ScExe.Run(["delete", name]);
        if (code != 0)
        {
            Console.Error.WriteLine($"Removing service {name} failed (sc delete exit code {code}).");
            return code;
        }
        Console.WriteLine($"Removed service {name}.");
        return 0;
    }
}
