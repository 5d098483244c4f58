/*
 * Asks the Restart Manager which processes hold a path and sorts the holders into a verdict. Judge
 * starts a session, registers the single file, and calls RmGetList once with no buffer to learn
 * the count and again to fill it. The session is ended in every case. Holders that are services or
 * critical count as Windows, and holders this process cannot open for query count as signed
 * applications.
 */
using System.Runtime.InteropServices;

namespace GalvaLia.Detection.Abstractions;

/// <summary>
/// Who holds a file that could not be opened, asked of the Restart Manager.
/// </summary>
public static class FileHolders
{
    const int CchRmMaxAppName = 255, CchRmMaxSvcName = 63, CchRmSessionKey = 32;
    const int RmService = 3, RmCritical = 1000;

    [StructLayout(LayoutKind.Sequential)]
    struct RmUniqueProcess
    {
        public int ProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct RmProcessInfo
    {
        public RmUniqueProcess Process;
        /// <summary>
        /// Each name buffer gets one extra character for the terminating NUL.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)] public string AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)] public string ServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    static extern int RmStartSession(out uint session, int flags, System.Text.StringBuilder key);

    [DllImport("rstrtmgr.dll")]
    static extern int RmEndSession(uint session);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    static extern int RmRegisterResources(uint session, uint files, string[] names, uint applications, nint processes, uint services, nint serviceNames);

    [DllImport("rstrtmgr.dll")]
    static extern int RmGetList(uint session, out uint needed, ref uint count, [In, Out] RmProcessInfo[]? list, ref uint rebootReasons);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint handle);

    /// <summary>The verdict on whoever holds <paramref name="path"/>, with their names; Unknown when the question cannot be asked.</summary>
    public static FileHolding Judge(string path)
    {
        try
        {
            // The session key buffer is sized for the key plus its NUL.
            if (RmStartSession(out var session, 0, new System.Text.StringBuilder(CchRmSessionKey + 1)) != 0)
                return new FileHolding(HolderVerdict.Unknown, null);
            try
            {
                if (RmRegisterResources(session, 1, [path], 0, 0, 0, 0) != 0)
                    return new FileHolding(HolderVerdict.Unknown, null);
                uint count = 0, reasons = 0;
                int result = RmGetList(session, out var needed, ref count, null, ref reasons);
                // A successful first call that reports nothing needed means no holder, and the
                // second call is skipped.
                if (result == 0 && needed == 0) return new FileHolding(HolderVerdict.NotHeld, null);
                var list = new RmProcessInfo[needed];
                count = needed;
                if (RmGetList(session, out needed, ref count, list, ref reasons) != 0)
                    return new FileHolding(HolderVerdict.Unknown, null);
                // The second call can report fewer entries than were allocated, so only the first
                // count entries are used.
                if (count == 0) return new FileHolding(HolderVerdict.NotHeld, null);
                var held = list.Take((int)count).ToArray();
                // Names read like "app.exe (pid 4321)", joined by commas.
                var names = string.Join(", ", held.Select(p => $"{p.AppName} (pid {p.Process.ProcessId})"));
                // Order matters: "all Windows" is tested first. With one service and one process
                // that CanQuery opens, both tests fail and the verdict is HeldByOther.
                if (held.All(p => p.ApplicationType is RmCritical or RmService))
                    return new FileHolding(HolderVerdict.HeldByWindows, names);
                // PROCESS_QUERY_LIMITED_INFORMATION is refused only for protected processes when we are elevated.
                if (held.All(p => p.ApplicationType is RmCritical or RmService || !CanQuery(p.Process.ProcessId)))
                    return new FileHolding(HolderVerdict.HeldBySignedApplication, names);
                return new FileHolding(HolderVerdict.HeldByOther, names);
            }
            finally
            {
                RmEndSession(session);
            }
        }
        catch (Exception)
        {
            // Any exception, including a failure to load rstrtmgr.dll, gives Unknown.
            return new FileHolding(HolderVerdict.Unknown, null);
        }
    }

    static bool CanQuery(int processId)
    {
        // Only whether a handle opens matters; it is closed straight away.
        var handle = OpenProcess(0x1000, false, processId);
        if (handle == 0) return false;
        CloseHandle(handle);
        return true;
    }
}
