/*
 * Exercises the collector's command-line verbs. "version" and "help" print through Console.Out and
 * return 0, and install and uninstall add and remove a Windows service under a test name.
 */
using System.ServiceProcess;
using GalvaLia.Collector;
using GalvaLia.Collector.ServiceInstaller;
using Xunit;

namespace GalvaLia.Tests.Collector;

[Collection("Collector pipe")]
public class CollectorVerbTests
{
    [Theory]
    [InlineData("version", "GalvaLia.Collector 1.")]
    [InlineData("help", "GalvaLia.Collector.exe install")]
    public async Task VerbPrintsAndExitsZero(string verb, string expected)
    {
        // Console.Out is process-wide, so it is swapped for a StringWriter only around Main and
        // restored even if Main throws.
        var original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        int code;
        try { code = await Program.Main([verb]); }
        finally { Console.SetOut(original); }
        Assert.Equal(0, code);
        Assert.Contains(expected, output.ToString());
    }

    [Fact(Timeout = 120_000)]
    public void InstallRegistersTheServiceAndUninstallRemovesIt()
    {
        const string name = "GalvaLia.Collector.Test";
        bool Installed() => ServiceController.GetServices().Any(s => s.ServiceName == name);
        // A service left behind by an interrupted earlier run is removed first, so install starts
        // from a clean state.
        if (Installed()) UninstallCommand.Run(name);

        Assert.Equal(0, InstallCommand.Run(name, "GalvaLia Collector (test)", "Installed by the collector's tests."));
        try
        {
            using var service = new ServiceController(name);
            Assert.Equal("GalvaLia Collector (test)", service.DisplayName);
            // Install must register the service to start automatically, not on demand.
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }
        finally
        {
            // Uninstall runs in finally, so a failed assertion above still removes the service
            // before the final check that it is gone.
            Assert.Equal(0, UninstallCommand.Run(name));
        }
        Assert.False(Installed());
    }
}
