using GalvaLia.Detection.Abstractions;
using GalvaLia.Engine.Contract;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;

namespace GalvaLia.Engine.Ipc;

/// <summary>
/// The engine's half of the local IPC contract.
///
/// The engine is a pipe *server*. It owns the pipe, accepts the GUI and sends it a snapshot followed by
/// every detection the journal publishes, along with status, reasoning and scan updates.
///
/// The pipe is ACL'd to SYSTEM, Administrators and interactive sessions.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class EngineIpcServer : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly EngineHost _engine;
    private readonly ILogger _logger;
    private readonly int _maxClients;
    private readonly int _queueDepth;

    // Assigned in Start(), which throws on a second call: two listeners would both attach to
    // the same Journal.Changed, and every detection would reach each GUI twice.
    private CancellationTokenSource? _shutdown;
    private Task? _acceptLoop;
    private Task? _heartbeatLoop;
    private readonly TimeSpan _heartbeat;
    private readonly string _pipeName;

    private readonly List<Session> _sessions = new();
    private readonly Lock _sessionGate = new();

    public int ConnectedClients { get { using (_sessionGate.EnterScope()) return _sessions.Count; } }

    /// <summary>Sessions disconnected for falling behind. A nonzero value means the GUI is too slow to keep up.</summary>
    public long SessionsDropped { get; private set; }

    public EngineIpcServer(EngineHost engine, ILogger? logger = null, int maxClients = 4, int queueDepth = 256, string? pipeName = null, TimeSpan? heartbeat = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
        _logger = logger ?? NullLogger.Instance;
        _maxClients = maxClients;
        _queueDepth = queueDepth;
        _pipeName = pipeName ?? "GalvaLia.Engine.Detections.v1";
        // A zero or negative heartbeat disables the periodic status loop entirely.
        _heartbeat = heartbeat ?? TimeSpan.FromSeconds(1);
    }

    public void Start()
    {
        // A second Start is refused, but after DisposeAsync _acceptLoop stays set, so a disposed
        // server cannot be restarted.
        if (_acceptLoop is not null) throw new InvalidOperationException("EngineIpcServer is already started.");

        _shutdown = new CancellationTokenSource();
        _engine.Journal.Changed += OnDetectionChanged;
        _engine.Journal.Removed += OnDetectionRemoved;
        _engine.DisplayChanged += OnDisplayChanged;
        _engine.StatusChanged += OnStatusChanged;
        _engine.ReasoningChanged += OnReasoningChanged;
        _engine.ScanChanged += OnScanChanged;
        _engine.Forgot += OnForgot;
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_shutdown.Token));
        if (_heartbeat > TimeSpan.Zero) _heartbeatLoop = Task.Run(() => HeartbeatLoopAsync(_shutdown.Token));

        _logger.LogInformation("Engine IPC listening on {Pipe}.", _pipeName);
    }

    /// <summary>
    /// Periodic status + heartbeat. Counters change continuously while the queue is busy;
    /// sending every tick would be noise on a quiet host, so this skips the send when nothing
    /// moved since the last one.
    /// </summary>
    private async Task HeartbeatLoopAsync(CancellationToken cancellationToken)
    {
        var lastSent = -1L;
        try
        {
            using var timer = new PeriodicTimer(_heartbeat);
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                // Without clients, the status is not read and lastSent is not updated. The first
                // tick after a connect therefore still compares against the last value actually
                // sent.
                if (ConnectedClients == 0) continue;

                var status = _engine.Status();
                // Only EventsSeen is compared. A status change that leaves it unchanged goes out
                // through StatusChanged, not here.
                if (status.EventsSeen == lastSent) continue;
                lastSent = status.EventsSeen;
                Broadcast(new EngineMessage { Kind = EngineMessageKind.Status, Status = status });
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream? stream = null;
            try
            {
                // maxClients caps the number of simultaneous pipe instances under this name. When
                // that many are already in use, Create throws, and the catch below logs it and
                // retries after a second.
                stream = NamedPipeServerStreamAcl.Create(
                    _pipeName,
                    PipeDirection.InOut,
                    _maxClients,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.WriteThrough,
                    inBufferSize: 0,
                    outBufferSize: 0,
                    PipeAccess());

                await stream.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                // If WaitForConnectionAsync completes just as shutdown is requested, the connected
                // stream is closed instead of becoming a session that nothing would pump.
                if (cancellationToken.IsCancellationRequested) { stream.Dispose(); break; }

                // The session is registered before the snapshot is taken. A detection published in
                // between is queued after the snapshot rather than lost, so the GUI may see it in
                // both.
                var session = new Session(stream, _queueDepth);
                using (_sessionGate.EnterScope()) _sessions.Add(session);
                _logger.LogInformation("GUI connected. {Count} client(s).", ConnectedClients);

                // Snapshot goes first.
                session.TryEnqueue(new EngineMessage
                {
                    Kind = EngineMessageKind.Snapshot,
                    Detections = _engine.Journal.Snapshot().Select(_engine.ForDisplay).ToList(),
                    Status = _engine.Status(),
                    Reasoning = _engine.ReasoningSnapshot(),
                    // ...and a new session must learn of a scan already running.
                    Scan = _engine.ScanSnapshot(),
                    Forgotten = _engine.ForgottenSnapshot()
                });

                // Both tasks are fire-and-forget. DisposeAsync does not await them, and only
                // cancellation or the stream closing ends them.
                _ = Task.Run(() => PumpSessionAsync(session, cancellationToken), cancellationToken);

                // Hang-up detection: the session is one-way outbound, so a read returning 0 bytes
                // means the GUI closed its handle.
                _ = Task.Run(() => WatchHangUpAsync(session, cancellationToken), cancellationToken);
            }
            catch (OperationCanceledException) { stream?.Dispose(); break; }
            catch (Exception ex)
            {
                stream?.Dispose();
                _logger.LogWarning(ex, "Pipe accept on {Pipe} failed; retrying.", _pipeName);
                // The one-second back-off stops a persistent failure, such as all instances being
                // busy, from spinning the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// The pipe is ACL'd rather than merely local: only SYSTEM, Administrators and interactive
    /// sessions may open it.
    /// </summary>
    internal static PipeSecurity PipeAccess()
    {
        var access = new PipeSecurity();
        access.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                                                PipeAccessRights.FullControl, AccessControlType.Allow));
        access.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                                                PipeAccessRights.FullControl, AccessControlType.Allow));
        access.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                                                PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return access;
    }

    private async Task PumpSessionAsync(Session session, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var message in session.Queue.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                var payload = JsonSerializer.SerializeToUtf8Bytes(message, Json);
                // Frames are a 4-byte length prefix and then UTF-8 JSON, so the limit is 8 MiB of
                // payload. An oversize message is skipped only for this session and the pump moves
                // on to the next queued message. Its header is never written, so the peer's
                // framing stays aligned.
                if (payload.Length > 8388608)
                {
                    _logger.LogWarning("Dropping a {Bytes}-byte frame that exceeds the {Max}-byte limit.", payload.Length, 8388608);
                    continue;
                }

                var header = new byte[4];
                // Big-endian unsigned length. A 300-byte payload gives the header bytes 00 00 01
                // 2C. The cast cannot overflow, because the length was checked against the limit
                // above.
                BinaryPrimitives.WriteUInt32BigEndian(header, (uint)payload.Length);
                await session.Stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
                await session.Stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
                // The header, payload and flush all run in one pump per session. A channel with
                // SingleReader means frames from concurrent broadcasts never interleave on the
                // stream.
                await session.Stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // GUI went away. Expected.
        }
        finally
        {
            // Disposing the stream also faults the hang-up watcher's pending read, which ends it.
            session.Dispose();
            using (_sessionGate.EnterScope()) _sessions.Remove(session);
            _logger.LogInformation("GUI disconnected. {Count} client(s).", ConnectedClients);
        }
    }

    /// <summary>
    /// Holds a one-way outbound session open and completes its queue when the peer closes the pipe,
    /// which a read returning zero bytes signals. Normal engine shutdown cancels this read.
    /// </summary>
    private static async Task WatchHangUpAsync(Session session, CancellationToken cancellationToken)
    {
        try
        {
            var probe = new byte[64];
            // A return of zero means the peer closed its end. Any bytes the GUI does send are read
            // and discarded so the pipe never blocks it.
            while (await session.Stream.ReadAsync(probe, cancellationToken).ConfigureAwait(false) > 0)
            {
                // One-way outbound, but drain anything the GUI writes before closing.
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // Expected when the GUI closes the pipe, at shutdown, or when the stream was
            // disposed before a read started.
        }

        // This runs on every exit path, so a hang-up ends the pump even while the queue is idle.
        session.Queue.Writer.TryComplete();
    }

    private void OnDetectionChanged(DetectionRecord record) =>
        Broadcast(new EngineMessage { Kind = EngineMessageKind.Detection, Detection = _engine.ForDisplay(record) });

    /// <summary>A detection removed from the journal.</summary>
    private void OnDetectionRemoved(DetectionRecord record) =>
        Broadcast(new EngineMessage { Kind = EngineMessageKind.Removed, Detection = record });

    /// <summary>A file the engine stopped protecting.</summary>
    private void OnForgot(ForgottenFile forgotten) =>
        Broadcast(new EngineMessage { Kind = EngineMessageKind.Forgotten, Forgotten = [forgotten] });

    /// <summary>
    /// A detection's display changed after the GUI had already been told about it. Resent as a
    /// <see cref="EngineMessageKind.Detection"/>.
    /// </summary>
    private void OnDisplayChanged(DetectionRecord shown) =>
        Broadcast(new EngineMessage { Kind = EngineMessageKind.Detection, Detection = shown });


    private void OnStatusChanged() =>
        Broadcast(new EngineMessage { Kind = EngineMessageKind.Status, Status = _engine.Status() });

    private void OnReasoningChanged(ReasoningLive live) =>
        Broadcast(new EngineMessage { Kind = EngineMessageKind.Reasoning, Reasoning = live });

    private void OnScanChanged(ScanLive scan) =>
        Broadcast(new EngineMessage { Kind = EngineMessageKind.Scan, Scan = scan });

    /// <summary>
    /// Fan a message out to every client. Non-blocking producer-side: a client whose queue is full
    /// is disconnected rather than allowed to stall the engine. It reconnects and resyncs.
    /// </summary>
    private void Broadcast(EngineMessage message)
    {
        List<Session> snapshot;
        using (_sessionGate.EnterScope())
        {
            // Returning early under the lock avoids copying the list for every event on a host
            // with no GUI attached.
            if (_sessions.Count == 0) return;
            // Enqueueing works on a copy so that the lock is not held during TryEnqueue and
            // logging. A session removed meanwhile just receives a write into its completed
            // channel, which fails.
            snapshot = _sessions.ToList();
        }

        foreach (var session in snapshot)
        {
            // TryWrite fails only when the channel is full (FullMode Wait) or already completed. A
            // session that was already completed is counted as dropped again on every later
            // broadcast until its pump removes it.
            if (!session.TryEnqueue(message))
            {
                // This is incremented outside _sessionGate. Broadcasts raised from different
                // engine events on different threads can race on this counter.
                SessionsDropped++;
                _logger.LogWarning("Dropping a GUI session that fell behind; it will reconnect and resync.");
                // Completing the writer lets the pump drain what is already queued. The pump then
                // leaves ReadAllAsync and its finally disposes the stream and removes the session.
                // The GUI sees the pipe close and reconnects for a fresh snapshot.
                session.Queue.Writer.TryComplete();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Handlers are detached first, so no broadcast starts enqueueing during teardown.
        _engine.Journal.Changed -= OnDetectionChanged;
        _engine.Journal.Removed -= OnDetectionRemoved;
        _engine.DisplayChanged -= OnDisplayChanged;
        _engine.StatusChanged -= OnStatusChanged;
        _engine.ReasoningChanged -= OnReasoningChanged;
        _engine.ScanChanged -= OnScanChanged;
        _engine.Forgot -= OnForgot;
        _shutdown?.Cancel();
        if (_acceptLoop is not null)
        {
            try { await _acceptLoop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        // Only OperationCanceledException ends the heartbeat loop, and it catches that itself, so
        // this await needs no handler.
        if (_heartbeatLoop is not null) await _heartbeatLoop.ConfigureAwait(false);

        using (_sessionGate.EnterScope())
        {
            // This closes sessions whose pumps may still be running. Their finally blocks then
            // call Remove on a cleared list, which is harmless.
            foreach (var session in _sessions) { session.Queue.Writer.TryComplete(); session.Dispose(); }
            _sessions.Clear();
        }

        _shutdown?.Dispose();
    }

    private sealed class Session : IDisposable
    {
        public NamedPipeServerStream Stream { get; }
        public Channel<EngineMessage> Queue { get; }

        public Session(NamedPipeServerStream stream, int depth)
        {
            Stream = stream;
            Queue = Channel.CreateBounded<EngineMessage>(new BoundedChannelOptions(depth)
            {
                FullMode = BoundedChannelFullMode.Wait,   // TryWrite fails rather than dropping the newest
                SingleReader = true
            });
        }

        public bool TryEnqueue(EngineMessage message) => Queue.Writer.TryWrite(message);

        public void Dispose()
        {
            try { Stream.Dispose(); }
            catch (IOException) { }
        }
    }
}
