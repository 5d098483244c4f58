/*
 * Runs five read-only machine checks in a fixed order and turns the results into a process exit
 * code. Run hands one writer to Section for each check, and Section prints the heading, invokes
 * the check delegate and returns its blocker count. The sum of those counts picks the closing
 * message and decides whether Run returns 0 or 1. Each check reads registry keys, files, processes
 * or an event log channel, then writes indented lines marked OK, !! or a dot for information. A
 * check that throws counts as one blocker and does not end the run.
 */
using Microsoft.Win32;

namespace GalvaLia.Service;

/// <summary>
/// Read-only assessment of what would stop GalvaLia running on this machine.
///
/// Built AFTER the first attempt to run anything on a fresh Windows 10 LTSC
/// image found three blockers that were invisible until they were hit:
///   1. the machine PowerShell execution policy, which overrides -Bypass;
///   2. WDAC deployed in enforce mode, which refuses unsigned binaries;
///   3. Microsoft Defender already present and racing the scanner.
/// None of those are sysmon-related. A checklist that only asked about Sysmon
/// would have reported a clean pass, and the next operator would have met them
/// one at a time, on purpose, exactly as we did.
///
/// This command changes NOTHING. It reads and reports.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class AssessCommand
{
    public static int Run(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // The first match wins and the flag is matched case-insensitively. With no --out, or with
        // --out as the last argument, outPath is null.
        var outPath = ValueAfter(args, "--out");

        // The writer is disposed when Run returns, after the summary lines have been written
        // through it.
        using var tee = new TeeTextWriter(Console.Out, outPath);
        // Typed as TextWriter so the same writer can be handed to every check delegate, whose
        // signature takes TextWriter.
        var w = (TextWriter)tee;

        w.WriteLine("GalvaLia pre-install assessment. READ-ONLY: nothing here changes the machine.");
        w.WriteLine();

        // Running total of blockers from all five sections; any non-zero total makes Run return 1.
        var blockers = 0;

        // The order is fixed, and every section runs even after an earlier one reports blockers or
        // throws, so a single report lists every problem at once.
        blockers += Section(w, "1. Windows build", Build);
        blockers += Section(w, "2. PowerShell execution policy", ExecutionPolicy);
        blockers += Section(w, "3. Code integrity: AppLocker and WDAC", CodeIntegrity);
        blockers += Section(w, "4. Microsoft Defender must be OFF", Defender);
        blockers += Section(w, "5. Sysmon", Sysmon);

        w.WriteLine();
        w.WriteLine("---");
        if (blockers == 0)
        {
            w.WriteLine("No blocker found. Proceed with the install, then run:");
            w.WriteLine("  aegis-service sysmon-verify --strict");
        }
        else
        {
            w.WriteLine($"{blockers} item(s) need attention before this machine can run the demo.");
            w.WriteLine("See the notes above. Nothing was changed.");
        }

        // The exit code carries only pass or fail: 0 when no section counted a blocker and 1
        // otherwise, whatever the total. For example, three blockers still give 1.
        return blockers == 0 ? 0 : 1;
    }

    /// <summary>
    /// Wraps one check: prints its title, runs it and returns its blocker count, with a blank line
    /// after each section to separate it from the next.
    /// </summary>
    private static int Section(TextWriter w, string title, Func<TextWriter, int> check)
    {
        w.WriteLine(title);
        int n;
        try
        {
            n = check(w);
        }
        catch (Exception ex)
        {
            // A check that cannot run is reported, not fatal: the rest of the
            // assessment still has value.
            w.WriteLine($"  ?  this check failed to run: {ex.GetType().Name}: {ex.Message}");
            // Counting a failed check as one blocker keeps an unanswered question from ending in
            // the pass message.
            n = 1;
        }
        w.WriteLine();
        return n;
    }

    /// <summary>
    /// Information only: prints product, version, build with update revision, edition and
    /// installation type, and never counts a blocker. When the key cannot be opened, the
    /// null-conditional reads print empty fields instead of throwing.
    /// </summary>
    private static int Build(TextWriter w)
    {
        var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        w.WriteLine($"  .  {k?.GetValue("ProductName")} {k?.GetValue("DisplayVersion")} " +
                    $"build {k?.GetValue("CurrentBuild")}.{k?.GetValue("UBR")}");
        w.WriteLine($"  .  edition {k?.GetValue("EditionID")}, " +
                    $"installation type {k?.GetValue("InstallationType")}");
        return 0;
    }

    /// <summary>
    /// Checks three policy locations and counts one blocker for each that holds AllSigned or
    /// Restricted, so this check returns between 0 and 3.
    /// </summary>
    private static int ExecutionPolicy(TextWriter w)
    {
        var blockers = 0;

        var keys = new[]
        {
            (hive: "HKLM", path: @"SOFTWARE\Policies\Microsoft\Windows\PowerShell",
                name: "machine, Windows PowerShell 5.1"),
            (hive: "HKCU", path: @"SOFTWARE\Policies\Microsoft\Windows\PowerShell",
                name: "user, Windows PowerShell 5.1"),
            (hive: "HKLM", path: @"SOFTWARE\Policies\Microsoft\PowerShellCore",
                name: "machine, PowerShell 7"),
        };

        foreach (var (hive, path, name) in keys)
        {
            using var k = hive == "HKLM"
                ? Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path)
                : Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path);

            // A missing key, a missing value or a value that is not a string all become null and
            // are reported as not set.
            var policy = k?.GetValue("ExecutionPolicy") as string;
            if (string.IsNullOrWhiteSpace(policy))
            {
                w.WriteLine($"  OK {name}: not set");
                continue;
            }

            // This is an exact, case-sensitive match. Any other value, such as RemoteSigned,
            // Bypass or Unrestricted, is reported as OK.
            var enforcing = policy == "AllSigned" || policy == "Restricted";
            w.WriteLine($"  {(enforcing ? "!! " : "OK ")}{name}: {policy}");

            if (enforcing)
            {
                blockers++;
                w.WriteLine("     A machine policy of AllSigned or Restricted CANNOT be overridden by");
                w.WriteLine("     -ExecutionPolicy Bypass. Reproduced on the development machine.");
                w.WriteLine("     THE DEMO IS UNAFFECTED: use 'aegis-service demo <step>', which is");
                w.WriteLine("     compiled. The .ps1 scripts in scripts/ and demo/ will not run.");
            }
        }

        return blockers;
    }

    /// <summary>
    /// Counts one blocker per AppLocker rule collection in enforce mode, plus at most one for WDAC
    /// however many policy files are found.
    /// </summary>
    private static int CodeIntegrity(TextWriter w)
    {
        var blockers = 0;

        using var appId = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\AppID");
        var appIdStart = appId?.GetValue("Start");

        // AppLocker: a rule collection in enforce mode can refuse our unsigned binaries.
        using var srp = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Policies\Microsoft\Windows\SrpV2");
        // A missing SrpV2 key yields an empty array, which is reported the same way as a key with
        // no collections.
        var collections = srp?.GetSubKeyNames() ?? Array.Empty<string>();
        if (collections.Length == 0)
        {
            w.WriteLine("  OK AppLocker: no rule collections configured");
        }
        else
        {
            foreach (var col in collections)
            {
                using var c = srp!.OpenSubKey(col);
                // 1 = Enforce; anything else is treated as audit or off.
                var mode = c?.GetValue("EnforcementMode");
                // Only an int value of exactly 1 counts. A missing value, a value of another type,
                // or any other number is shown as audit or off.
                var enforcing = mode is int m && m == 1;
                w.WriteLine($"  {(enforcing ? "!! " : "OK ")}AppLocker {col}: " +
                            $"EnforcementMode={mode} ({(enforcing ? "ENFORCING" : "audit or off")})");
                if (enforcing)
                {
                    blockers++;
                    w.WriteLine("     OUR BINARIES ARE UNSIGNED. See docs/DEMO-BOX-LTSC.md for the");
                    w.WriteLine("     exact exception a customer would need.");
                }
            }
            // The AppIDSvc start type is printed only when collections exist, and it never changes
            // the count.
            w.WriteLine($"  .  AppIDSvc start type = {appIdStart} (2 = automatic, 3 = manual, 4 = disabled)");
        }

        // WDAC. Code integrity policies are deployed as SiPolicy.p7b in the
        // CodeIntegrity directory or as .cip files under CiPolicies\Active.
        // This reports PRESENCE only.
        using var ci = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\CI\Policy");
        using var dg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\DeviceGuard");
        // These two values are only printed beside the no-policy line; they never add a blocker.
        var umci = ci?.GetValue("VerifiedAndReputablePolicyState");
        var vbs = dg?.GetValue("EnableVirtualizationBasedSecurity");

        var policyFiles = new List<string>();
        var root = Path.Combine(Environment.SystemDirectory, "CodeIntegrity");
        foreach (var legacy in new[] { Path.Combine(root, "SiPolicy.p7b") })
        {
            if (File.Exists(legacy)) policyFiles.Add(legacy);
        }
        var active = Path.Combine(root, "CiPolicies", "Active");
        if (Directory.Exists(active))
        {
            policyFiles.AddRange(Directory.EnumerateFiles(active, "*.cip"));
        }

        if (policyFiles.Count == 0)
        {
            // Absent values print as 0 through the null-coalescing fallback.
            w.WriteLine($"  OK WDAC: no code integrity policy deployed (VBS={vbs ?? 0}, UMCI={umci ?? 0})");
        }
        else
        {
            // Any number of policy files adds exactly one blocker, because the mode of each policy
            // is not read here.
            blockers++;
            w.WriteLine($"  !! WDAC: {policyFiles.Count} code integrity policy file(s) deployed:");
            foreach (var f in policyFiles) w.WriteLine($"       {f}");
            w.WriteLine("     A policy in ENFORCE mode will refuse our unsigned binaries outright.");
            w.WriteLine("     Check whether it is audit or enforce before installing. This is the");
            w.WriteLine("     one blocker with no workaround short of signing.");
        }

        return blockers;
    }

    /// <summary>
    /// Maps the presence reported by DefenderState to a blocker count: not installed and not
    /// running count 0, while running and any other state count 1.
    /// </summary>
    private static int Defender(TextWriter w)
    {
        var (presence, raw) = DefenderState.Check();
        var start = DefenderState.StartType();

        switch (presence)
        {
            case DefenderPresence.NotInstalled:
                w.WriteLine("  OK Defender is not installed on this edition");
                w.WriteLine($"     {raw}");
                return 0;
            case DefenderPresence.NotRunning:
                w.WriteLine("  OK Defender is not running");
                w.WriteLine($"     {raw}");
                w.WriteLine($"     start type: {start}");
                // An ordinal prefix test on the start-type text. The reboot warning is printed
                // here, but this case still returns 0.
                if (start.StartsWith("automatic", StringComparison.Ordinal))
                {
                    w.WriteLine("  !! It is stopped NOW but will start again after a reboot. Set the");
                    w.WriteLine("     WinDefend service to disabled before relying on this machine.");
                }
                return 0;
            case DefenderPresence.Running:
                w.WriteLine("  !! BLOCKER: Microsoft Defender is RUNNING.");
                w.WriteLine($"     {raw}");
                w.WriteLine("     GalvaLia expects to be the only antivirus on the machine. Two");
                w.WriteLine("     real-time scanners race for every file, and Defender will remove");
                w.WriteLine("     samples before GalvaLia is given the chance to detect them.");
                w.WriteLine("     Stop and disable the WinDefend service.");
                return 1;
            default:
                // Unknown. Stopping here is deliberate: an unverified answer
                // must not read as a pass.
                w.WriteLine("  !! BLOCKER: could not determine whether Defender is running.");
                w.WriteLine($"     {raw}");
                w.WriteLine("     That is not the same as it being off, and this check will not");
                w.WriteLine("     pretend otherwise. Establish the state by hand before installing.");
                return 1;
        }
    }

    /// <summary>
    /// Reports whether Sysmon is present and always returns 0, since an absent Sysmon is the
    /// expected state before install.
    /// </summary>
    private static int Sysmon(TextWriter w)
    {
        // Either process name counts, so the result is true if at least one matching process
        // exists.
        var sysmonRunning =
            System.Diagnostics.Process.GetProcessesByName("Sysmon64").Length > 0 ||
            System.Diagnostics.Process.GetProcessesByName("Sysmon").Length > 0;

        var channelExists = false;
        // Opening a reader on the channel is the test itself. Success marks the channel readable,
        // and an exception of any kind leaves the flag false.
        try
        {
            using var r = new System.Diagnostics.Eventing.Reader.EventLogReader(
                new System.Diagnostics.Eventing.Reader.EventLogQuery(
                    "Microsoft-Windows-Sysmon/Operational",
                    System.Diagnostics.Eventing.Reader.PathType.LogName));
            channelExists = true;
        }
        catch (Exception)
        {
        }

        w.WriteLine($"  .  Sysmon process running: {sysmonRunning}");
        w.WriteLine($"  .  operational channel readable: {channelExists}");

        // Only the both-absent and both-present cases print guidance. A process without a readable
        // channel, or a channel without a process, prints just the two status lines.
        if (!sysmonRunning && !channelExists)
        {
            w.WriteLine("     Sysmon is NOT installed. This is the EXPECTED state for a clean machine.");
            w.WriteLine("     The installer will install it with our configuration.");
            w.WriteLine();
            w.WriteLine("     BEFORE INSTALLING, run 'aegis-service sysmon-verify' and confirm it");
            w.WriteLine("     REFUSES. Then start the engine and confirm the census reports the rules");
            w.WriteLine("     'aegis-service sysmon-rules' counts as unloadable. If it reports them");
            w.WriteLine("     active on a machine with no Sysmon, the");
            w.WriteLine("     telemetry-scope work is wrong and everything resting on it is worthless.");
        }
        else if (sysmonRunning && channelExists)
        {
            w.WriteLine("     Sysmon is ALREADY INSTALLED. We will not touch it: its configuration");
            w.WriteLine("     belongs to whoever put it there. Run 'aegis-service sysmon-verify'");
            w.WriteLine("     (without --strict) to see which of our event ids that config emits.");
        }

        return 0;
    }

    /// <summary>
    /// Returns the argument that follows the first case-insensitive match of flag. For example, {
    /// "assess", "--OUT", "r.txt" } with "--out" gives "r.txt", while { "--out" } gives null
    /// because nothing follows it.
    /// </summary>
    private static string? ValueAfter(string[] args, string flag)
    {
        var i = Array.FindIndex(args, a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
