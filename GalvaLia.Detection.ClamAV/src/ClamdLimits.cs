using System.Globalization;

namespace GalvaLia.Detection.ClamAV;

/// <summary>
/// The limits clamd applies to a scan request, read out of its <c>clamd.conf</c>. This is the
/// service's own copy of that file, since it is the one clamd reads.
/// </summary>
/// <remarks>
/// <para>A file clamd refuses to unpack is not a clean file: clamd never searched it. Clamd walks
/// a container at most <c>MaxRecursion</c> levels deep, skips any file over <c>MaxFileSize</c> and
/// stops once a request's content passes <c>MaxScanSize</c>.</para>
/// <para>Where the config file says nothing, the limits are clamd's defaults.</para>
/// </remarks>
public sealed record ClamdLimits(long MaxFileSize, long MaxScanSize, int MaxRecursion, int MaxFiles,
    string Source)
{
    /// <summary>Clamd's default ceiling on one file's size. Zero means no limit.</summary>
    private const long DefaultMaxFileSize = 104857600L;

    /// <summary>Clamd's default ceiling on everything scanned for one request. Zero means no limit.</summary>
    private const long DefaultMaxScanSize = 419430400L;

    /// <summary>Clamd's default depth of nested containers. Zero means no limit.</summary>
    private const int DefaultMaxRecursion = 17;

    /// <summary>Clamd's default number of files scanned from one request. Zero means no limit.</summary>
    private const int DefaultMaxFiles = 10000;

    /// <summary>How many scans the service runs at once when the config file says nothing.</summary>
    private const int DefaultMaxThreads = 10;

    /// <summary>How long one scan may run when the config file says nothing.</summary>
    private const int DefaultMaxScanTimeMs = 120000;

    /// <summary>How many scans the watcher should keep in flight, so the pool clamd has is the one in use.</summary>
    public int MaxThreads { get; init; } = DefaultMaxThreads;

    /// <summary>How long clamd allows one scan to run before it abandons it.</summary>
    public TimeSpan MaxScanTime { get; init; } = TimeSpan.FromMilliseconds(DefaultMaxScanTimeMs);

    /// <summary>
    /// Reads the limits the service is configured with, or returns <c>null</c> when they cannot be
    /// found, in which case the caller should fall back to clamd's own defaults.
    /// </summary>
    /// <remarks>
    /// The service's registered command line gives the executable, and the <c>clamd.conf</c> beside
    /// it is what this reads: <c>MaxFileSize</c> and <c>MaxScanSize</c> as a number with an optional
    /// <c>K</c>, <c>M</c> or <c>G</c> suffix, and <c>MaxRecursion</c>, <c>MaxFiles</c>,
    /// <c>MaxThreads</c> and <c>MaxScanTime</c> as plain counts. Deriving the file from the command
    /// line means the reading is of whichever clamd this host actually runs.
    /// </remarks>
    public static ClamdLimits? Read(string serviceName = "clamd")
    {
        try
        {
            using var service = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + serviceName);
            // With no service key or no string ImagePath, this host has no registered clamd to
            // read limits from.
            if (service?.GetValue("ImagePath") is not string imagePath)
            {
                return null;
            }

            var exePath = ExePath(imagePath);
            var directory = exePath is null ? null : Path.GetDirectoryName(exePath);
            if (directory is null)
            {
                return null;
            }

            var conf = Path.Combine(directory, "clamd.conf");
            // A missing clamd.conf beside the executable returns null, so the caller keeps clamd's
            // defaults rather than this parser's.
            return File.Exists(conf) ? Parse(File.ReadAllLines(conf), conf) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                  or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>Parses a <c>clamd.conf</c>'s limits out of <paramref name="lines"/>.</summary>
    public static ClamdLimits Parse(string[] lines, string source)
    {
        long fileSize = DefaultMaxFileSize;
        long scanSize = DefaultMaxScanSize;
        int recursion = DefaultMaxRecursion;
        int files = DefaultMaxFiles;
        int threads = DefaultMaxThreads;
        long scanTimeMs = DefaultMaxScanTimeMs;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Blank lines and lines starting with '#' carry no setting; a key that is itself
            // commented out is skipped here and leaves its default in place.
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            // A null separator array splits on any whitespace, and the limit of two keeps
            // everything after the key together as its value.
            var parts = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                continue;
            }

            // Keys match case-sensitively, and an unknown key is ignored. When a key appears
            // twice, the later line wins.
            switch (parts[0])
            {
                case "MaxFileSize":
                    if (Size(parts[1]) is { } f)
                    {
                        fileSize = f;
                    }

                    break;
                case "MaxScanSize":
                    if (Size(parts[1]) is { } s)
                    {
                        scanSize = s;
                    }

                    break;
                case "MaxRecursion":
                    if (int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var r))
                    {
                        recursion = r;
                    }

                    break;
                case "MaxFiles":
                    if (int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                    {
                        files = n;
                    }

                    break;
                case "MaxThreads":
                    // A thread count of zero is refused, since the watcher sizes its concurrency
                    // from it; the other counts accept zero, which clamd reads as no limit.
                    if (int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var t)
                        && t > 0)
                    {
                        threads = t;
                    }

                    break;
                case "MaxScanTime":
                    // The time is read as milliseconds, so "120000" gives a two-minute
                    // MaxScanTime.
                    if (long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var ms))
                    {
                        scanTimeMs = ms;
                    }

                    break;
            }
        }

        return new ClamdLimits(fileSize, scanSize, recursion, files, source)
        {
            MaxThreads = threads,
            MaxScanTime = TimeSpan.FromMilliseconds(scanTimeMs),
        };
    }

    /// <summary>One sentence stating the limits, for a log line a person will read.</summary>
    public string Describe()
    {
        // Zero is clamd's "no limit", so it is worded as such rather than as a count of zero.
        var depth = MaxRecursion == 0 ? "with no depth limit" : $"{MaxRecursion} levels deep";
        var count = MaxFiles == 0 ? "any number of" : MaxFiles.ToString("N0", CultureInfo.InvariantCulture);
        return $"clamd unpacks archives up to {Mb(MaxScanSize)} of content, {depth} " + $"and {count} files, " +
               $"and skips any file, or file inside an archive, over {Mb(MaxFileSize)} (from {Source})";
    }

    /// <summary>A size in megabytes, or "any size" when there is no limit at all.</summary>
    private static string Mb(long bytes)
    {
        // Whole megabytes, rounded down: 419430400 bytes reads as 400 MB.
        return bytes != 0 ? $"{bytes / 1048576L} MB" : "any size";
    }

    /// <summary>A clamd size: a count with an optional <c>K</c>, <c>M</c> or <c>G</c> suffix.</summary>
    private static long? Size(string value)
    {
        value = value.Trim();
        if (value.Length == 0)
        {
            return null;
        }

        // Only a final K, M or G is read as a suffix, scaled by 1024, so "25M" is 25 × 1048576 =
        // 26214400 bytes; any other final character leaves the whole value to be read as digits.
        var scale = char.ToUpperInvariant(value[^1]) switch
        {
            'K' => 1024L,
            'M' => 1024L * 1024,
            'G' => 1024L * 1024 * 1024,
            _ => 1L,
        };
        var digits = scale == 1 ? value : value[..^1];
        // NumberStyles.None refuses a sign, spaces and separators, so a negative or malformed size
        // keeps the default rather than becoming a limit.
        return long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? n * scale
            : null;
    }

    /// <summary>
    /// The executable out of a service's <c>ImagePath</c>, which is a command line: either a path
    /// read up to its <c>.exe</c>, or one <c>"quoted"</c>, often as
    /// <c>"C:\clamd.exe" --config-file "C:\clamd.conf"</c>.
    /// </summary>
    private static string? ExePath(string image)
    {
        // ImagePath may hold variables such as %ProgramFiles%, which must be expanded before a
        // directory can be taken from it.
        image = Environment.ExpandEnvironmentVariables(image.Trim());
        if (image.StartsWith('"'))
        {
            var close = image.IndexOf('"', 1);
            // An unclosed quote or an empty pair of quotes yields no path.
            return close <= 1 ? null : image[1..close];
        }

        var exe = image.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // An unquoted path is cut just after its first ".exe", so any arguments that follow are
        // dropped; a path with no ".exe" yields null.
        return exe <= 0 ? null : image[..(exe + 4)];
    }
}
