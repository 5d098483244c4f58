using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace GalvaLia.Service;

/// <summary>
/// Runs a program as a standard user would: with this process's token filtered the way UAC filters an
/// administrator's (Administrators deny-only, no privileges but change-notify, medium integrity), and its
/// output captured.
/// </summary>
/// <remarks>
/// An elevated installer otherwise proves only what an elevated account can do; a pipe whose ACL admits
/// Administrators and nobody else looks fine from here and refuses every operator's GUI.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class StandardUserRun
{
    /// <param name="Ran">Whether the program ran to its end under the standard-user token.</param>
    /// <param name="Why">Why it did not, when it did not.</param>
    /// <param name="Output">Everything it wrote to standard output and standard error.</param>
    public sealed record Result(bool Ran, string Why, string Output, int ExitCode = 0);

    public static async Task<Result> RunAsync(string exe, string arguments, TimeSpan timeout)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exe);
        // The restricted token gets the same access as this handle, so assign-primary (to start
        // the process) and adjust-default (to set its integrity) are asked for here.
        if (!OpenProcessToken(GetCurrentProcess(), TokenDuplicate | TokenQuery | TokenAssignPrimary | TokenAdjustDefault, out var own))
            return new Result(false, "this process's token could not be opened: " + LastError(), "");
        nint filtered;
        using (own)
        {
            var administrators = new byte[SecurityIdentifierSize];
            // size is in and out: the buffer's capacity going in, the SID's length coming out.
            var size = administrators.Length;
            if (!CreateWellKnownSid(WinBuiltinAdministratorsSid, 0, administrators, ref size))
                return new Result(false, "the Administrators SID could not be made: " + LastError(), "");
            // Pinned so the address in SidAndAttributes stays valid during CreateRestrictedToken;
            // freed as soon as the new token exists.
            var pinned = GCHandle.Alloc(administrators, GCHandleType.Pinned);
            try
            {
                var disable = new SidAndAttributes { Sid = pinned.AddrOfPinnedObject() };
                // Attributes 0 on an entry to disable makes Administrators deny-only: it still
                // matches deny entries in an ACL but grants nothing.
                if (!CreateRestrictedToken(own, DisableMaxPrivilege | LuaToken, 1, [disable], 0, null, 0, null, out filtered))
                    return new Result(false, "a standard-user token could not be made: " + LastError(), "");
            }
            finally
            {
                pinned.Free();
            }
        }

        // The filtered token is owned from here and closed on every return path below.
        using var token = new SafeAccessTokenHandle(filtered);
        // CreateRestrictedToken keeps the caller's integrity level; without lowering it, the child
        // would pass checks a medium-integrity user fails.
        if (!SetMediumIntegrity(token, out var why))
            return new Result(false, why, "");

        // The client end is inheritable so the child receives it; stdout and stderr share this one
        // pipe, so their text is interleaved as written.
        using var output = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
        var startup = new StartupInfo
        {
            cb = Marshal.SizeOf<StartupInfo>(),
            dwFlags = StartfUseStdHandles,
            hStdOutput = output.ClientSafePipeHandle.DangerousGetHandle(),
            hStdError = output.ClientSafePipeHandle.DangerousGetHandle(),
        };
        var commandLine = new StringBuilder($"\"{exe}\" {arguments}");
        if (!CreateProcessAsUserW(token, null, commandLine, 0, 0, true, CreateNoWindow, 0, null, ref startup, out var info))
            return new Result(false, "the program could not be started with a standard-user token: " + LastError(), "");
        // Our copy of the client end must close once the child holds its own, or the pipe never
        // reaches end-of-file and the read never finishes.
        output.DisposeLocalCopyOfClientHandle();

        using var process = new SafeProcessHandle(info.hProcess, ownsHandle: true);
        // The primary thread's handle is not used, so it is closed at once.
        BoundedProcessRunner.Native.CloseHandle(info.hThread);
        using var reader = new StreamReader(output, Encoding.UTF8);
        var text = reader.ReadToEndAsync();
        // WaitForSingleObject blocks, so it runs on the thread pool. The clamp keeps below
        // uint.MaxValue, which means wait forever; a negative timeout becomes 0, a single check.
        var waited = await Task.Run(() => BoundedProcessRunner.Native.WaitForSingleObject(process, (uint)Math.Clamp(timeout.TotalMilliseconds, 0, uint.MaxValue - 1))).ConfigureAwait(false);
        // Anything but signalled, whether timeout or failure, ends the child and reports what it
        // wrote so far.
        if (waited != 0)
        {
            BoundedProcessRunner.Native.TerminateProcess(process, 1);
            return new Result(false, $"it did not finish within {timeout.TotalSeconds:F0} s", await Captured(text).ConfigureAwait(false));
        }
        // The exit code is read as uint and reinterpreted, e.g. 0xFFFFFFFF becomes -1.
        BoundedProcessRunner.Native.GetExitCodeProcess(process, out var exitCode);
        return new Result(true, "", await Captured(text).ConfigureAwait(false), unchecked((int)exitCode));
    }

    /// <summary>The output once the pipe closes; a program it started may hold the pipe open, so the wait is bounded.</summary>
    private static async Task<string> Captured(Task<string> text)
    {
        try
        {
            // On timeout the output read is left running and an empty string is returned.
            return await text.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return "";
        }
    }

    private static bool SetMediumIntegrity(SafeAccessTokenHandle token, out string why)
    {
        why = "";
        // The returned SID is allocated by the system and must be freed with LocalFree, done in
        // finally below.
        if (!ConvertStringSidToSidW("S-1-16-8192", out var sid))
        {
            why = "the medium-integrity SID could not be made: " + LastError();
            return false;
        }
        try
        {
            var label = new SidAndAttributes { Sid = sid, Attributes = SeGroupIntegrity };
            // The length counts the structure plus the SID it points to.
            var length = Marshal.SizeOf<SidAndAttributes>() + GetLengthSid(sid);
            if (SetTokenInformation(token, TokenIntegrityLevel, ref label, length))
                return true;
            why = "the token could not be lowered to medium integrity: " + LastError();
            return false;
        }
        finally
        {
            LocalFree(sid);
        }
    }

    private static string LastError() => new Win32Exception(Marshal.GetLastWin32Error()).Message;

    private const int SecurityIdentifierSize = 68;
    private const int WinBuiltinAdministratorsSid = 26;
    private const uint TokenDuplicate = 0x2, TokenQuery = 0x8, TokenAssignPrimary = 0x1, TokenAdjustDefault = 0x80;
    private const uint DisableMaxPrivilege = 0x1, LuaToken = 0x4;
    private const int TokenIntegrityLevel = 25;
    private const uint SeGroupIntegrity = 0x20;
    private const int StartfUseStdHandles = 0x100;
    private const uint CreateNoWindow = 0x08000000;

    [StructLayout(LayoutKind.Sequential)]
    private struct SidAndAttributes
    {
        public nint Sid;
        public uint Attributes;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CreateWellKnownSid(int type, nint domain, byte[] sid, ref int size);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CreateRestrictedToken(SafeAccessTokenHandle existing, uint flags, int disableCount,
        SidAndAttributes[] disable, int deleteCount, nint[]? privileges, int restrictCount, SidAndAttributes[]? restrict, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ConvertStringSidToSidW(string sid, out nint result);

    [DllImport("advapi32.dll")]
    private static extern int GetLengthSid(nint sid);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(SafeAccessTokenHandle token, int infoClass, ref SidAndAttributes info, int length);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(SafeAccessTokenHandle token, string? application, StringBuilder commandLine,
        nint processAttributes, nint threadAttributes, bool inheritHandles, uint flags, nint environment, string? directory,
        ref StartupInfo startup, out ProcessInformation information);
}
