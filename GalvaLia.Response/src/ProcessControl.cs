using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalvaLia.Response;

/// <summary>What the product can find out about a process's windows, session and descendants.</summary>
[SupportedOSPlatform("windows")]
public static class ProcessControl
{
    /// <summary>
    /// Posts WM_CLOSE to every visible top-level window of <paramref name="pid"/> on this desktop,
    /// which asks the program to close the way its own close button does. Returns how many windows
    /// were asked.
    /// </summary>
    public static int CloseWindowsOf(int pid)
    {
        int asked = 0;
        Native.EnumWindows((window, _) =>
        {
            Native.GetWindowThreadProcessId(window, out var owner);
            if (owner == pid && Native.IsWindowVisible(window)
                && Native.PostMessageW(window, Native.WmClose, IntPtr.Zero, IntPtr.Zero))
                asked++;
            return true;
        }, IntPtr.Zero);
        return asked;
    }

    /// <summary>The Terminal Services session the process runs in, or null when it cannot be read.</summary>
    public static int? SessionOf(int pid) => Native.ProcessIdToSessionId(pid, out var session) ? session : null;

    /// <summary>The process and every process below it, parents before their children.</summary>
    public static IReadOnlyList<int> TreeOf(int pid) => [pid, .. Below(pid, ProcessIdentity.StartedAt(pid), null)];

    /// <summary>
    /// What <paramref name="pid"/> started, and what those started, parents first: the processes
    /// whose parent is that pid and which started after <paramref name="started"/>. A child keeps
    /// its parent's pid after the parent has exited, which is how it is found then. Children of a
    /// later process that reused the pid are left out.
    /// </summary>
    public static IReadOnlyList<int> StartedBy(int pid, DateTimeOffset started)
    {
        var reused = ProcessIdentity.StartedAt(pid) is { } currentStart && currentStart - started > TimeSpan.FromSeconds(2) ? currentStart : (DateTimeOffset?)null;
        return Below(pid, started, reused);
    }

    /// <summary>
    /// Breadth-first below <paramref name="root"/>. A child counts only if it started no earlier
    /// than its parent (a parent pid can name an older process that exited before the pid was reused).
    /// </summary>
    private static List<int> Below(int root, DateTimeOffset? rootStarted, DateTimeOffset? before)
    {
        var parents = Snapshot();
        var found = new List<int>();
        var seen = new HashSet<int> { root };
        var queue = new Queue<(int Pid, DateTimeOffset? Started, DateTimeOffset? Before)>();
        queue.Enqueue((root, rootStarted, before));
        while (queue.Count > 0)
        {
            var (parent, parentStarted, limit) = queue.Dequeue();
            foreach (var (child, childParent) in parents)
            {
                if (childParent != parent || !seen.Add(child)) continue;
                var childStarted = ProcessIdentity.StartedAt(child);
                if (childStarted is { } c && (c < parentStarted - TimeSpan.FromSeconds(1) || c >= limit)) continue;
                found.Add(child);
                queue.Enqueue((child, childStarted, null));
            }
        }
        return found;
    }

    /// <summary>Every running process with its parent's pid.</summary>
    private static List<(int Pid, int Parent)> Snapshot()
    {
        var list = new List<(int, int)>();
        using var snapshot = Native.CreateToolhelp32Snapshot(Native.SnapProcess, 0);
        if (snapshot.IsInvalid) return list;
        var entry = new Native.ProcessEntry32 { Size = Marshal.SizeOf<Native.ProcessEntry32>() };
        for (bool more = Native.Process32FirstW(snapshot, ref entry); more; more = Native.Process32NextW(snapshot, ref entry))
            list.Add((entry.ProcessId, entry.ParentProcessId));
        return list;
    }
}
