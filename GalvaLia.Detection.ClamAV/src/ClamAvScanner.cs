/*
 * Scans files by asking a clamd daemon over TCP, limits concurrent scans with a semaphore and
 * remembers which files got no verdict. ScanWithOutcomeAsync does the local checks (exclusion,
 * existence, size), takes a slot and sends the path scan under a timeout. It maps the parsed reply
 * to a verdict and updates Unknown; ScanAsync and ScanFolderAsync build on it. IsAvailable and
 * VersionAsync use the shorter Command exchange, and a failed scan clears the cached health.
 */
using System.Net.Sockets;
using System.Text;
using GalvaLia.Detection.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalvaLia.Detection.ClamAV;

/// <summary>
/// Scans files with the local clamd daemon: one <c>zSCAN</c> per file (<see cref="ClamdPathScan"/>),
/// so clamd reads the file where it sits. Files clamd gave no verdict on are kept in
/// <see cref="Unknown"/> for a later retry.
/// </summary>
public sealed class ClamAvScanner : IFileDetector, ITracksUnknownFiles, IDisposable
{
    private readonly ClamAvOptions _options;
    private readonly ILogger _logger;
    /// <summary>
    /// Limits scans in flight. When options supply ClamdSlots, that shared semaphore is used so
    /// several scanners share one limit; otherwise a private one is created.
    /// </summary>
    private readonly SemaphoreSlim _slots;
    private long _daemonFailures;
    /// <summary>
    /// Tick count until which a healthy PING is trusted; 0 forces a fresh probe.
    /// </summary>
    private long _healthyUntilTicks;
    private bool _disposed;

    public ClamAvScanner(ClamAvOptions options, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _logger = logger ?? NullLogger.Instance;
        // Example: a ScanConcurrency of 0 or below still gives one slot.
        _slots = options.ClamdSlots ?? new SemaphoreSlim(Math.Max(1, options.ScanConcurrency));
    }

    public string Name => "clamav";

    /// <summary>The daemon endpoint, "host:port".</summary>
    public string Endpoint => $"{_options.Host}:{_options.Port}";

    /// <summary>Scans the daemon could not answer: refused, dropped or timed out.</summary>
    public long DaemonFailures => Interlocked.Read(ref _daemonFailures);

    /// <summary>Files clamd produced no verdict on.</summary>
    public UnknownFiles Unknown { get; } = new();

