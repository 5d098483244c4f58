using System.Diagnostics;
using System.Runtime.Versioning;
using GalvaLia.Common.Guard;

namespace GalvaLia.Service;

/// <summary>
/// <c>install</c>, <c>uninstall</c> and <c>status</c>: the GalvaLia.Engine service's registration with the
/// Service Control Manager, made with Windows' own <c>sc.exe</c> so what is set is what an administrator
/// would set by hand.
/// </summary>
/// <remarks>
/// The service runs this executable with <c>run</c>, starts automatically, is restarted on failure
/// (<see cref="ServiceRecovery"/>), and owns the Event Log source <see cref="Program.DisplayName"/> that a
/// failed start writes to.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class ServiceControl
{
    /// <summary>
    /// How long uninstall waits for a running service to stop; if it is still running after this,
    /// it is not deleted.
    /// </summary>
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(45);

    public static int Install()
    {
        var exe = Environment.ProcessPath;
        // The registration names this very executable, so without its path there is no binPath to
        // give.
        if (string.IsNullOrEmpty(exe))
        {
            Console.Error.WriteLine("install: this program's own path is unknown, so there is nothing to register.");
            return 1;
        }

        var existing = ServiceManager.Read(Program.ServiceName);
        if (existing.State != ServiceRunState.NotInstalled)
        {
            // The reading itself failed, so nothing is known of the existing entry; install stops
            // rather than create over it.
            if (existing.State == ServiceRunState.Unknown)
            {
                Console.Error.WriteLine($"install: {existing.Why}. It needs an elevated prompt.");
                return 1;
            }
            // A substring test because ImagePath holds the quoted path plus the verb, e.g.
            // "C:\x\svc.exe" is found in "\"C:\x\svc.exe\" run". Re-running install over the same
            // copy exits 0.
            var same = existing.ImagePath.Contains(exe, StringComparison.OrdinalIgnoreCase);
            Console.WriteLine($"{Program.ServiceName} is already installed ({existing.State}): {existing.ImagePath}");
            if (!same)
                Console.Error.WriteLine("It runs another copy. Run 'aegis-service uninstall' first to register this one.");
            return same ? 0 : 1;
        }

        // The path is quoted so one with spaces stays a single argument to the service's command
        // line.
        var binPath = $"\"{exe}\" run";
        // sc.exe wants "binPath= value" with the space after '='; the inner quotes are escaped so
        // path and verb travel as one argument.
        if (!Sc($"create {Program.ServiceName} binPath= \"{binPath.Replace("\"", "\\\"")}\" start= auto DisplayName= \"{Program.DisplayName}\"", out var output))
        {
            Console.Error.WriteLine($"install: the service could not be created: {output}");
            return 1;
        }
        Console.WriteLine($"Installed {Program.ServiceName} ({Program.DisplayName}): {binPath}, automatic start.");

        // From here the service exists: each later step that fails is reported and counted toward
        // exit 1, but nothing is rolled back.
        var failed = 0;
        if (!Sc($"description {Program.ServiceName} \"{Program.Description}\"", out output))
        {
            Console.Error.WriteLine($"  WARNING: the description was not set: {output}");
            failed++;
        }
        if (Sc(ServiceRecovery.ScFailureArguments(Program.ServiceName), out output))
            Console.WriteLine($"  Restarted on failure: {ServiceRecovery.FailureActions}, count reset after {ServiceRecovery.ResetSeconds} s.");
        else
        {
            Console.Error.WriteLine($"  WARNING: restart on failure was not set: {output}");
            failed++;
        }

        try
        {
            // Creating a source that already exists throws, hence the check first.
            if (!EventLog.SourceExists(Program.DisplayName))
                EventLog.CreateEventSource(Program.DisplayName, "Application");
            Console.WriteLine($"  Event Log source '{Program.DisplayName}' registered in Application.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            Console.Error.WriteLine($"  WARNING: the Event Log source was not registered: {ex.Message}");
            failed++;
        }

        Console.WriteLine($"Start it with: sc start {Program.ServiceName}");
        return failed == 0 ? 0 : 1;
    }

    public static int Uninstall()
    {
        var reading = ServiceManager.Read(Program.ServiceName);
        if (reading.State == ServiceRunState.NotInstalled)
        {
            Console.WriteLine($"{Program.ServiceName} is not installed. Nothing to remove.");
            return 0;
        }
        if (reading.State == ServiceRunState.Unknown)
        {
            Console.Error.WriteLine($"uninstall: {reading.Why}. It needs an elevated prompt.");
            return 1;
        }

        // Only a stopped service is deleted; any other state is stopped first.
        if (reading.State != ServiceRunState.Stopped)
        {
            var stopped = ServiceManager.Stop(Program.ServiceName, StopWait, out var why);
            Console.WriteLine($"Stopping: {why}.");
            if (!stopped)
            {
                Console.Error.WriteLine($"uninstall: {Program.ServiceName} did not stop, so it was not removed.");
                return 1;
            }
        }

        if (!Sc($"delete {Program.ServiceName}", out var output))
        {
            Console.Error.WriteLine($"uninstall: the service could not be removed: {output}");
            return 1;
        }
        Console.WriteLine($"Removed {Program.ServiceName}.");

        // Best effort: the service is already removed, so a source left behind only warns and does
        // not change the exit code.
        try
        {
            if (EventLog.SourceExists(Program.DisplayName))
                EventLog.DeleteEventSource(Program.DisplayName);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            Console.Error.WriteLine($"  WARNING: the Event Log source was left registered: {ex.Message}");
        }
        return 0;
    }

    /// <summary>Exit 0 when the service is installed and running, 1 otherwise.</summary>
    public static int Status()
    {
        var reading = ServiceManager.Read(Program.ServiceName);
        // Every installed state falls through to the detailed report.
        switch (reading.State)
        {
            case ServiceRunState.NotInstalled:
                Console.WriteLine($"{Program.ServiceName}: not installed.");
                return 1;
            case ServiceRunState.Unknown:
                Console.WriteLine($"{Program.ServiceName}: could not be read ({reading.Why}).");
                return 1;
        }

        // A pid of 0 means no process, and is left out.
        Console.WriteLine($"{Program.ServiceName}: installed, {reading.State}" +
                          (reading.ProcessId != 0 ? $" (pid {reading.ProcessId})" : "") + ".");
        Console.WriteLine($"  start   {reading.Start}");
        Console.WriteLine($"  binary  {reading.ImagePath}");
        return reading.State == ServiceRunState.Running ? 0 : 1;
    }

    /// <summary>Runs <c>sc.exe</c> with <paramref name="arguments"/>; true when it exits 0.</summary>
    private static bool Sc(string arguments, out string output)
    {
        try
        {
            using var sc = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            // Both streams are drained while sc.exe runs; waiting for exit first could leave it
            // blocked on a full pipe.
            var stdout = sc.StandardOutput.ReadToEndAsync();
            var stderr = sc.StandardError.ReadToEndAsync();
            // A bounded wait; after a kill the partial output is discarded.
            if (!sc.WaitForExit(60_000))
            {
                sc.Kill();
                output = "sc.exe did not finish within 60 s";
                return false;
            }
            // Result blocks until each stream reaches its end, which follows the process's exit.
            output = (stdout.Result + stderr.Result).Trim();
            if (sc.ExitCode != 0)
                output = $"sc.exe exit {sc.ExitCode}{(output.Length > 0 ? ": " + output : "")}";
            return sc.ExitCode == 0;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            output = ex.Message;
            return false;
        }
    }
}
