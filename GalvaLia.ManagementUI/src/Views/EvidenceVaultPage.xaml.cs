/*
 * Lists the on-disk evidence stores under the machine-wide GalvaLia data folder, each with a
 * description and a live status line. The constructor builds one Record per store through the File
 * and Directory helpers. They probe the path once, when the page is created, and report absence,
 * size and write time, entry count, or an access denial. The list is never refreshed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using Microsoft.UI.Xaml.Controls;

namespace GalvaLia.ManagementUI.Views;

public sealed partial class EvidenceVaultPage : Page
{
    /// <summary>
    /// CommonApplicationData is the all-users data folder, so every account looks at the same
    /// stores.
    /// </summary>
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalvaLia");

    private sealed record Record(string Name, string Detail, string State);

    public EvidenceVaultPage()
    {
        this.InitializeComponent();

        Records.ItemsSource = new List<Record>
        {
            File("Detection journal",  "detections.jsonl", "Every detection with its rules, authors, severity, the model's explanation, and what was done about it."),
            File("Response audit",     "actions.jsonl",    "Every quarantine and containment attempt, including the refusals and the reason for each."),
            File("Suspension register","suspended.jsonl",  "Processes currently held suspended, and enough to resume each one."),
            Directory("Quarantine store","quarantine",         "Files moved out of harm's way, kept so they can be restored."),
            File("Telemetry public key","tim.pub",           "The public half of the collector's Ed25519 key. GalvaLia.Verifier uses it to check every event's signature and the hash chain between them."),
            Directory("Service logs",   "logs",            "What the collector and engine did, including every check that failed."),
        };
    }

    // Read-only, and exception-producing calls are how "present but unreadable to us" is found out.
    private static Record File(string name, string leaf, string detail)
    {
        string p = Path.Combine(Root, leaf);
        // The name is fully qualified because this class's own File helper hides System.IO.File
        // here.
        if (!System.IO.File.Exists(p))
            return new(name, detail, $"{p} -- NOT PRESENT on this machine");

        var fi = new FileInfo(p);
        // Invariant culture fixes the number and date format, so 1234567 bytes shows as
        // "1,234,567". LastWriteTime is local time.
        return new(name, detail,
            string.Format(CultureInfo.InvariantCulture, "{0} -- {1:N0} bytes, last written {2:yyyy-MM-dd HH:mm:ss}",
                          p, fi.Length, fi.LastWriteTime));
    }

    private static Record Directory(string name, string leaf, string detail)
    {
        string p = Path.Combine(Root, leaf);
        if (!System.IO.Directory.Exists(p))
            return new(name, detail, $"{p} -- NOT PRESENT on this machine");
        try
        {
            int entries = System.IO.Directory.GetFileSystemEntries(p).Length;
            // The suffix is chosen by count: 1 gives "1 entry", while 0 or 3 give "0 entries" and
            // "3 entries".
            return new(name, detail, $"{p} -- {entries} entr{(entries == 1 ? "y" : "ies")}");
        }
        catch (UnauthorizedAccessException)
        {
            return new(name, detail,
                $"{p} -- present, and not readable by this user. That is the store's ACL doing its job.");
        }
    }
}
