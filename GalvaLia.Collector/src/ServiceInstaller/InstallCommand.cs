using GalvaLia.Common.Guard;

namespace GalvaLia.Collector.ServiceInstaller;

/// <summary>
/// Registers the collector as an auto-start Windows service that runs this executable with
/// <c>run</c>, with its description, and restart-on-failure as the guard expects it.
/// </summary>
public static class InstallCommand
{
    public static int Run(string name, string displayName, string description)
    {
        string exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("The path of this executable is unknown.");

        int code = ScExe.Run(["create", name, "binPath=", $"\"{exe}\" run", "start=", "auto", "DisplayName=", displayName]);
        if (code != 0)
        {
            Console.Error.WriteLine($"Installing service {name} failed (sc create exit code {code}).");
            return code;
        }
        code = ScExe.Run(["description", name, description]);
        if (code == 0) code = ScExe.Run(null, ServiceRecovery.ScFailureArguments(name));
        if (code != 0)
        {
            Console.Error.WriteLine($"Service {name} was created, but configuring it failed (sc exit code {code}).");
            return code;
        }
        Console.WriteLine($"Installed service {name} ({displayName}): \"{exe}\" run, automatic start, restart on failure.");
        return 0;
    }
}
