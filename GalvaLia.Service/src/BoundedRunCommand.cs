using System.Globalization;
using System.Runtime.Versioning;

namespace GalvaLia.Service;

/// <summary>
/// <c>run-bounded --seconds N [--stop-file F] [--exit-file F] [--status-file F] -- program [args]</c>:
/// runs a program through <see cref="BoundedProcessRunner"/> and exits with its code, 1460 at the deadline
/// or 1462 when the stop file appears.
/// </summary>
/// <remarks>
/// The exit file receives the exit code alone; the status file says <c>outcome=Running</c> with the pid
/// while the program runs, then the outcome, exit code, seconds and detail, one <c>key=value</c> a line.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class BoundedRunCommand
{
    private const string Usage =
        "usage: aegis-service run-bounded --seconds N [--stop-file F] [--exit-file F] [--status-file F] -- <program> [args]";

    public static int Run(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        int? seconds = null;
        string? stopFile = null, exitFile = null, statusFile = null;
        var i = 1;
        for (; i < args.Length && args[i] != "--"; i++)
        {
            var value = i + 1 < args.Length && args[i + 1] != "--" ? args[i + 1] : null;
            switch (args[i].ToLowerInvariant())
            {
                case "--seconds" when int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0:
                    seconds = n; break;
                case "--stop-file" when value is not null: stopFile = Path.GetFullPath(value); break;
                case "--exit-file" when value is not null: exitFile = Path.GetFullPath(value); break;
                case "--status-file" when value is not null: statusFile = Path.GetFullPath(value); break;
                default:
                    Console.Error.WriteLine($"run-bounded: '{args[i]}' is not understood here.");
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
            i++;
        }

        if (seconds is null || i + 1 >= args.Length)
        {
            Console.Error.WriteLine(seconds is null ? "run-bounded: --seconds N (N > 0) is required." : "run-bounded: no program after --.");
            Console.Error.WriteLine(Usage);
            return 2;
        }

        var result = BoundedProcessRunner.Run(args[i + 1], args[(i + 2)..], TimeSpan.FromSeconds(seconds.Value), stopFile,
            pid => Write(statusFile, $"outcome=Running{Environment.NewLine}pid={pid}{Environment.NewLine}"));

        Console.Error.WriteLine($"run-bounded: {result.Outcome}, exit {result.ExitCode}: {result.Detail}");
        Write(statusFile,
            $"outcome={result.Outcome}{Environment.NewLine}" +
            $"exit={result.ExitCode}{Environment.NewLine}" +
            $"seconds={result.Elapsed.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture)}{Environment.NewLine}" +
            $"detail={result.Detail}{Environment.NewLine}");
        Write(exitFile, result.ExitCode.ToString(CultureInfo.InvariantCulture));
        return result.ExitCode;
    }

    private static void Write(string? path, string text)
    {
        if (path is null)
            return;
        try
        {
            File.WriteAllText(path, text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"run-bounded: could not write {path}: {ex.Message}");
        }
    }
}
