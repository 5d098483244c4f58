using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace GalvaLia.Response;

/// <summary>
/// Runs a program in another Terminal Services session, as the user signed in there, and waits for
/// it: a window belongs to the session that drew it, so only a process in that session can ask it
/// to close. Needs the service's rights (WTSQueryUserToken is refused to anyone else).
/// </summary>
[SupportedOSPlatform("windows")]
public static class SessionRunner
{
    /// <summary>
    /// The program's exit code, or null when it could not be started or did not finish within
    /// <paramref name="timeout"/> (it is then ended); <paramref name="error"/> says which.
    /// </summary>
    public static int? Run(int session, string exe, string args, TimeSpan timeout, out string error)
    {
        if (!Native.WTSQueryUserToken(session, out var token))
        {
            error = $"no user token for session {session}: {Native.LastError()}";
            return null;
        }
        using (token)
        {
            var startup = new Native.StartupInfo
            {
                Size = System.Runtime.InteropServices.Marshal.SizeOf<Native.StartupInfo>(),
                Desktop = @"winsta0\default",
            };
            var commandLine = new StringBuilder($"\"{exe}\" {args}");
            if (!Native.CreateProcessAsUserW(token, exe, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    Native.CreateNoWindow, IntPtr.Zero, Path.GetDirectoryName(exe), ref startup, out var started))
            {
                error = $"could not start {Path.GetFileName(exe)} in session {session}: {Native.LastError()}";
                return null;
            }
            Native.CloseHandle(started.Thread);
            using var process = new SafeProcessHandle(started.Process, ownsHandle: true);
            if (Native.WaitForSingleObject(process, (uint)Math.Clamp(timeout.TotalMilliseconds, 0, uint.MaxValue - 1)) != Native.WaitObject0)
            {
                Native.TerminateProcess(process, 1);
                error = $"{Path.GetFileName(exe)} in session {session} did not finish within {timeout.TotalSeconds:F0} s and was ended";
                return null;
            }
            Native.GetExitCodeProcess(process, out var code);
            error = "";
            return unchecked((int)code);
        }
    }
}
