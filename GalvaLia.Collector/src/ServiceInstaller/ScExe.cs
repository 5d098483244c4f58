/*
 * Runs sc.exe from the system directory with either a raw argument string or an argument list. It
 * echoes what sc.exe printed and returns its exit code, or 1 when sc.exe runs past 60 s.
 */
using System.Diagnostics;

namespace GalvaLia.Collector.ServiceInstaller;

/// <summary>Runs the Service Control Manager's command-line client, sc.exe, and reports what it said.</summary>
internal static class ScExe
{
    public static int Run(IEnumerable<string>? argumentList, string? arguments = null)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        if (arguments is not null) start.Arguments = arguments;
        foreach (var argument in argumentList ?? []) start.ArgumentList.Add(argument);

        using var sc = Process.Start(start)!;
        // Both pipes are drained concurrently before waiting, so a child that fills one pipe
        // cannot stall while the other is unread.
        var output = sc.StandardOutput.ReadToEndAsync();
        var error = sc.StandardError.ReadToEndAsync();
        if (!sc.WaitForExit(TimeSpan.FromSeconds(60)))
        {
            sc.Kill();
            Console.Error.WriteLine("sc.exe did not finish within 60 s.");
            return 1;
        }
        var text = (output.Result + error.Result).Trim();
        if (text.Length > 0) Console.WriteLine(text);
        return sc.ExitCode;
    }
}
