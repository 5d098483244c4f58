/*
 * Runs `sysmon-verify`. It refuses unless the Sysmon probe reports Sysmon present. It then causes,
 * from this process, each Sysmon event id the loaded rules require, and polls Sysmon's log until
 * every caused id is found or the patience runs out. An id whose causing returns a reason, or
 * throws one of the caught exception types, is counted as not caused and is never polled for. The
 * set of arrived ids is recorded against the current Sysmon configuration hash when that hash can
 * be read. The exit code depends on caused ids that did not arrive, and on not-caused ids only
 * under --strict.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using GalvaLia.Detection.Sigma;
using GalvaLia.Engine;
using Microsoft.Win32;

namespace GalvaLia.Service;

/// <summary>
/// <c>sysmon-verify [--strict]</c>: causes, from this process, each Sysmon event id the loaded rules need,
/// reads each one back from Sysmon's log by id, time and actor (<see cref="SysmonVerification.EventQuery"/>),
/// and records the ids that arrived against Sysmon's running configuration
/// (<see cref="SysmonVerification.RecordVerified"/>), which the engine's Sysmon probe then counts.
/// </summary>
/// <remarks>
/// Refuses, exit 1, where Sysmon is not running with a readable log: there is nothing to prove. Exit 1 too
/// when an event was caused and did not arrive; with <c>--strict</c>, also when a needed id could not be caused.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class SysmonVerifyCommand
{
    /// <summary>
    /// This is the total time the polling loop waits for caused events to show up; within it the
    /// log is rechecked about once a second.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);
    /// <summary>
    /// This HKCU subkey is created and deleted to raise the registry events for ids 12 and 13.
    /// </summary>
    private const string ProbeKey = @"Software\GalvaLia\SysmonVerify";

    public static int Run(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var strict = args.Skip(1).Any(a => a.Equals("--strict", StringComparison.OrdinalIgnoreCase));
        // Any argument after the command other than --strict, in any case, is a usage error with
        // exit 2; repeating --strict is accepted.
        if (args.Skip(1).Any(a => !a.Equals("--strict", StringComparison.OrdinalIgnoreCase)))
        {
            Console.Error.WriteLine("usage: aegis-service sysmon-verify [--strict]");
            return 2;
        }

        var probe = SysmonProbe.Probe();
        if (probe.Sysmon != SourceState.Present)
        {
            Console.Error.WriteLine("sysmon-verify REFUSED: there is no Sysmon here to verify.");
            Console.Error.WriteLine("  " + probe.SysmonDetail);
            return 1;
        }

        var rules = Path.Combine(ServiceLayout.FindContentRoot(), "rules");
        var needed = new SigmaRuleLoader(TelemetryProfile.EverySourceAvailable).LoadDirectory(rules)
            .RequiredSysmonEventIds.Order().ToList();
        Console.WriteLine($"The rules under {rules} need Sysmon event id(s): {(needed.Count == 0 ? "none" : string.Join(", ", needed))}.");

        // The time filter starts one second before the first event is caused, leaving a second of
        // slack between this clock and the timestamps the log records.
        var since = DateTime.UtcNow.AddSeconds(-1);
        var caused = new List<int>();
        var notCaused = 0;
        foreach (var id in needed)
        {
            string? why;
            try
            {
                // Cause returns null when the event was caused, or a reason. The listed exception
                // types become the reason too, so one failing id does not stop the rest; any other
                // exception propagates.
                why = Cause(id);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SocketException
                                           or System.ComponentModel.Win32Exception or InvalidOperationException
                                           or System.Security.SecurityException)
            {
                why = ex.Message;
            }
            if (why is null)
                caused.Add(id);
            else
            {
                notCaused++;
                Console.WriteLine($"  id {id,2}: NOT CAUSED ({why})");
            }
        }

        var arrived = new HashSet<int>();
        var deadline = DateTime.UtcNow + Patience;
        // The loop ends once every caused id has arrived or the deadline passes; with nothing
        // caused it never runs.
        while (arrived.Count < caused.Count && DateTime.UtcNow < deadline)
        {
            // Each pass queries only the ids not yet seen, one log query per id.
            foreach (var id in caused.Where(id => !arrived.Contains(id) && Arrived(id, since)))
                arrived.Add(id);
            // The sleep is skipped once everything has arrived, so the loop exits without waiting.
            if (arrived.Count < caused.Count)
                Thread.Sleep(1000);
        }
        foreach (var id in caused)
            Console.WriteLine($"  id {id,2}: caused, {(arrived.Contains(id) ? "ARRIVED" : $"did NOT arrive within {Patience.TotalSeconds:F0} s")}");

        // With no hash, nothing is recorded, but pass or fail is still decided below.
        var hash = SysmonVerification.CurrentConfigHash();
        if (hash is null)
            Console.WriteLine("Sysmon's configuration hash could not be read, so nothing was recorded for the engine to count.");
        else
        {
            try
            {
                // Only ids that arrived are recorded; ids that were not caused and ids that did
                // not arrive are both left out.
                SysmonVerification.RecordVerified(SysmonVerification.VerifiedPath, hash, arrived, DateTimeOffset.UtcNow);
                Console.WriteLine($"Recorded {arrived.Count} verified id(s) for configuration {hash} in {SysmonVerification.VerifiedPath}.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine($"The proof could not be recorded in {SysmonVerification.VerifiedPath} ({ex.Message}); it needs an elevated prompt.");
            }
        }

        // For example, with 5 ids needed, 4 caused and 3 arrived, failed is 4 − 3 = 1, or 1 + 1 =
        // 2 with --strict.
        var failed = caused.Count - arrived.Count + (strict ? notCaused : 0);
        Console.WriteLine(failed == 0
            ? "PASS: every event caused came back from Sysmon."
            : $"FAIL: {failed} needed event id(s) did not come back. The rules that match on them cannot fire here.");
        return failed == 0 ? 0 : 1;
    }

    private static bool Arrived(int id, DateTime since)
    {
        try
        {
            // The query matches the id, events since the start time and this process as actor; any
            // record at all counts as arrival. An EventLogException is treated as not yet arrived,
            // so polling continues until the deadline.
            using var reader = new EventLogReader(new EventLogQuery(SysmonProbe.Channel, PathType.LogName,
                SysmonVerification.EventQuery(id, since, Environment.ProcessId)));
            using var record = reader.ReadEvent();
            return record is not null;
        }
        catch (EventLogException)
        {
            return false;
        }
    }

    /// <summary>Causes one event of <paramref name="id"/> with this process as its actor; null when caused, else why not.</summary>
    private static string? Cause(int id)
    {
        switch (id)
        {
            case 3:
                // A connection to a listener of our own on the loopback address.
                using (var listener = new TcpListener(IPAddress.Loopback, 0))
                {
                    // Port 0 lets the system pick a free port, which is read back from
                    // LocalEndpoint for the connect. The connection is accepted and all three
                    // sockets are disposed before returning.
                    listener.Start();
                    using var client = new TcpClient();
                    client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    using var accepted = listener.AcceptTcpClient();
                }
                return null;
            case 12:
                // Id 12 is raised by creating and then deleting the key. CreateSubKey may return
                // null, hence the conditional dispose; deletion does not throw if the key is
                // already gone.
                Registry.CurrentUser.CreateSubKey(ProbeKey)?.Dispose();
                Registry.CurrentUser.DeleteSubKey(ProbeKey, throwOnMissingSubKey: false);
                return null;
            case 13:
                // Id 13 needs a value set, so the key is created, given a timestamp value, then
                // deleted.
                using (var key = Registry.CurrentUser.CreateSubKey(ProbeKey))
                    key.SetValue("verified", DateTime.UtcNow.ToString("O"));
                Registry.CurrentUser.DeleteSubKey(ProbeKey, throwOnMissingSubKey: false);
                return null;
            case 8 or 10:
                return WithChild(id);
            default:
                // Any other id is reported as not caused with this text, which counts only under
                // --strict.
                return "this command has no way to cause it";
        }
    }

    /// <summary>Opens (10) or starts a do-nothing thread in (8) a child process of ours that waits on its input.</summary>
    private static string? WithChild(int id)
    {
        // cmd.exe with /k and redirected input keeps running while it waits on its input, so it is
        // still alive to be opened. /d skips AutoRun commands and /q turns echo off.
        using var child = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/d /q /k")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;
        try
        {
            // Id 8 opens the child with all access; id 10 asks only for VM read and query
            // information.
            var access = id == 8 ? ProcessAllAccess : ProcessVmRead | ProcessQueryInformation;
            var handle = OpenProcess(access, false, child.Id);
            // A zero handle means the open failed; the reason comes from the last error, kept
            // because the import sets SetLastError.
            if (handle == 0)
                return "the child could not be opened: " + Marshal.GetLastPInvokeErrorMessage();
            try
            {
                // For id 10 the open itself is the event, so nothing more is done.
                if (id == 10)
                    return null;
                // The address of Sleep in this process's kernel32 is used as the thread start in
                // the child, since kernel32 is mapped at the same address in every process of a
                // session. Parameter 0 makes the thread call Sleep(0) and return at once.
                var sleep = GetProcAddress(GetModuleHandleW("kernel32.dll"), "Sleep");
                var thread = CreateRemoteThread(handle, 0, 0, sleep, 0, 0, out _);
                if (thread == 0)
                    return "no thread could be started in the child: " + Marshal.GetLastPInvokeErrorMessage();
                // The code waits up to 5 s for the remote thread to finish; the wait result is
                // ignored and the thread handle is then closed.
                WaitForSingleObject(thread, 5000);
                CloseHandle(thread);
                return null;
            }
            finally
            {
                // The process handle is closed on every path, including the early return for id
                // 10.
                CloseHandle(handle);
            }
        }
        finally
        {
            // The child is killed, and waited on for up to 5 s, whichever way the method returns.
            child.Kill();
            child.WaitForExit(5000);
        }
    }

    /// <summary>
    /// These are the Windows process access rights PROCESS_ALL_ACCESS, PROCESS_VM_READ and
    /// PROCESS_QUERY_INFORMATION.
    /// </summary>
    private const uint ProcessAllAccess = 0x1FFFFF, ProcessVmRead = 0x10, ProcessQueryInformation = 0x400;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string name);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    private static extern nint GetProcAddress(nint module, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateRemoteThread(nint process, nint attributes, nuint stackSize, nint start, nint parameter, uint flags, out uint threadId);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint handle, uint milliseconds);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
