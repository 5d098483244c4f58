/*
 * Scans a live process's memory with the compiled YARA rules. It opens the pid with query and read
 * rights and checks that the process has not exited. It also checks that the process's image path
 * still equals `imagePath`. It then walks the address space with `VirtualQueryEx` from address
 * zero, reading each committed, accessible region into a fresh buffer and handing it to
 * `YaraScanner.ScanRegion`. Reading stops once the byte or time budget in `MemoryScanLimits` is
 * spent, and each rule name is reported at most once across all regions. The process handle is
 * closed in a `finally`, however the scan ends.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using GalvaLia.Detection.Abstractions;

namespace GalvaLia.Detection.Yara;

/// <summary>
/// Reads a running process's committed, readable memory region by region and puts each region through
/// the whole YARA corpus (<see cref="YaraScanner.ScanRegion"/>), within a <see cref="MemoryScanLimits"/>
/// budget. The process is first confirmed to still run <c>imagePath</c>, so a reused pid is not scanned
/// in its place.
/// </summary>
public static class ProcessMemoryScanner
{
    /// <summary>
    /// Access rights asked of `OpenProcess`. Query rights serve `GetExitCodeProcess` and the
    /// image-name lookup; VM read serves `ReadProcessMemory`.
    /// </summary>
    private const uint ProcessQueryInformation = 0x0400;
    private const uint ProcessVmRead = 0x0010;
    /// <summary>
    /// `MEM_COMMIT`. Regions in any other state have no backing pages and are passed over.
    /// </summary>
    private const uint MemCommit = 0x1000;
    /// <summary>
    /// `PAGE_NOACCESS`. A region whose protection has this bit or the guard bit is skipped rather
    /// than read.
    /// </summary>
    private const uint PageNoAccess = 0x01;
    private const uint PageGuard = 0x100;
    /// <summary>
    /// `ERROR_ACCESS_DENIED`. It is the only `OpenProcess` failure reported as `AccessDenied`;
    /// every other error code is reported as `NotRunning`.
    /// </summary>
    private const int ErrorAccessDenied = 5;

    public static ProcessMemoryScan Scan(YaraScanner yara, int processId, string imagePath, MemoryScanLimits limits)
    {
        ArgumentNullException.ThrowIfNull(yara);
        ArgumentNullException.ThrowIfNull(limits);
        var process = OpenProcess(ProcessQueryInformation | ProcessVmRead, false, (uint)processId);
        if (process == 0)
        {
            // Valid because the import sets `SetLastError = true`; the code is read before any
            // other call can overwrite it.
            var error = Marshal.GetLastWin32Error();
            return Empty(error == ErrorAccessDenied ? MemoryScanOutcome.AccessDenied : MemoryScanOutcome.NotRunning,
                new Win32Exception(error).Message);
        }
        try
        {
            // If `GetExitCodeProcess` itself fails, this check is passed over and the scan goes on
            // to the identity check.
            if (GetExitCodeProcess(process, out var exit) && exit != 259 /* STILL_ACTIVE */)
                return Empty(MemoryScanOutcome.NotRunning, "");
            var running = ImageOf(process);
            // Both paths are normalised with `GetFullPath` and compared ignoring case. An
            // unreadable image name counts as a mismatch, with its own detail text.
            if (running is null || !string.Equals(Path.GetFullPath(running), Path.GetFullPath(imagePath), StringComparison.OrdinalIgnoreCase))
                return Empty(MemoryScanOutcome.IdentityMismatch, running is null ? "its image could not be read" : "it runs " + running);

            var hits = new List<DetectionResult>();
            // Rule names already reported. A rule that matches in several regions yields only its
            // first hit.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            long bytes = 0;
            int regions = 0, unreadable = 0;
            var truncated = false;
            var clock = Stopwatch.StartNew();
            var label = $"{Path.GetFileName(imagePath)} (pid {processId}) memory";
            // Struct size passed to `VirtualQueryEx`, so the native side fills exactly this
            // layout.
            var size = (nuint)Marshal.SizeOf<MemoryBasicInformation>();
            nuint address = 0;
            // `VirtualQueryEx` returns 0 once the address is past the last region, which ends the
            // walk.
            while (VirtualQueryEx(process, address, out var region, size) != 0)
            {
                // Computed before the region is examined, so skipped and unreadable regions still
                // move the walk forward.
                var next = region.BaseAddress + region.RegionSize;
                if (region.State == MemCommit && (region.Protect & (PageNoAccess | PageGuard)) == 0 && region.Protect != 0)
                {
                    // The budget is checked before each readable region, not during a read. For
                    // example, with `MaxBytes` 100 MB and 100 MB already read, the next readable
                    // region sets `truncated` and stops the walk.
                    if (bytes >= limits.MaxBytes || clock.Elapsed >= limits.MaxDuration)
                    {
                        truncated = true;
                        break;
                    }
                    // The read length is the smallest of the region size, the per-region cap and
                    // the bytes left in the total budget. Example: a 64 MB region with a 16 MB cap
                    // and 10 MB left reads 10 MB, and the next line marks the scan truncated.
                    var length = (int)Math.Min((ulong)region.RegionSize, (ulong)Math.Min(limits.MaxRegionBytes, limits.MaxBytes - bytes));
                    if ((ulong)length < (ulong)region.RegionSize) truncated = true;
                    var buffer = new byte[length];
                    // A failed call that still copied some bytes counts as read. Only the first
                    // `read` bytes of the buffer are scanned.
                    if (ReadProcessMemory(process, region.BaseAddress, buffer, (nuint)length, out var read) || read > 0)
                    {
                        regions++;
                        bytes += (long)read;
                        foreach (var hit in yara.ScanRegion(buffer, (int)read, label).Matches)
                            if (seen.Add(hit.RuleName)) hits.Add(hit);
                    }
                    else
                    {
                        // Counts regions where nothing at all could be read.
                        unreadable++;
                    }
                }
                // Stops if the next address does not move forward, which happens when base plus
                // size wraps past the top of the address space.
                if (next <= address) break;
                address = next;
            }
            // `Truncated` wins over `Scanned` whenever any region was cut short or the budget ran
            // out.
            return new ProcessMemoryScan(truncated ? MemoryScanOutcome.Truncated : MemoryScanOutcome.Scanned,
                hits, bytes, regions, unreadable, "");
        }
        finally
        {
            // Runs on every path after a successful `OpenProcess`, including the early identity
            // returns.
            CloseHandle(process);
        }
    }

    /// <summary>
    /// The result for a scan that read nothing: no hits and zero counters, with only the outcome
    /// and detail set.
    /// </summary>
    private static ProcessMemoryScan Empty(MemoryScanOutcome outcome, string detail) =>
        new(outcome, Array.Empty<DetectionResult>(), 0, 0, 0, detail);

    /// <summary>
    /// Uses a 1024-character buffer; `length` goes in as the capacity and comes back as the
    /// characters written. Returns null when the call fails, for instance when the path does not
    /// fit.
    /// </summary>
    private static string? ImageOf(nint process)
    {
        var name = new StringBuilder(1024);
        var length = (uint)name.Capacity;
        return QueryFullProcessImageName(process, 0, name, ref length) ? name.ToString(0, (int)length) : null;
    }

    /// <summary>
    /// Must mirror the native memory-information layout field for field, because `VirtualQueryEx`
    /// writes into it by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryBasicInformation
    {
        public nuint BaseAddress;
        public nuint AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        public nuint RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(nint process, out uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nuint VirtualQueryEx(nint process, nuint address, out MemoryBasicInformation buffer, nuint length);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(nint process, nuint address, byte[] buffer, nuint size, out nuint read);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder name, ref uint size);
}
