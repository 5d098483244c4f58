using System.Globalization;
using System.Runtime.Versioning;

namespace GalvaLia.Response;

/// <summary>
/// The process primitives on Windows: NtSuspendProcess and NtResumeProcess act on every thread of
/// the process at once; TerminateProcess ends it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsProcessResponder : IProcessResponder
{
    public bool Suspend(int processId, out string detail)
        => Call(processId, Native.ProcessSuspendResume, Native.NtSuspendProcess, "suspended", out detail);

    public bool Resume(int processId, out string detail)
        => Call(processId, Native.ProcessSuspendResume, Native.NtResumeProcess, "resumed", out detail);

    /// <summary>Waits up to five seconds for the process to be gone, so "ended" means ended.</summary>
    public bool Terminate(int processId, out string detail)
    {
        using var handle = Native.OpenProcess(Native.ProcessTerminate | Native.Synchronize, false, processId);
        if (handle.IsInvalid)
        {
            detail = "could not open the process: " + Native.LastError();
            return false;
        }
        if (!Native.TerminateProcess(handle, 1))
        {
            detail = "TerminateProcess failed: " + Native.LastError();
            return false;
        }
        detail = Native.WaitForSingleObject(handle, 5000) == Native.WaitObject0
            ? "ended"
            : "asked to end, and still exiting after 5 s";
        return true;
    }

    private static bool Call(int processId, uint access, Func<Microsoft.Win32.SafeHandles.SafeProcessHandle, int> call,
        string done, out string detail)
    {
        using var handle = Native.OpenProcess(access, false, processId);
        if (handle.IsInvalid)
        {
            detail = "could not open the process: " + Native.LastError();
            return false;
        }
        int status = call(handle);
        detail = status == 0 ? done : string.Create(CultureInfo.InvariantCulture, $"NTSTATUS 0x{status:X8}");
        return status == 0;
    }
}
