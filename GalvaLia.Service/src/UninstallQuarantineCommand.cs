using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using GalvaLia.Response;

namespace GalvaLia.Service;

/// <summary>
/// Handles the quarantine store when GalvaLia is uninstalled.
/// </summary>
/// <remarks>
/// <para>
/// <c>count</c>, <c>keep</c>, <c>restore-all</c> and <c>delete-all</c> are invoked by the uninstaller, which expects
/// an exit code.
/// </para>
/// <para>
/// <c>keep</c> makes those samples safe to leave on disc without their scanner: it writes a CSV manifest and a README
/// next to them, and relaxes the folder's ACL so that an administrator can read the store without GalvaLia installed.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public static class UninstallQuarantineCommand
{
    /// <summary>The CSV index written beside the payloads by <c>keep</c>.</summary>
    private const string ManifestName = "QUARANTINE-MANIFEST.csv";

    /// <summary>The plain-English explanation written beside the payloads by <c>keep</c>.</summary>
    private const string ReadmeName = "QUARANTINE-README.txt";

    /// <summary>
    /// Runs the subcommand through <see cref="Dispatch"/>, copying its output into the file named by <c>--out</c>
    /// when one is given.
    /// </summary>
    public static int Run(string[] args)
    {
        // When --out is the last argument it has no value and is ignored.
        var log = ArgumentAfter(args, "--out");

        // Tee the restore and keep tables into the log as well, so the uninstaller's own record shows what it did
        // with the quarantine rather than only that it ran.
        var file = new StringWriter();
        var shell = Console.Out;
        // Console is only redirected when --out is given, and the file is written once, after the
        // subcommand has finished.
        if (log is not null) Console.SetOut(new TeeWriter(shell, file));
        try
        {
            return Dispatch(args);
        }
        finally
        {
            // Console is restored before the log is written, so the warning about a failed write
            // goes to the real console and not into the tee.
            Console.SetOut(shell);
            if (log is not null)
                try
                {
                    var directory = Path.GetDirectoryName(log);
                    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                    File.WriteAllText(log, file.ToString());
                }
                // The outcome of the uninstall is the point; a log that could not be written is reported, not fatal.
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Console.Error.WriteLine($"WARNING: could not write {log}: {ex.Message}");
                }
        }
    }

    private static int Dispatch(string[] args)
    {
        var store   = new QuarantineStore(QuarantineLayout.Root);
        var audit   = new ResponseAudit(QuarantineLayout.AuditPath);
        var service = new QuarantineService(store, audit);

        // The verb is args[1], because args[0] is the uninstall-quarantine command itself; an
        // unknown or missing verb prints usage and exits with 2.
        var verb = args.Length > 1 ? args[1].ToLowerInvariant() : "";
        return verb switch
        {
            "count"       => Count(store),
            "keep"        => Keep(store),
            "restore-all" => RestoreAll(store, service),
            "delete-all"  => DeleteAll(store, service, args),
            _             => Usage(),
        };
    }

    /// <summary>
    /// Exit code 2 means bad usage, as distinct from 1, which RestoreAll returns when some files
    /// failed.
    /// </summary>
    private static int Usage()
    {
        Console.Error.WriteLine(
            "Usage: aegis-service uninstall-quarantine " +
            "<count|keep|restore-all|delete-all>");
        return 2;
    }

    /// <summary>Prints the number of entries the uninstaller must account for before keep or delete.</summary>
    private static int Count(QuarantineStore store)
    {
        Console.WriteLine(Held(store).Count.ToString(CultureInfo.InvariantCulture));
        return 0;
    }

    /// <summary>
    /// Leaves the payloads on disc for an administrator to read, with enough around them to make sense of them alone.
    /// </summary>
    /// <remarks>
    /// The payloads are kept exactly as they are, and what is added is the explanation GalvaLia would otherwise have
    /// provided: a CSV index and a README, so that somebody finding the folder later knows what it is.
    /// </remarks>
    private static int Keep(QuarantineStore store)
    {
        // Released entries are already back on the machine, so the manifest lists only the files
        // still held here.
        var held = Held(store);

        WriteManifest(store, held);
        // The manifest is written before the ACL is relaxed, so the added rule is inherited by the
        // new files as well.
        bool readable = RelaxAcl(store.Root);

        Console.WriteLine($"{held.Count} quarantined file(s) left in {store.Root}.");
        Console.WriteLine($"  manifest: {Path.Combine(store.Root, ManifestName)}");
        Console.WriteLine($"  readme:   {Path.Combine(store.Root, ReadmeName)}");
        Console.WriteLine(readable
            ? "  Administrators can now read this folder without GalvaLia installed."
            : "  WARNING: the folder ACL could not be relaxed. An administrator will need to take ownership of "
            + "it to read the contents.");
        return 0;
    }

    /// <summary>
    /// Puts every held file back at its original location, and describes any that could not be restored.
    /// </summary>
    private static int RestoreAll(QuarantineStore store, QuarantineService service)
    {
        var held = Held(store);

        Console.WriteLine($"Restoring {held.Count} file(s) to their original locations.");
        Console.WriteLine("These files were quarantined because they were detected as malicious.");
        Console.WriteLine();

        int restored = 0, failed = 0;
        foreach (var entry in held)
        {
            // The result's outcome is read per entry, and one failed entry does not stop the rest.
            var result = service.Restore(entry.Id, ResponseActor.Product);
            if (result.Outcome == QuarantineOutcome.Quarantined)
            {
                restored++;
                Console.WriteLine($"  restored  {entry.OriginalPath}");
            }
            else
            {
                failed++;
                Console.WriteLine($"  FAILED    {entry.OriginalPath}: {result.Detail}");
            }
        }

        Console.WriteLine();
        Console.WriteLine($"{restored} restored, {failed} failed.");

        if (failed > 0)
        {
            // The entries that could not be put back are still held, so still described - otherwise "restore-all"
            // would be a worse way to keep the files than "keep" is.
            WriteManifest(store, Held(store));
            // Held is queried again after the restore loop, so the manifest lists only the files
            // that are still here.
            RelaxAcl(store.Root);
            Console.WriteLine($"The files that could not be restored are described in {Path.Combine(store.Root, ManifestName)}.");
        }
        // Exit code 1 tells the uninstaller that some files are still in quarantine.
        return failed == 0 ? 0 : 1;
    }

    private static int DeleteAll(QuarantineStore store, QuarantineService service, string[] args)
    {
        // The --yes flag may appear anywhere in the arguments and is matched without regard to
        // case.
        if (!args.Contains("--yes", StringComparer.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("Refusing to delete without --yes. This is not recoverable.");
            return 2;
        }

        // Deleted one entry at a time through the service rather than by removing the directory, so that each
        // failure is reported for the file it concerns.
        var held = Held(store);

        int deleted = 0;
        foreach (var entry in held)
        {
            // Only a Failed outcome counts as a failure here; any other outcome is reported as
            // deleted.
            var result = service.Delete(entry.Id, ResponseActor.Product, keepRecord: false);
            if (result.Outcome == QuarantineOutcome.Failed)
            {
                // Said rather than swallowed: a sample left behind on disc is the one outcome this command exists
                // to make sure does not happen silently.
                Console.WriteLine($"  FAILED    {entry.OriginalPath} ({entry.Sha256[..Math.Min(12, entry.Sha256.Length)]}): {result.Detail}");
                continue;
            }
            deleted++;
            Console.WriteLine($"  deleted   {entry.OriginalPath} ({entry.Sha256[..Math.Min(12, entry.Sha256.Length)]}), and its record");
        }

        Console.WriteLine();
        Console.WriteLine($"{deleted} file(s) permanently deleted. This cannot be undone.");
        // Returns 0 even if some deletes failed; those failures appear only in the printed lines.
        return 0;
    }

    /// <summary>The entries the uninstaller is accountable for - those not already released back to the machine.</summary>
    private static List<QuarantineEntry> Held(QuarantineStore store) =>
        store.List().Where(e => !e.Released).ToList();

    /// <summary>
    /// Writes the CSV index and the README beside the payloads.
    /// </summary>
    /// <remarks>
    /// The CSV is deliberately plain: it is for somebody in a file manager with a spreadsheet.
    /// </remarks>
    private static void WriteManifest(QuarantineStore store, IReadOnlyList<QuarantineEntry> held)
    {
        try
        {
            // The whole manifest is built in memory and written with one call per file, so a
            // failure cannot leave a half-written table behind.
            var csv = new StringBuilder();
            csv.AppendLine("id,original_path,sha256,size_bytes,quarantined_at,rule,author,reason");
            foreach (var e in held)
                csv.AppendLine(string.Join(',',
                    Csv(e.Id),
                    Csv(e.OriginalPath),
                    Csv(e.Sha256),
                    Csv(e.SizeBytes.ToString(CultureInfo.InvariantCulture)),
                    Csv(e.QuarantinedAt.ToString("u", CultureInfo.InvariantCulture)),
                    Csv(e.RuleName),
                    Csv(e.RuleAuthor),
                    Csv(e.Reason)));
            // UTF8 here writes a byte-order mark, which helps spreadsheet programs read non-ASCII
            // paths correctly.
            File.WriteAllText(Path.Combine(store.Root, ManifestName), csv.ToString(), Encoding.UTF8);

            var readme = new StringBuilder();
            readme.AppendLine("GalvaLia quarantine store");
            readme.AppendLine("========================");
            readme.AppendLine();
            readme.AppendLine("GalvaLia has been uninstalled. You chose to keep the files it had quarantined,");
            readme.AppendLine("so they are still here. This file explains what they are and what to do next.");
            readme.AppendLine();
            readme.AppendLine($"Files held: {held.Count}");
            readme.AppendLine($"Payloads:   {Path.Combine(store.Root, "files")}");
            readme.AppendLine($"Manifest:   {ManifestName}");
            readme.AppendLine();

            readme.AppendLine("WHAT THESE FILES ARE");
            readme.AppendLine();
            readme.AppendLine("Each was moved here because a detection rule matched it. They are stored under");
            readme.AppendLine("their quarantine id, without their original extension, so nothing here can be");
            readme.AppendLine("run by accident. They are NOT encrypted and NOT modified: each payload is a");
            readme.AppendLine("byte-for-byte copy of the file that was taken, and the manifest records its");
            readme.AppendLine("SHA-256 so you can verify that.");
            readme.AppendLine();

            readme.AppendLine("TO PUT A FILE BACK");
            readme.AppendLine();
            readme.AppendLine($"  1. Find its row in {ManifestName} and note the id and original_path.");
            readme.AppendLine(@"  2. Copy files\<id> to that original path, restoring the extension.");
            readme.AppendLine("  3. Check the SHA-256 matches:");
            readme.AppendLine(@"       Get-FileHash <path> -Algorithm SHA256");
            readme.AppendLine();
            readme.AppendLine("A detection is not proof: some of these may be files you want. Equally, some");
            readme.AppendLine("may be genuinely malicious, which is why they were taken. Restore deliberately,");
            readme.AppendLine("one at a time, and scan anything you are unsure about with another product");
            readme.AppendLine("first.");
            readme.AppendLine();

            readme.AppendLine("TO DELETE THEM");
            readme.AppendLine();
            readme.AppendLine("Delete this folder. Nothing else on the machine refers to it.");
            readme.AppendLine();

            readme.AppendLine("THESE FILES ARE NOT SCANNED BY ANYTHING");
            readme.AppendLine();
            readme.AppendLine("GalvaLia has been uninstalled, and it was the only antivirus running on this");
            readme.AppendLine("machine. Nothing is watching this folder now. The files in it were detected as");
            readme.AppendLine("malicious and they are still here, in their original form, because you asked to");
            readme.AppendLine("keep them.");
            readme.AppendLine();
            readme.AppendLine("Treat the folder as live samples: do not run anything in it, and do not restore");
            readme.AppendLine("a file to its original path unless you are sure you want it back. If you install");
            readme.AppendLine("another antivirus, expect it to act on this folder immediately.");
            readme.AppendLine();

            File.WriteAllText(Path.Combine(store.Root, ReadmeName), readme.ToString(), Encoding.UTF8);
        }
        // A manifest we cannot write is reported, not fatal: the files themselves are untouched by this step.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"WARNING: could not write the quarantine manifest: {ex.Message}");
        }
    }

    /// <summary>
    /// Quotes a CSV field if it contains a comma, a quote or a line break; line breaks become spaces.
    /// </summary>
    private static string Csv(string value)
    {
        // A carriage return alone does not trigger quoting; only a newline does, and it is turned
        // into a space.
        bool quote = value.Contains(',', StringComparison.Ordinal)
                   || value.Contains('"', StringComparison.Ordinal)
                   || value.Contains('\n', StringComparison.Ordinal);
        // Example: a"b,c becomes "a""b,c" once its quote is doubled and the field is wrapped in
        // quotes.
        var escaped = value.Replace("\"", "\"\"", StringComparison.Ordinal)
                           .Replace("\n", " ", StringComparison.Ordinal);
        return quote ? $"\"{escaped}\"" : escaped;
    }

    /// <summary>
    /// Grants the Administrators group full control of the quarantine root, and everything below it through
    /// inheritance.
    /// </summary>
    /// <remarks>
    /// Existing grants are left as they are; only the Administrators rule is added or replaced.
    /// </remarks>
    private static bool RelaxAcl(string root)
    {
        try
        {
            var dir = new DirectoryInfo(root);
            var acl = dir.GetAccessControl();

            // A well-known SID is used instead of a group name, so the rule works on systems that
            // use other languages.
            var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            // SetAccessRule replaces any existing allow rule for Administrators and leaves every
            // other rule as it is.
            acl.SetAccessRule(new FileSystemAccessRule(
                administrators,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            dir.SetAccessControl(acl);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            // A false result is reported by Keep as a warning; it never stops the command.
            return false;
        }
    }

    private static string? ArgumentAfter(string[] args, string name)
    {
        // The loop stops one before the end so that args[i + 1] always exists.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }

    /// <summary>Writes everything to two writers at once, so the log names what happened rather than only that it ran.</summary>
    private sealed class TeeWriter : TextWriter
    {
        private readonly TextWriter _first;
        private readonly TextWriter _second;
        public TeeWriter(TextWriter first, TextWriter second) { _first = first; _second = second; }
        public override Encoding Encoding => _first.Encoding;
        /// <summary>
        /// Write(char) covers every overload that is not overridden, so both writers get the same
        /// text.
        /// </summary>
        public override void Write(char value) { _first.Write(value); _second.Write(value); }
        public override void Write(string? value) { _first.Write(value); _second.Write(value); }
        public override void WriteLine(string? value) { _first.WriteLine(value); _second.WriteLine(value); }
    }
}
