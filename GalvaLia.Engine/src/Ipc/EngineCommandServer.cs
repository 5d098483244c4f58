using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text.Json;
using GalvaLia.Engine.Contract;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GalvaLia.Engine.Ipc;

/// <summary>
/// The engine's command pipe: one <see cref="EngineCommand"/> per connection, answered with one
/// <see cref="EngineCommandResult"/>, framed like the push pipe. The command runs as
/// <see cref="EngineHost.ExecuteAsync"/> with the client's account name, a token cancelled when the
/// client hangs up, and a way to do file work under the client's own identity. ACL'd like
/// <see cref="EngineIpcServer"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class EngineCommandServer : IAsyncDisposable
{
    private readonly EngineHost _engine;
    private readonly ILogger _logger;
    private readonly string _pipeName;
    private readonly int _maxClients;
    private CancellationTokenSource? _shutdown;
    private Task? _acceptLoop;

    public EngineCommandServer(EngineHost engine, ILogger? logger = null, string? pipeName = null, int maxClients = 8)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
        _logger = logger ?? NullLogger.Instance;
        _pipeName = pipeName ?? EngineCommandClient.DefaultPipeName;
        _maxClients = maxClients;
    }

    public void Start()
    {
        // The accept loop is never cleared, so Start works only once per instance, even after
        // DisposeAsync.
        if (_acceptLoop is not null) throw new InvalidOperationException("EngineCommandServer is already started.");
        _shutdown = new CancellationTokenSource();
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_shutdown.Token));
        _logger.LogInformation("Engine commands listening on {Pipe}.", _pipeName);
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream? stream = null;
            try
            {
                // Each connection gets a fresh pipe instance. Connections still being served count
                // toward _maxClients, so once that many are busy, Create fails and the loop
                // retries after a second.
                stream = NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut, _maxClients,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, EngineIpcServer.PipeAccess());
                await stream.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                var connected = stream;
                // Ownership passes to ServeAsync, so the catch blocks below must not dispose a
                // pipe that is being served.
                stream = null;
                // ServeAsync disposes the stream itself. DisposeAsync waits only for the accept
                // loop, and a connection in progress ends through the shutdown token.
                _ = Task.Run(() => ServeAsync(connected, cancellationToken), CancellationToken.None);
            }
            catch (OperationCanceledException) { stream?.Dispose(); break; }
            catch (Exception ex)
            {
                stream?.Dispose();
                _logger.LogWarning(ex, "Command pipe accept on {Pipe} failed; retrying.", _pipeName);
                // The pause keeps a failure that repeats from spinning the loop, and shutdown
                // still ends it at once.
                try { await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream stream, CancellationToken shutdown)
    {
        await using (stream.ConfigureAwait(false))
        {
            try
            {
                var request = await EngineCommandClient.ReadFrameAsync(stream, shutdown).ConfigureAwait(false);
                // A null frame gets no answer, and the pipe is closed.
                if (request is null) return;
                var command = JsonSerializer.Deserialize<EngineCommand>(request)
                              ?? throw new JsonException("the command was the JSON literal null");

                // The client sends nothing after its command, so a read that ends means it hung up.
                using var hangUp = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
                // The watcher is not awaited and may outlive this scope. Cancelling the disposed
                // source is caught there.
                _ = WatchHangUpAsync(stream, hangUp);

                // The work delegate runs under the client's identity, so file access is checked
                // against the caller's rights rather than the engine's.
                var result = await _engine.ExecuteAsync(command, CallerOf(stream), hangUp.Token,
                    work => stream.RunAsClient(() => work())).ConfigureAwait(false);

                var payload = JsonSerializer.SerializeToUtf8Bytes(result);
                var header = new byte[4];
                // The answer is a four-byte big-endian length and then the payload: a 300-byte
                // payload gets the header 00 00 01 2C.
                BinaryPrimitives.WriteUInt32BigEndian(header, (uint)payload.Length);
                // The writes use the shutdown token, not hangUp, and a client that has gone shows
                // up as an IOException.
                await stream.WriteAsync(header, shutdown).ConfigureAwait(false);
                await stream.WriteAsync(payload, shutdown).ConfigureAwait(false);
                await stream.FlushAsync(shutdown).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // The client went away, or the engine is stopping.
            }
            catch (JsonException ex)
            {
                // Only the message is logged, without the exception.
                _logger.LogWarning("A command on {Pipe} could not be read: {Error}", _pipeName, ex.Message);
            }
        }
    }

    private static async Task WatchHangUpAsync(NamedPipeServerStream stream, CancellationTokenSource hangUp)
    {
        try
        {
            var probe = new byte[64];
            while (await stream.ReadAsync(probe, hangUp.Token).ConfigureAwait(false) > 0) { }
            // A read of zero bytes is the end of the stream, meaning the client closed its end.
            hangUp.Cancel();
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // When ServeAsync finishes first, hangUp is already disposed.
            try { hangUp.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>The client's account, as the pipe reports it; audit lines name who asked.</summary>
    private static string CallerOf(NamedPipeServerStream stream)
    {
        try { return stream.GetImpersonationUserName(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The command still runs when the name cannot be read, and the audit line then names
            // no account.
            return "a local client";
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The loop is cancelled first, then awaited, and only then is the token source disposed.
        _shutdown?.Cancel();
        if (_acceptLoop is not null)
        {
            try { await _acceptLoop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        _shutdown?.Dispose();
    }
}
