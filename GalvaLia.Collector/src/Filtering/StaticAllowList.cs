using System.Collections.Frozen;

namespace GalvaLia.Collector.Filtering;

/// <summary>
/// A case-insensitive, frozen-set allow-list of well-known benign Windows process
/// image names. Membership is one O(1) hash lookup — cheap enough to run inline,
/// on every received event, before any allocation or serialization work.
/// </summary>
public sealed class StaticAllowList
{
    /// <summary>
    /// The default list.
    /// </summary>
    public static readonly FrozenSet<string> DefaultEntries = new[]
    {
        "svchost.exe",
        "services.exe",
        "lsass.exe",
        "wininit.exe",
        "csrss.exe",
        "smss.exe",
        "dwm.exe",
        "winlogon.exe",
        "fontdrvhost.exe",
        "ctfmon.exe",
        "sihost.exe",
        "runtimebroker.exe",
        "searchindexer.exe",
        "wmiprvse.exe",
        "spoolsv.exe",
        "audiodg.exe",
        "conhost.exe",
        "compatTelRunner.exe",
        "MoUsoCoreWorker.exe",
        "TiWorker.exe",
        "TrustedInstaller.exe",
        "MusNotification.exe",
        "MusNotificationUx.exe",
        "DiagTrack.exe",
        "DeviceCensus.exe",
        "DllHost.exe",
        "GameBarPresenceWriter.exe",
    }.Select(s => s.ToLowerInvariant()).ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    private readonly FrozenSet<string> _entries;

    public StaticAllowList()
        : this(DefaultEntries)
    {
    }

    /// <summary>
    /// A caller-supplied set keeps its own comparer, so case-insensitive matching holds only if
    /// that set was built with one.
    /// </summary>
    public StaticAllowList(FrozenSet<string> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        _entries = entries;
    }

    /// <summary>
    /// Case-insensitive membership test. Accepts either a bare image name or a full
    /// path — only the filename (after the last separator) is compared.
    /// </summary>
    public bool IsAllowed(string imageName)
    {
        // Null, empty or whitespace names are never allowed, so events without an image name
        // always go on to the later filters.
        if (string.IsNullOrWhiteSpace(imageName))
        {
            return false;
        }

        ReadOnlySpan<char> span = imageName.AsSpan();
        // Both separators are accepted, so "C:\Windows\System32\svchost.exe" and
        // "C:/Windows/svchost.exe" both reduce to "svchost.exe".
        int sep = span.LastIndexOfAny('\\', '/');
        if (sep >= 0)
        {
            // A path ending in a separator leaves an empty name, which matches no entry.
            span = span[(sep + 1)..];
        }

        return _entries.Contains(span.ToString());
    }
}
