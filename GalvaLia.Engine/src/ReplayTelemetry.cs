using GalvaLia.Common.Events;
using GalvaLia.Reasoning.Io;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalvaLia.Engine;

/// <summary>
/// Feeds the engine a recorded capture.
/// </summary>
/// <remarks>
/// It loops the file and times events out at a fixed gap rather than their real
/// cadence, so it is a stand-in for capture, not a faithful re-run of the recorded
/// session. The status latch marks that down, because a killchain computed from this
/// path is not computed from live telemetry and must not be presented as if it were.
/// </remarks>
public sealed class ReplayTelemetry
{
    private readonly EngineHost _engine;
    private readonly string _path;
    private readonly TimeSpan _gap;
    private readonly bool _loop;
    private readonly ILogger _logger;

    public ReplayTelemetry(
        EngineHost engine,
        string path,
        TimeSpan? gap = null,
        bool loop = true,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _engine = engine;
        _path = path;
        // Two seconds between events when no gap is given, whatever the capture's own spacing.
        _gap = gap ?? TimeSpan.FromSeconds(2);
        _loop = loop;
        _logger = logger ?? NullLogger.Instance;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            // Said plainly, instead of a FileNotFoundException nobody reads.
            _engine.SetTelemetry("off",
                $"replay capture not found: {_path}");
            _logger.LogError("Replay capture not found at {Path}.", _path);
            return;
        }
        // Stated before the first event is read, so every scenario the rest of
        // this run produces is already marked as replayed.
        _engine.SetTelemetry("degraded",
            $"REPLAY of {Path.GetFileName(_path)}, not live capture");
        _logger.LogWarning(
            "Telemetry is a REPLAY of {Path}. This is not live capture; "
            + "the collector is not attached.", _path);
        do
        {
            // One fresh reader per pass.
            var reader = new RawEventReader();
            // Reopened each pass so a looped run starts again from the first line.
            using var stream = new StreamReader(_path);
            DateTimeOffset? captureStart = null;
            // Taken per pass, so each loop lands its events at the time it starts rather than
            // repeating old times.
            var replayStart = DateTimeOffset.Now;

            foreach (var e in reader.Read(stream))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                // Captures are days or weeks old, so relative time is rebased to replay
                // start. Otherwise the killchain's recency filter ages everything out.
                // The first event read is the capture's start.
                captureStart ??= e.Timestamp;
                var rebased = e with
                {
                    Timestamp = replayStart + (e.Timestamp - captureStart.Value),
                };
                // Rebased events keep their relative spacing in timestamp, though delivery uses
                // the fixed gap.
                _engine.Observe(rebased);
                try
                {
                    await Task.Delay(_gap, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
            if (!_loop)
            {
                break;
            }
            try
            {
                // A 20-second pause between passes before the capture is replayed again.
                await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
        while (!cancellationToken.IsCancellationRequested);
    }
}
