using System.IO.Pipes;

using GalvaLia.Common.Crypto;
using GalvaLia.Common.Events;
using GalvaLia.Common.Ipc;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalvaLia.Engine;

/// <summary>
/// Feeds detection from the GalvaLia collector over a named pipe: ETW, and (through the collector's
/// own Sysmon reader, which runs in its service session) Sysmon.
/// </summary>
/// <remarks>
/// Every event arrives signed by the collector. The signature is verified here against the
/// collector's public key; an event that fails verification is dropped, not processed. While no
/// usable key is available, events are processed unverified and that is reported.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CollectorTelemetry
{
    /// <summary>The collector's default public key, written by the collector at install time.</summary>
    public static string PublicKeyPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GalvaLia", "tim.pub");

    private readonly EngineHost _engine;
    private readonly ILogger _logger;
    private readonly string _pipeName;
    private readonly TimeSpan _retryDelay;
    private readonly TelemetrySequence _sequence = new();
    private readonly string _keyPath;
    private GalvaLia.Common.Crypto.Ed25519Verifier? _verifier;
    private string? _keyHex;
    private DateTimeOffset _lastKeyAttempt = DateTimeOffset.MinValue;
    private static readonly TimeSpan KeyRetryInterval = TimeSpan.FromSeconds(10);
    private bool _warnedVerification;
    private bool _warnedNoKey;
    private long _connects;
    private long _received;

    /// <summary>The reader thread's name. Test visibility.</summary>
    public const string ReaderThreadName = "GalvaLia telemetry reader";
    // Whether telemetry arrived on a thread-pool thread, where a bounded queue blocks a POOL thread.
    private long _readOnPool;
    private long _rejected;

    public CollectorTelemetry(
        EngineHost engine,
        ILogger? logger = null,
        string? pipeName = null,
        TimeSpan? retryDelay = null,
        string? keyPath = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
        _logger = logger ?? NullLogger.Instance;
        _pipeName = pipeName ?? "GalvaLia.Collector.SignedEvents.v1";
        _keyPath = keyPath ?? PublicKeyPath;
        _retryDelay = retryDelay ?? TimeSpan.FromMilliseconds(500);
        // The key is NOT required up front: a missing or unreadable key must not stop the engine
        // starting or stop its detection. It is retried as events arrive, and until it loads the
        // events are processed UNVERIFIED and that is reported, rather than silently trusted.
    }

    /// <summary>Events read off the pipe, for status and tests.</summary>
    public long Received => Interlocked.Read(ref _received);

    /// <summary>Events read on a thread-pool thread rather than the reader's own thread. Must stay 0.</summary>
    public long ReadOnPoolThreads => Interlocked.Read(ref _readOnPool);

    /// <summary>Events the collector's sequence shows as never arrived.</summary>
    public long SequenceLost => _sequence.Lost;

    /// <summary>
    /// Starts the reader on ITS OWN THREAD AND RETURNS.
    /// </summary>
    /// <remarks>
    /// The returned task completes only when the reader stops, so startup must not await it: a
    /// reader thread must be joined by nobody, and startup must not depend on the first event.
    /// </remarks>
    public Task RunAsync(CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so awaiting code does not run on the reader thread
        // when the result is set.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                Run(cancellationToken);
                // The task completes only when Run returns, which happens only on cancellation.
                started.TrySetResult();
            }
            catch (Exception exception)
            {
                started.TrySetException(exception);
            }
        })
        {
            // Background, so the reader never keeps the process alive at exit.
            IsBackground = true,
            Name = ReaderThreadName,
            // Above normal so that a busy process does not let the reader fall behind.
            Priority = ThreadPriority.AboveNormal,
        };
        thread.Start();
        return started.Task;
    }

    private void Run(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                ConsumeOnce(cancellationToken);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Collector telemetry connection failed; retrying.");
            }

            // Say plainly that the events are not arriving. Silence here is how the failure hides:
            // everything else about the agent still runs, and only the behaviour core goes dark.
            _engine.SetTelemetry("off",
                $"not connected to the collector on {_pipeName}; is the GalvaLia.Collector service running?");

            // WaitOne returns true when the token is cancelled, so shutdown also ends the pause
            // between retries.
            if (cancellationToken.WaitHandle.WaitOne(_retryDelay))
            {
                break;
            }
        }
    }

    private void ConsumeOnce(CancellationToken cancellationToken)
    {
        using var stream = new NamedPipeClientStream(".", _pipeName, PipeDirection.In, PipeOptions.Asynchronous);
        // Dispose on cancellation rather than threading one token into Connect and Read.
        using var stopOnCancel = cancellationToken.Register(() =>
        {
            try
            {
                // Disposing the stream unblocks a Connect or ReadFrame that is waiting, and its
                // exception is then treated as shutdown by Run.
                stream.Dispose();
            }
            catch (Exception)
            {
                // Disposal during shutdown is not an error worth surfacing.
            }
        });

        while (!stream.IsConnected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The short timeout lets the loop check for cancellation and refresh the "off"
                // status every half second while the collector is absent.
                stream.Connect(500);
            }
            catch (TimeoutException)
            {
                _engine.SetTelemetry("off",
                    $"not connected to the collector on {_pipeName}; is the GalvaLia.Collector service running?");
            }
        }

        // Only the reader thread writes this field.
        _connects++;
        // With no key yet, each new connection rereads the file at once. With a key, the
        // ten-second interval still applies.
        TryLoadKey(force: _verifier is null);
        ReportState();
        _logger.LogInformation(
            "Connected to collector telemetry on {Pipe} (connection {Count}), reading on its own thread.",
            _pipeName, _connects);

        var received = 0L;
        try
        {
            ReadFrames(stream, ref received, cancellationToken);
        }
        finally
        {
            // This runs in finally so that an exception thrown inside ReadFrame does not leave the
            // engine believing the reader is waiting.
            _engine.NoteReaderNotWaiting();
        }
    }

    private void ReadFrames(
        NamedPipeClientStream stream, ref long received, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // These calls bracket only the blocking read, so the engine can tell waiting on the
            // pipe apart from processing an event.
            _engine.NoteReaderWaiting();
            var signed = FrameReader.ReadFrame(stream);
            _engine.NoteReaderNotWaiting();
            // A null frame means the collector closed the pipe. Run then reports "off" and
            // reconnects after the retry delay.
            if (signed is null)
            {
                _logger.LogInformation("Collector closed the pipe after {Count} event(s).", received);
                return;
            }

            received++;
            Interlocked.Increment(ref _received);
            if (Thread.CurrentThread.IsThreadPoolThread)
            {
                Interlocked.Increment(ref _readOnPool);
            }

            // The sequence is noted before verification, so gaps are counted even around events
            // that are later dropped.
            var step = _sequence.Note(signed.Envelope.Sequence);
            if (step.Missing > 0)
            {
                _engine.NoteTelemetryGap(step.Missing);
                _logger.LogWarning(
                    "TELEMETRY GAP: {Missing:N0} event(s) never arrived (collector sequence {From} to {To}{Restart}); {Total:N0} lost since start.",
                    step.Missing, step.ExpectedSequence, signed.Envelope.Sequence,
                    step.CollectorRestarted ? ", the collector restarted" : "", _sequence.Lost);
            }
            else if (step.CollectorRestarted)
            {
                _logger.LogInformation(
                    "The collector restarted (its sequence began again at {Seq}); nothing was lost.",
                    signed.Envelope.Sequence);
            }

            if (!Verify(signed, out var problem))
            {
                // A failed event is DROPPED, not processed.
                _rejected++;
                // The error is logged once per instance, while the status below is refreshed on
                // every rejection with the running count.
                if (!_warnedVerification)
                {
                    _warnedVerification = true;
                    _logger.LogError(
                        "TELEMETRY FAILED VERIFICATION: {Problem}. The event was NOT processed. Either the collector's key does not match the one at {KeyPath}, or the stream has been altered between the collector and this process.",
                        problem, _keyPath);
                }
                _engine.SetTelemetry("degraded",
                    $"connected to the collector on {_pipeName}, but {Interlocked.Read(ref _rejected)} event(s) " +
                    $"FAILED signature verification and were dropped: {problem}. Either the collector key at {_keyPath} does not match, or the stream is being altered.");
                // A rejected event is never passed to Observe.
                continue;
            }

            _engine.Observe(signed.Envelope);
        }
    }

    private bool TryLoadKey(bool force)
    {
        // A failed load is not remembered as success: the next interval tries again, which is what
        // recovers a verifier that was missing while the collector was still installing.
        var now = DateTimeOffset.UtcNow;
        // After an attempt at 0s, an unforced attempt returns false until 10s have passed, whether
        // that earlier attempt succeeded or failed.
        if (!force && now - _lastKeyAttempt < KeyRetryInterval)
        {
            return false;
        }
        // The time is recorded before the read, so a failed read also starts the interval.
        _lastKeyAttempt = now;
        try
        {
            // Trim drops a trailing newline from the file. The comparison ignores case, so the
            // same key in different case does not rebuild the verifier.
            var key = File.ReadAllText(_keyPath).Trim();
            if (_verifier is not null && string.Equals(key, _keyHex, StringComparison.OrdinalIgnoreCase))
            {
                // An unchanged key returns false, which makes Verify reject the event without
                // checking it a second time.
                return false;
            }
            // A malformed hex string or key throws before any field is assigned, so a verifier
            // already in use stays in place.
            var verifier = new Ed25519Verifier(Convert.FromHexString(key));
            var first = _verifier is null;
            _verifier = verifier;
            _keyHex = key;
            // A new key is a new claim; do not stay silent about it.
            _warnedNoKey = false;
            _logger.LogInformation(
                first
                    ? "Telemetry signature verification is ON, using the key at {Path}."
                    : "The collector's key at {Path} changed; verifying against the new one.",
                _keyPath);
            ReportState();
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or FormatException
            or ArgumentException or System.Security.Cryptography.CryptographicException)
        {
            // The warning is given once until a new key loads and resets the flag.
            if (!_warnedNoKey)
            {
                _warnedNoKey = true;
                _logger.LogWarning(exception,
                    "No usable signing key at {Path}, so telemetry cannot be verified. Events are still processed: a missing key is a diagnostic problem, not a reason to stop detecting. Looking again every {Seconds}s.",
                    _keyPath, KeyRetryInterval.TotalSeconds);
            }
            return false;
        }
    }

    // What the status line should say. Connected-but-unverified is NOT the same as healthy: the
    // events are real, so detection is real, but the integrity claim ("the signed chain of events")
    // is not being delivered, and an investigator reading the service should be able to see that.
    private void ReportState()
    {
        if (_verifier is not null)
        {
            _engine.SetTelemetry("live",
                $"ETW and Sysmon via the collector pipe ({_pipeName}); every event's signature is verified");
            return;
        }
        _engine.SetTelemetry("degraded",
            $"ETW and Sysmon via the collector pipe ({_pipeName}); events are NOT signature-verified: " +
            $"no usable collector key at {_keyPath}");
    }

    /// <summary>Events dropped for failing verification. Test visibility.</summary>
    public long RejectedEvents => Interlocked.Read(ref _rejected);

    private bool Verify(SignedEvent signed, out string problem)
    {
        if (_verifier is null)
        {
            // Unforced, so while no key is present the file is read at most once every ten
            // seconds, not once per event.
            TryLoadKey(force: false);
        }

        if (_verifier is null)
        {
            // No key: cannot be checked. It is NOT dropped, because a missing or unreadable key
            // file is a problem with the installation, not with the event, and discarding real
            // behaviour to report a key difficulty would be the wrong trade.
            problem = "";
            return true;
        }

        // If the signature fails once, look again: the key on disk may have changed.
        if (!_verifier.Verify(signed.CanonicalEnvelopeBytes(), signed.Signature) &&
            (!TryLoadKey(force: false) ||
             !_verifier.Verify(signed.CanonicalEnvelopeBytes(), signed.Signature)))
        {
            problem = $"the signature on event {signed.Envelope.Sequence} is not valid for this key";
            return false;
        }
        problem = "";
        return true;
    }
}
