using System.Globalization;
using System.Runtime.Versioning;
using GalvaLia.Response;

namespace GalvaLia.Service;

/// <summary>
/// <c>process list | resume</c>: the other way out of a suspension the service made.
/// </summary>
/// <remarks>
/// Resume runs in the service rather than the GUI for the same reason suspension does: the service is the only
/// account both the register's file ACL and the process handle's rights are set up for. The GUI runs as the
/// operator, who can neither write the register nor open a handle that can resume another session's process.
///
/// <para>
/// Reads the same register the service holds, so it sees a line the service appended a second ago.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public static class ProcessCommand
{
    /// <param name="args">
    /// The command line; <c>--out &lt;file&gt;</c> anywhere in it also copies the output to that file.
    /// </param>
    public static int Run(string[] args)
    {
        // Checked before the parse: `--out` may follow any subcommand, so it is taken before
        // Dispatch reads the rest.
        var outFile = ValueAfter(args, "--out");
        // Without --out, Console.Out is never replaced.
        if (outFile is null)
            return Dispatch(args);

        using var file = new TeeTextWriter(Console.Out, outFile);
        var before = Console.Out;
        // Console.SetOut is process-wide, so everything Dispatch prints, including from the
        // service calls, goes to both the console and the file.
        Console.SetOut(file);
        try
        {
            return Dispatch(args);
        }
        finally
        {
            // Put the console back before the writer is disposed: it flushes and closes its file on dispose.
            Console.SetOut(before);
        }
    }

    private static int Dispatch(string[] args)
    {
        // Both the audit and the register are opened on each call, so each command reads the
        // register as it is at that moment.
        var responseAudit = new ResponseAudit(QuarantineLayout.AuditPath);
        var containment = new ProcessContainmentService(SuspensionLayout.RegisterPath, responseAudit);

        var sub = args.Length > 1 ? args[1].ToLowerInvariant() : "list";
        switch (sub)
        {
            case "list":
                return List(containment);

            case "resume":
                if (args.Length < 3)
                {
                    Console.Error.WriteLine("Usage: aegis-service process resume <id|pid>");
                    return 2;
                }
                return Resume(containment, args[2]);

            case "resume-all":
                return ResumeAll(containment);

            case "count":
                // For the GUI's honesty check: it prompts about upgrading only while this is above zero.
                Console.WriteLine(containment.StillHeld().ToString(CultureInfo.InvariantCulture));
                return 0;

            case "end-all":
                return EndAll(containment);

            case "suspend":
                // This parse uses the current culture.
                if (args.Length < 3 || !int.TryParse(args[2], out var pid))
                {
                    Console.Error.WriteLine("Usage: aegis-service process suspend <pid>");
                    return 2;
                }
                return Suspend(containment, pid);

            default:
                Console.Error.WriteLine($"Unknown process command '{sub}'.");
                Console.Error.WriteLine("Use: list, resume <id|pid>, resume-all, count, end-all, suspend <pid>");
                return 2;
        }
    }

    private static int List(ProcessContainmentService containment)
    {
        var held = containment.Active();
        Console.WriteLine($"Suspension register: {containment.RegisterPath}");
        Console.WriteLine();
        if (held.Count == 0)
        {
            Console.WriteLine("No processes are suspended.");
            return 0;
        }

        foreach (var entry in held)
        {
            Console.WriteLine($"  {entry.Id}  pid {entry.ProcessId}  {Path.GetFileName(entry.ImagePath)}");
            Console.WriteLine($"      {entry.ImagePath}");
            Console.WriteLine($"      state      {ProcessContainmentService.ProcessState(entry)}");
            Console.WriteLine($"      suspended  {entry.At:yyyy-MM-dd HH:mm:ss} by {entry.Actor}");
            Console.WriteLine($"      detection  {entry.DetectionId} [{entry.Severity}]");
            Console.WriteLine($"      rule       {entry.RuleName} -- rule by {entry.RuleAuthor}");
            Console.WriteLine($"      reason     {entry.Reason}");
            Console.WriteLine();
        }
        Console.WriteLine($"{held.Count} process(es) suspended. They stay suspended until someone");
        Console.WriteLine("resumes them -- a service restart or an upgrade will not, and an uninstall asks.");
        Console.WriteLine("  aegis-service process resume <id>");
        return 0;
    }

    private static int Resume(ProcessContainmentService containment, string idOrPid)
    {
        var result = containment.Resume(idOrPid);
        Console.WriteLine($"{result.Outcome}: {result.Detail}");
        // A process that has already exited counts as success, because there is nothing left to
        // resume.
        return result.Outcome is ContainmentOutcome.Resumed or ContainmentOutcome.AlreadyGone ? 0 : 1;
    }

    private static int ResumeAll(ProcessContainmentService containment)
        => ActOnAll(containment, end: false);

    /// <summary>
    /// Ends every process still SUSPENDED, and no other.
    /// </summary>
    /// <remarks>
    /// Scoped to the register on purpose: only processes the register still holds are ended.
    /// </remarks>
    private static int EndAll(ProcessContainmentService containment)
        => ActOnAll(containment, end: true);

    private static int ActOnAll(ProcessContainmentService containment, bool end)
    {
        var report = containment.ActOnStillHeld(end);
        if (report.Acted.Count == 0)
        {
            Console.WriteLine("No processes are suspended.");
            return 0;
        }

        var failed = 0;
        foreach (var (entry, result) in report.Acted)
        {
            Console.WriteLine($"  pid {entry.ProcessId} {Path.GetFileName(entry.ImagePath)}: {result.Detail}");
            // The outcome that counts as success depends on the action, but an already-exited
            // process is success for both.
            var acceptable = end
                ? result.Outcome is ContainmentOutcome.Ended or ContainmentOutcome.AlreadyGone
                : result.Outcome is ContainmentOutcome.Resumed or ContainmentOutcome.AlreadyGone;
            if (!acceptable) failed++;
        }
        Console.WriteLine();
        Console.WriteLine(end
            ? $"{report.Acted.Count - failed} of {report.Acted.Count} ended."
            : $"{report.Acted.Count - failed} of {report.Acted.Count} resumed.");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>The argument following <paramref name="flag"/>, or <c>null</c> when it was not given.</summary>
    private static string? ValueAfter(string[] args, string flag)
    {
        // Stops one before the end, so a trailing --out with no value is ignored instead of
        // indexing past the array.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals(flag, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }
        return null;
    }

    private static int Suspend(ProcessContainmentService containment, int pid)
    {
        // Without an image path the request is refused before any suspension is attempted.
        var image = ProcessIdentity.ImagePath(pid);
        if (image is null)
        {
            Console.Error.WriteLine($"Process {pid} could not be opened. It has probably exited.");
            return 1;
        }

        var result = containment.Suspend(new ContainmentRequest(
            pid, image, "",
            "operator request", "n/a", "",
            $"suspended by hand from the console by {Environment.UserName}",
            ResponseActor.Operator, false, image));
        Console.WriteLine($"{result.Outcome}: {result.Detail}");
        return result.Outcome == ContainmentOutcome.Suspended ? 0 : 1;
    }
}
