using GalvaLia.Engine;
using GalvaLia.Response;

namespace GalvaLia.Service;

/// <summary>
/// Lists, restores and deletes quarantined bytes WITHOUT the dashboard
/// running. It copies BYTES; it starts, stops or modifies no process —
/// "dashboard running" must never be the thing that decides whether files
/// come back.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class QuarantineCommand
{
    public static int Run(string[] args)
    {
        // The store and the audit are opened at the fixed machine-wide paths from
        // QuarantineLayout, the same ones the engine uses.
        var store = new QuarantineStore(QuarantineLayout.Root, null);
        var audit = new ResponseAudit(QuarantineLayout.AuditPath, null);

        // No terminator: there is no process to protect here. Restore writes
        // bytes back; Delete discards them. Neither resumes, kills or starts
        // anything that triggered the detection.
        var service = new QuarantineService(store, audit, processes: null, null, null);
        // With no sub-command the default is "list". Sub-commands are matched without regard to
        // case.
        var action = args.Length > 1 ? args[1].ToLowerInvariant() : "list";

        switch (action)
        {
            case "list":
                return List(store);

            case "actions":
                return Actions(audit);

            case "restore":
            case "delete":
                if (args.Length < 3)
                {
                    Console.Error.WriteLine(action == "restore"
                        ? "Usage: aegis-service quarantine restore <id> [--to <absolute path>]"
                        : "Usage: aegis-service quarantine delete <id>");
                    return 2;
                }

                // Optional "--to <path>": a fresh location OUTSIDE the
                // quarantine store. Absence preserves the original path;
                // validation lives in QuarantineService.Restore, not at the
                // CLI edge.
                var toIndex = Array.FindIndex(args, a =>
                    a.Equals("--to", StringComparison.OrdinalIgnoreCase));
                // Two cases are refused here: "--to" given with delete, or "--to" with nothing
                // after it.
                if (toIndex >= 0 && (action != "restore" || toIndex + 1 >= args.Length))
                {
                    Console.Error.WriteLine("--to <absolute path> goes with restore only, and needs a path.");
                    return 2;
                }

                return Act(store, service, action, args[2], toIndex >= 0 ? args[toIndex + 1] : null);

            default:
                Console.Error.WriteLine($"Unknown quarantine command '{action}'.");
                Console.Error.WriteLine("Use: list, restore <id> [--to <path>], delete <id>, actions");
                return 2;
        }
    }

    private static int List(QuarantineStore store)
    {
        var entries = store.List();
        Console.WriteLine($"Quarantine store: {store.Root}");
        Console.WriteLine($"  protected: {store.IsProtected} ({store.ProtectionDetail})");
        Console.WriteLine();

        if (entries.Count == 0)
        {
            Console.WriteLine("Nothing is quarantined.");
            return 0;
        }

        foreach (var entry in entries)
        {
            var state = entry.Released ? entry.ReleaseNote : "held";
            Console.WriteLine($"{entry.Id}  [{state}]");
            Console.WriteLine($"    from     {entry.OriginalPath}");
            Console.WriteLine($"    taken    {entry.QuarantinedAt:yyyy-MM-dd HH:mm:ss} by {entry.Actor}");
            Console.WriteLine($"    size     {entry.SizeBytes} bytes, sha256 {entry.Sha256}");
            if (!string.IsNullOrWhiteSpace(entry.RuleName))
            {
                Console.WriteLine($"    rule     {entry.RuleName} ({entry.Severity}) -- rule by {entry.RuleAuthor}");
            }

            if (!string.IsNullOrWhiteSpace(entry.Reason))
            {
                Console.WriteLine($"    because  {entry.Reason}");
            }

            Console.WriteLine();
        }

        Console.WriteLine($"{entries.Count} entr(ies). Restore with: aegis-service quarantine restore <id>");
        return 0;
    }

    private static int Actions(ResponseAudit audit)
    {
        var records = audit.Recent(200);
        if (records.Count == 0)
        {
            Console.WriteLine("No actions have been taken.");
            return 0;
        }

        Console.WriteLine($"{"when",-20} {"who",-9} {"action",-11} {"outcome",-14} target");
        foreach (var r in records)
        {
            Console.WriteLine($"{r.At:yyyy-MM-dd HH:mm:ss}  {r.Actor,-9} {r.Action,-11} {r.Outcome,-14} {r.Target}");
            if (!string.IsNullOrWhiteSpace(r.Detail))
            {
                Console.WriteLine($"{"",-20} {r.Detail}");
            }
        }

        return 0;
    }

    private static int Act(
        QuarantineStore store,
        QuarantineService service,
        string verb,
        string id,
        string? destination)
    {
        // The entry is read only for an id the store accepts. Its hash and original path feed the
        // release record below.
        var entry = QuarantineStore.IsValidId(id) ? store.Get(id) : null;
        var result = verb == "restore"
            ? service.Restore(id, ResponseActor.Operator, destination: destination)
            : service.Delete(id, ResponseActor.Operator, keepRecord: true);

        Console.WriteLine(result.Detail);

        // The released-content registry is the engine's; the console writes
        // to the same file so a restore here is remembered exactly as a
        // restore in the dashboard is, and real-time scanning does not take
        // the same file straight back.
        if (verb == "restore" && result.Outcome == QuarantineOutcome.Quarantined && entry is not null && entry.Sha256?.Length == 64)
        {
            Console.WriteLine(RecordRelease(store, entry, destination ?? entry.OriginalPath));
        }

        // Only Refused and Failed give exit code 1. Every other outcome, Quarantined (success) included, gives
        // 0.
        return result.Outcome is QuarantineOutcome.Refused or QuarantineOutcome.Failed ? 1 : 0;
    }

    public static string RecordRelease(QuarantineStore store, QuarantineEntry entry, string restoredTo)
    {
        // If the store is not protected, nothing is added to released.jsonl. The returned text
        // tells the operator that the file may be quarantined again.
        if (!store.IsProtected)
        {
            return "The quarantine store is not locked down, so this release is not "
                + "remembered and real-time scanning may take the file again.";
        }

        new ReleasedFiles(Path.Combine(store.Root, "released.jsonl"), null)
            .Add(new ReleasedFile(
                entry.Sha256,
                restoredTo,
                $"{Environment.UserDomainName}\\{Environment.UserName} (console)",
                entry.DetectionId,
                DateTimeOffset.Now,
                "restored"));

        return "This content is released: it will not be quarantined again unless it changes.";
    }
}
