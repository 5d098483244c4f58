using System.Globalization;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace GalvaLia.Response;

/// <summary>
/// Whether a process id still names the process a record saw, and whether it is one the product
/// must leave alone. A pid alone is reused; the image and the start time together are not.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ProcessIdentity
{
    /// <summary>How far a recorded start may differ from the one Windows reports (event times are taken apart).</summary>
    private static readonly TimeSpan StartSlack = TimeSpan.FromSeconds(2);

    /// <summary>The core Windows processes the machine stops without, by file name in System32.</summary>
    private static readonly HashSet<string> CoreProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe", "services.exe", "lsass.exe", "lsaiso.exe",
    };

    /// <summary>The full image path of a running process, or null when it cannot be opened.</summary>
    public static string? ImagePath(int pid)
    {
        using var handle = Native.OpenProcess(Native.ProcessQueryLimited, false, pid);
        return handle.IsInvalid ? null : ImageOf(handle);
    }

    /// <summary>When the process started, or null when it cannot be opened.</summary>
    public static DateTimeOffset? StartedAt(int pid)
    {
        using var handle = Native.OpenProcess(Native.ProcessQueryLimited, false, pid);
        return handle.IsInvalid ? null : StartOf(handle);
    }

    /// <summary>
    /// True while <paramref name="pid"/> is still running <paramref name="image"/>, and, when
    /// <paramref name="started"/> is given, the one that started then. Otherwise <paramref name="why"/>
    /// says what became of it.
    /// </summary>
    public static bool StillIs(int pid, string image, DateTimeOffset? started, out string why)
    {
        using var handle = Native.OpenProcess(Native.ProcessQueryLimited, false, pid);
        if (handle.IsInvalid || !Native.GetExitCodeProcess(handle, out var code) || code != Native.StillActive)
        {
            why = $"process {pid} has exited";
            return false;
        }
        var currentImage = ImageOf(handle);
        if (currentImage is null || !SamePath(currentImage, image))
        {
            why = $"process {pid} is now {currentImage ?? "a program whose path cannot be read"}, not {image}: the pid was reused";
            return false;
        }
        if (started is { } expected && StartOf(handle) is { } actual && (actual - expected).Duration() > StartSlack)
        {
            why = string.Create(CultureInfo.InvariantCulture,
                $"process {pid} started at {actual.ToLocalTime():yyyy-MM-dd HH:mm:ss}, not at {expected.ToLocalTime():yyyy-MM-dd HH:mm:ss}: the pid was reused");
            return false;
        }
        why = "";
        return true;
    }

    /// <summary>True for a pid the product never acts on whatever it runs: the system's own and this process.</summary>
    public static bool IsProtectedPid(int pid, out string why)
    {
        why = pid switch
        {
            <= 0 => "it is the system idle process",
            4 => "it is the System process",
            _ when pid == Environment.ProcessId => "it is this product's own process",
            _ => "",
        };
        return why.Length > 0;
    }

    /// <summary>
    /// True for a process the machine needs: a protected pid, one Windows marks critical, or a core
    /// Windows process running from System32.
    /// </summary>
    public static bool IsProtectedProcess(int pid, string? image, out string why)
    {
        if (IsProtectedPid(pid, out why)) return true;
        using (var handle = Native.OpenProcess(Native.ProcessQueryLimited, false, pid))
        {
            if (!handle.IsInvalid
                && Native.NtQueryInformationProcess(handle, Native.ProcessBreakOnTermination, out var critical, sizeof(uint), out _) == 0
                && critical != 0)
            {
                why = "Windows marks it critical: ending it stops the machine";
                return true;
            }
        }
        if (!string.IsNullOrWhiteSpace(image) && CoreProcesses.Contains(Path.GetFileName(image))
            && SamePath(Path.GetDirectoryName(image) ?? "", Environment.GetFolderPath(Environment.SpecialFolder.System)))
        {
            why = $"{Path.GetFileName(image)} is a core Windows process";
            return true;
        }
        why = "";
        return false;
    }

    private static string? ImageOf(SafeProcessHandle handle)
    {
        var buffer = new char[1024];
        int size = buffer.Length;
        return Native.QueryFullProcessImageNameW(handle, 0, buffer, ref size) ? new string(buffer, 0, size) : null;
    }

    private static DateTimeOffset? StartOf(SafeProcessHandle handle)
        => Native.GetProcessTimes(handle, out var creation, out _, out _, out _) ? DateTimeOffset.FromFileTime(creation) : null;

    private static bool SamePath(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
