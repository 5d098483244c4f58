/*
 * P/Invoke declarations and the constants they take, for opening a process by id, reading its
 * image path, times and exit code, checking its critical flag, and suspending, resuming or
 * terminating it. They also walk a process snapshot, find and close a process's windows, and start
 * a process in a user's session. Most handles come back as SafeHandle types, so they close on
 * dispose. CloseHandle takes raw handles such as those in ProcessInformation. Functions declared
 * with SetLastError let LastError read their failure, but the ntdll functions return an NTSTATUS
 * instead, where 0 means success.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GalvaLia.Response;

/// <summary>The Win32 and native calls the process and folder classes here make.</summary>
internal static class Native
{
    /// <summary>
    /// Access rights for OpenProcess, ORed together as a call needs. Synchronize is the right
    /// WaitForSingleObject needs.
    /// </summary>
    public const uint ProcessTerminate = 0x0001;
    public const uint ProcessSuspendResume = 0x0800;
    public const uint ProcessQueryLimited = 0x1000;
    public const uint Synchronize = 0x00100000;
    /// <summary>
    /// GetExitCodeProcess reports StillActive for a running process; a process that exited with
    /// code 259 reads the same.
    /// </summary>
    public const uint StillActive = 259;
    /// <summary>
    /// WaitForSingleObject returns this once the process has exited and its handle is signalled.
    /// </summary>
    public const uint WaitObject0 = 0;

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int processId);

    /// <summary>
    /// size is in and out: the buffer's capacity in chars going in, and the length written coming
    /// back.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, char[] name, ref int size);

    /// <summary>
    /// Times are FILETIME values in 100-ns ticks, read as longs; the creation time tells a process
    /// apart from a later one given the same pid.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint code);

    /// <summary>ProcessBreakOnTermination: nonzero for a process whose end stops the machine.</summary>
    public const int ProcessBreakOnTermination = 29;

    /// <summary>
    /// With ProcessBreakOnTermination as infoClass, info is a 4-byte value, so size is 4.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern int NtQueryInformationProcess(SafeProcessHandle process, int infoClass, out uint info, int size, out int returned);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ProcessIdToSessionId(int processId, out int sessionId);

    [DllImport("ntdll.dll")]
    public static extern int NtSuspendProcess(SafeProcessHandle process);

    [DllImport("ntdll.dll")]
    public static extern int NtResumeProcess(SafeProcessHandle process);

    /// <summary>
    /// With this flag CreateToolhelp32Snapshot ignores the processId argument.
    /// </summary>
    public const uint SnapProcess = 0x2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ProcessEntry32
    {
        /// <summary>
        /// Size must be set to the struct's marshalled size before Process32FirstW, or the call
        /// fails.
        /// </summary>
        public int Size;
        public uint Usage;
        public int ProcessId;
        /// <summary>
        /// IntPtr keeps the field pointer-sized, so the layout matches on both 32- and 64-bit
        /// processes.
        /// </summary>
        public IntPtr DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public int ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        /// <summary>
        /// An inline buffer of 260 chars, marshalled in place and not as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern SafeFileHandle CreateToolhelp32Snapshot(uint flags, int processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool Process32FirstW(SafeFileHandle snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool Process32NextW(SafeFileHandle snapshot, ref ProcessEntry32 entry);

    /// <summary>
    /// Returning false stops EnumWindows early; the delegate has to stay referenced until the call
    /// returns.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr window, out int processId);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(IntPtr window);

    /// <summary>
    /// PostMessageW queues the message and returns without waiting for the window to act on it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool PostMessageW(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    public const uint WmClose = 0x0010;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQueryUserToken(int sessionId, out SafeAccessTokenHandle token);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct StartupInfo
    {
        /// <summary>
        /// Size must hold the struct's marshalled size, or CreateProcessAsUserW rejects it.
        /// </summary>
        public int Size;
        public string? Reserved;
        public string? Desktop;
        public string? Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved2Pointer, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public int ProcessId, ThreadId;
    }

    public const uint CreateNoWindow = 0x08000000;

    /// <summary>
    /// commandLine is a StringBuilder because CreateProcess may write into its command-line buffer,
    /// which an immutable string cannot allow.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CreateProcessAsUserW(SafeAccessTokenHandle token, string application, System.Text.StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment,
        string? currentDirectory, ref StartupInfo startup, out ProcessInformation information);

    [DllImport("kernel32.dll")]
    public static extern bool CloseHandle(IntPtr handle);

    /// <summary>The system's message for the last error of a call just made.</summary>
    public static string LastError() => new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError()).Message;
}