    /// <summary>
    /// Whether clamd answers <c>PING</c>. A healthy answer is reused for
    /// <see cref="ClamAvOptions.AvailabilityCacheDuration"/>; a failed one is probed again on the next read.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            if (_disposed) return false;
            // When the cache has expired, the probe blocks the calling thread for up to 5 s;
            // exception types other than those caught below propagate.
            if (DateTime.UtcNow.Ticks < Interlocked.Read(ref _healthyUntilTicks)) return true;
            bool healthy;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                healthy = Command("zPING\0", cts.Token).GetAwaiter().GetResult() == "PONG";
            }
            catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException)
            {
                healthy = false;
            }
            // A healthy reply sets the expiry to now plus the cache duration; a failure stores 0
            // so the next read probes again.
            Interlocked.Exchange(ref _healthyUntilTicks,
                healthy ? (DateTime.UtcNow + _options.AvailabilityCacheDuration).Ticks : 0);
            return healthy;
        }
    }

    /// <summary>Scans one file; returns its detections, empty when clean or not examined.</summary>
    public async Task<IReadOnlyList<DetectionResult>> ScanAsync(string path, CancellationToken cancellationToken)
        => (await ScanWithOutcomeAsync(path, cancellationToken).ConfigureAwait(false)).Hits;

    /// <summary>clamd's version line, "ClamAV 1.2.3/27338/Mon May 11 08:14:02 2026".</summary>
    public Task<string> VersionAsync(CancellationToken cancellationToken) => Command("zVERSION\0", cancellationToken);

    /// <summary>Scans one file and says what came of it: clean, detected, or why there is no verdict.</summary>
    public async Task<ClamFileVerdict> ScanWithOutcomeAsync(string path, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (IsExcluded(path)) return ClamFileVerdict.Skipped(ClamFileOutcome.Excluded);
        if (!File.Exists(path)) return ClamFileVerdict.Skipped(ClamFileOutcome.Absent);
        long length;
        // A file that vanishes or denies access between the existence check and reading its length
        // is treated as absent.
        try { length = new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ClamFileVerdict.Skipped(ClamFileOutcome.Absent); }
        // Files over the limit are recorded in Unknown without contacting clamd.
        if (length > _options.MaxScanBytes)
        {
            Unknown.Unknown(path, $"larger than the {_options.MaxScanBytes} byte scan limit");
            return ClamFileVerdict.Skipped(ClamFileOutcome.TooLarge);
        }

        // The wait sits before the try, so a cancelled wait, which took no slot, is not released
        // in the finally.
        await _slots.WaitAsync(cancellationToken).ConfigureAwait(false);
        string reply;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The scan timeout is linked to the caller's token. Only cancellations the caller did
            // not ask for count as daemon failures; a caller cancellation propagates.
            timeout.CancelAfter(_options.ScanTimeout);
            reply = await ClamdPathScan.SendAsync(_options.Host, _options.Port, path, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or IOException
                                       || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A daemon failure bumps the counter and clears the health cache, so IsAvailable
            // probes again.
            Interlocked.Increment(ref _daemonFailures);
            Interlocked.Exchange(ref _healthyUntilTicks, 0);
            Unknown.Unknown(path, $"clamd on {Endpoint} did not answer: {ex.Message}");
            _logger.LogWarning("clamd on {Endpoint} could not scan {Path}: {Error}", Endpoint, path, ex.Message);
            return new ClamFileVerdict(ClamFileOutcome.NoVerdict, [], false, $"clamd on {Endpoint} did not answer: {ex.Message}");
        }
        finally
        {
            _slots.Release();
        }

        var (outcome, why) = ClamdPathScan.Parse(reply);
        switch (outcome)
        {
            case ClamFileOutcome.Clean:
                // A clean or detected verdict removes the file from Unknown, so it is not retried.
                Unknown.Known(path);
                return ClamFileVerdict.Skipped(ClamFileOutcome.Clean);
            case ClamFileOutcome.Detected:
                Unknown.Known(path);
                return new ClamFileVerdict(ClamFileOutcome.Detected, [Result(path, why)], false, why);
            default:
                // Any other reply is recorded with NULs, line breaks and spaces trimmed from both
                // ends.
                Unknown.Unknown(path, "clamd gave no verdict: " + reply.Trim('\0', '\r', '\n', ' '));
                return new ClamFileVerdict(ClamFileOutcome.NoVerdict, [], false, "clamd gave no verdict: " + reply.Trim('\0', '\r', '\n', ' '));
        }
    }

    /// <summary>Scans every file in <paramref name="directory"/>, and below it when <paramref name="recursive"/>.</summary>
    public async Task<IReadOnlyList<DetectionResult>> ScanFolderAsync(string directory, bool recursive,
        CancellationToken cancellationToken)
    {
        var hits = new List<DetectionResult>();
        // Files are enumerated lazily and scanned one at a time, so a folder scan holds at most
        // one slot and checks cancellation before each file.
        var files = Directory.EnumerateFiles(directory, "*",
            recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            hits.AddRange(await ScanAsync(file, cancellationToken).ConfigureAwait(false));
        }
        return hits;
    }

    /// <summary>
    /// Example: signature S gives the rule id "clamav:S", with the path and signature as matched
    /// fields; every hit has High severity.
    /// </summary>
    private static DetectionResult Result(string path, string signature) => new(
        DetectorName: "clamav",
        RuleId: "clamav:" + signature,
        RuleName: signature,
        Author: "ClamAV",
        Severity: DetectionSeverity.High,
        Description: $"ClamAV signature {signature} matched {path}.",
        TechniqueIds: [],
        MatchedFields: new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["TargetFilename"] = path,
            ["Signature"] = signature,
        },
        References: []);

    /// <summary>Sends one NUL-terminated command and reads the reply to its NUL.</summary>
    private async Task<string> Command(string command, CancellationToken cancellationToken)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(_options.Host, _options.Port, cancellationToken).ConfigureAwait(false);
        using var stream = client.GetStream();
        // Commands are sent byte for byte, so callers pass the z prefix and the closing NUL
        // themselves.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(command), cancellationToken).ConfigureAwait(false);
        var buffer = new byte[256];
        var reply = new StringBuilder();
        int read;
        // Reads 256-byte chunks until a NUL arrives or the connection closes, keeping only the
        // text before the NUL; "PONG\0" yields "PONG".
        while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            var zero = Array.IndexOf(buffer, (byte)0, 0, read);
            reply.Append(Encoding.ASCII.GetString(buffer, 0, zero >= 0 ? zero : read));
            if (zero >= 0) break;
        }
        return reply.ToString().Trim();
    }

    private bool IsExcluded(string path) => _options.ExcludedPaths.Any(excluded =>
    {
        // Trailing separators are trimmed and a match must end at a separator. So C:\Temp\
        // excludes C:\Temp\a.exe but not C:\Temporary\a.exe, and a prefix that trims to empty
        // excludes nothing.
        var prefix = excluded.TrimEnd('\\', '/');
        return prefix.Length > 0 && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
               && (path.Length == prefix.Length || path[prefix.Length] is '\\' or '/');
    });

    public void Dispose()
    {
        // Only sets the flag: later scans throw ObjectDisposedException and IsAvailable returns
        // false.
        _disposed = true;
    }
}
