using System.Globalization;
using System.Runtime.Versioning;
using GalvaLia.Common.Guard;

namespace GalvaLia.Service;

/// <summary>
/// <c>guard hold</c>, <c>guard release</c> and <c>guard status</c>: turning the guard's obligation off so services can be stopped.
/// </summary>
/// <remarks>
/// What they do is the mirror of what the guard decides: a hold is read by
/// <see cref="ServiceGuard.Decide"/>, never by a timer or a check on exit codes. Writing the file is what lets
/// a service be stopped; removing it is what puts the service back.
///
/// <para>
/// Denominated in minutes, 60 by default.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public static class GuardCommand
{
    public static int Run(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // With no subcommand this defaults to status, so a bare "guard" changes nothing.
        var sub = args.Length > 1 ? args[1].ToLowerInvariant() : "status";
        var path = GuardHold.DefaultPath;
        switch (sub)
        {
            case "hold":
                var minutes = 60;
                // NumberStyles.None accepts only plain digits, so a sign, spaces or "1,000" is
                // refused. Without a count, the hold is 60 minutes.
                if (args.Length > 2 && !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out minutes))
                {
                    Console.Error.WriteLine($"'{args[2]}' is not a number of minutes.");
                    return 2;
                }
                // Every word after the minutes becomes the reason, so it does not need quoting.
                var reason = args.Length > 3 ? string.Join(' ', args[3..]) : "asked from the command line";
                try
                {
                    GuardHold.Write(path, minutes, Environment.UserDomainName + @"\" + Environment.UserName, reason);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                    Console.Error.WriteLine($"The hold could not be written to {path}: {ex.Message}. It needs an elevated prompt.");
                    return 1;
                }
                // The hold is read back rather than trusted, so a file that was written but does
                // not parse as a hold still returns 1.
                var held = GuardHold.Read(path, DateTimeOffset.UtcNow);
                Console.WriteLine(held is null
                    ? $"Written to {path}, but it does not read back as a hold."
                    : $"The service guard is {held.Describe()}. GalvaLia services stopped until then stay stopped.");
                return held is null ? 1 : 0;

            case "release":
                if (!GuardHold.Release(path))
                {
                    Console.Error.WriteLine($"The hold at {path} could not be removed. It needs an elevated prompt.");
                    return 1;
                }
                Console.WriteLine("No hold: the service guard starts any GalvaLia service that stops.");
                return 0;

            case "status":
                var h = GuardHold.Read(path, DateTimeOffset.UtcNow);
                Console.WriteLine(h is null
                    ? "No hold: the service guard is active."
                    : $"The service guard is {h.Describe()}.");
                // The status line reports these four services even while no hold is in place.
                foreach (var name in new[] { "GalvaLia.Engine", "GalvaLia.Collector", "clamd", "Sysmon64" })
                {
                    var reading = ServiceManager.Read(name);
                    Console.WriteLine($"  {name,-18} {reading.State}{(reading.Why.Length > 0 ? $" ({reading.Why})" : "")}");
                }
                return 0;
        }

        Console.Error.WriteLine("Usage: aegis-service guard hold [minutes] [reason] | release | status");
        return 2;
    }
}
