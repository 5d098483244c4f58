/*
 * Resolves a process's image path at start: the kernel is asked first, and the first command-line
 * token is used only when no handle opens or the query returns nothing. The returned source names
 * the route taken, or None when neither gave a path.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using GalvaLia.Common.Events;

namespace GalvaLia.Collector.Enrichment;

/// <summary>
/// The full image path of a process at its start: asked of the kernel (QueryFullProcessImageName)
/// while the process is still there, otherwise taken from the first token of its command line when
/// that is an absolute path.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ImagePathResolver
{
    public static (string? Path, ImagePathSource Source) Resolve(int pid, string? cmdline)
    {
        nint process = OpenProcess(QueryLimitedInformation, false, (uint)pid);
        if (process != 0)
        {
            try
            {
                var buffer = new StringBuilder(1024);
                int size = buffer.Capacity;
                // The size is passed in as the 1,024-character capacity and comes back as the
                // written length, so a longer path makes the query fail and falls through to the
                // command line.
                if (QueryFullProcessImageNameW(process, 0, buffer, ref size) && size > 0)
                    return (buffer.ToString(0, size), ImagePathSource.Kernel);
            }
            finally { CloseHandle(process); }
        }

        string? first = FirstToken(cmdline);
        // A relative token such as "notepad.exe" fails this check and yields None.
        return first is not null && System.IO.Path.IsPathFullyQualified(first)
            ? (first, ImagePathSource.Cmdline)
            : (null, ImagePathSource.None);
    }

    private static string? FirstToken(string? cmdline)
    {
        if (string.IsNullOrWhiteSpace(cmdline)) return null;
        var text = cmdline.TrimStart();
        if (text[0] == '"')
        {
            int close = text.IndexOf('"', 1);
            // A close index above 1 rejects an empty quoted token (""), and an unterminated quote
            // returns null.
            return close > 1 ? text[1..close] : null;
        }
        int space = text.IndexOf(' ');
        // An unquoted "C:\a b\x.exe" yields "C:\a".
        return space < 0 ? text : text[..space];
    }

    private const uint QueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(nint process, uint flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
