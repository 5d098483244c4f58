namespace GalvaLia.Detection.ClamAV;

/// <summary>
/// Runtime configuration for the ClamAV engine.
///
/// The watched roots default to every user profile, the Public folder and the machine-wide staging folders, found at
/// runtime rather than from a hard-coded path list.
/// </summary>
public sealed class ClamAvOptions
{
    /// <summary>Loopback TCP host the clamd daemon listens on.</summary>
    public string Host { get; init; } = "127.0.0.1";

    /// <summary>Loopback TCP port the clamd daemon listens on.</summary>
    public int Port { get; init; } = 3310;

    /// <summary>Per-file scan budget, including the <c>INSTREAM</c> upload.</summary>
    public TimeSpan ScanTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long a freshly-confirmed, healthy <c>PING</c> is reused before the next probe.</summary>
    public TimeSpan AvailabilityCacheDuration { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Files larger than this are not streamed to clamd. Resource-exhaustion guard. Default 24 MiB.</summary>
    public long MaxScanBytes { get; init; } = 24L * 1024 * 1024;

    /// <summary>Coalescing window for an atomic write's create/rename/close event burst into one scan.</summary>
    public TimeSpan DebounceWindow { get; init; } = TimeSpan.FromMilliseconds(750);

    /// <summary>Per-path cooldown after a scan, so rewrite/timestamp churn does not re-occupy the scan lane.</summary>
    public TimeSpan RescanCooldown { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Bounded queue ceiling.</summary>
    public int MaxQueueDepth { get; init; } = 4096;

    /// <summary>Queue depth past which the agent reports itself as catching up rather than monitoring.</summary>
    public int CatchingUpAtDepth { get; init; } = ScanQueue.DefaultCatchingUpAt;

    /// <summary>
    /// Max concurrent clamd scans (slot count).
    /// </summary>
    public int ScanConcurrency { get; init; } = 4;

    /// <summary>Shared slots that bound concurrent clamd scans.</summary>
    public SemaphoreSlim? ClamdSlots { get; init; }

    /// <summary>Internal buffer for each <c>FileSystemWatcher</c>, in bytes. 64 KiB.</summary>
    public int WatcherBufferSize { get; init; } = 64 * 1024;

    /// <summary>Directory roots watched for new and changed files.</summary>
    public IReadOnlyList<string> WatchedPaths { get; init; } = DefaultWatchedPaths();

    /// <summary>
    /// Directory prefixes that are never enqueued or handled. The quarantine store and the ClamAV data directory are
    /// excluded up front so we never scan our own bytes.
    /// </summary>
    public IReadOnlyList<string> ExcludedPaths { get; init; } =
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "GalvaLia", "quarantine"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ClamAV"),
    ];

    /// <summary>
    /// Runs for every new instance, even when WatchedPaths is set in an object initializer, because
    /// property initializers execute before init accessors. The result is a snapshot, so a root
    /// created later is not picked up.
    /// </summary>
    private static IReadOnlyList<string> DefaultWatchedPaths()
    {
        var paths = new List<string>();

        // Every user profile, plus the Public folder. The profile root is derived from the Public folder
        // (%PUBLIC% = <root>\Users\Public) rather than reconstructed from a drive letter, which is wrong on
        // a non-C: install and when the agent runs as SYSTEM.
        string? profilesRoot = ProfilesDirectory();
        if (profilesRoot != null)
        {
            foreach (string profile in SafeEnumerate(profilesRoot))
            {
                string name = Path.GetFileName(profile);
                // These are template or shared entries rather than real users. Public is skipped
                // here and added once, explicitly, after the loop.
                if (!name.Equals("Public", StringComparison.OrdinalIgnoreCase) &&
                    !name.Equals("Default", StringComparison.OrdinalIgnoreCase) &&
                    !name.Equals("Default User", StringComparison.OrdinalIgnoreCase) &&
                    !name.Equals("All Users", StringComparison.OrdinalIgnoreCase))
                {
                    AddIfPresent(profile, ref paths);
                }
            }
            AddIfPresent(Path.Combine(profilesRoot, "Public"), ref paths);
        }

        // Machine-wide staging folders. %SystemRoot%, not a hard-coded "C:\Windows", so the Temp roots follow
        // wherever Windows lives on this machine.
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // GetFolderPath returns an empty string when the folder cannot be resolved, so both Temp
        // roots are skipped then.
        if (!string.IsNullOrWhiteSpace(windows))
        {
            // AddIfPresent drops either Temp root that does not exist on this machine.
            AddIfPresent(Path.Combine(windows, "Temp"), ref paths);
            AddIfPresent(Path.Combine(windows, "SystemTemp"), ref paths);
        }
        // This root also holds the quarantine store and the ClamAV data folder, so it depends on
        // ExcludedPaths to keep our own files out of the scan queue.
        AddIfPresent(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ref paths);
        return paths;
    }

    /// <summary>The user-profiles root (<c>&lt;root&gt;\Users</c>), derived from the known <c>%PUBLIC%</c> path, with a
    /// fallback to the Windows drive's <c>Users</c> folder. Null when neither resolves.</summary>
    private static string? ProfilesDirectory()
    {
        string? publicFolder = Environment.GetEnvironmentVariable("PUBLIC");
        if (!string.IsNullOrWhiteSpace(publicFolder))
        {
            // For example, "C:\Users\Public" gives "C:\Users".
            string? profiles = Path.GetDirectoryName(publicFolder);
            if (!string.IsNullOrWhiteSpace(profiles) && Directory.Exists(profiles))
            {
                return profiles;
            }
        }
        // Fallback: the system drive is where the profiles root normally lives.
        string? root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        if (!string.IsNullOrWhiteSpace(root))
        {
            string fallback = Path.Combine(root, "Users");
            if (Directory.Exists(fallback))
            {
                return fallback;
            }
        }
        return null;
    }

    // Enumerate a directory's subdirectories, tolerating a transient I/O or access failure rather than failing startup.
    private static IEnumerable<string> SafeEnumerate(string root)
    {
        // Returns an empty sequence when listing the root is denied or fails with an I/O error, so
        // startup continues without per-user roots.
        try { return Directory.EnumerateDirectories(root); }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    private static void AddIfPresent(string? path, ref List<string> paths)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return;
        }
        // Duplicates are matched as whole strings, ignoring case only, so two spellings of one
        // folder, such as one with a trailing separator, are both kept.
        if (paths.Exists(p => p.Equals(path, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        paths.Add(path);
    }
}
