using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using GalvaLia.Engine.Contract;

namespace GalvaLia.Engine.Ipc;

/*
 * Client half of the engine's detections pipe. Endpoint: GalvaLia.Engine.Detections.v1.
 *
 * ReadAsync never returns on its own: it keeps the connection alive and reconnects
 * every retryDelay after the engine stops or restarts. ConnectionChanged fires on the
 * transitions; the caller must subscribe BEFORE ReadAsync to observe the first connect.
 */

/// <summary>
/// Connects to the engine and yields its detections. Never completes on its own.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class EngineClient(string? pipeName = null, TimeSpan? retryDelay = null)
{
    private readonly string _pipeName = pipeName ?? "GalvaLia.Engine.Detections.v1";
    private readonly TimeSpan _retryDelay = retryDelay ?? TimeSpan.FromSeconds(2);

    /// <summary>`True` when connected to the engine, `false` when (re)connecting. Subscribe before calling <see cref="ReadAsync"/>.</summary>
    public event Action<bool>? ConnectionChanged;

    public async IAsyncEnumerable<EngineMessage> ReadAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        for (;;)
        {
            NamedPipeClientStream stream;
            try
            {
                stream = new NamedPipeClientStream(
                    ".", // local
                    _pipeName,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous);
                await stream.ConnectAsync(cancellationToken).ConfigureAwait(false);
                // Only a successful connect raises true; repeated connect failures raise nothing.
                ConnectionChanged?.Invoke(true);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of our own token ends the loop; any other cancellation
                // propagates.
                yield break;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Engine not running yet, or mid-restart.
                try { await Task.Delay(_retryDelay, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { yield break; }
                // The retry delay applies on every failure, so an absent engine is polled every
                // retryDelay, 2 seconds by default.
                continue;
            }

            var cancelled = false;
            await using (stream.ConfigureAwait(false))
            {
                for (;;)
                {
                    EngineMessage? message;
                    try { message = await ReadFrameAsync(stream, cancellationToken).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        cancelled = true;
                        break;
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
                    {
                        // A malformed frame is treated like a dropped link: the stream is closed
                        // and reconnected, never resumed mid-frame.
                        break; // lost connection
                    }

                    if (message is null) break; // engine stopped
                    yield return message;
                }
            }

            // False is raised after the stream has been disposed, including when the read ended by
            // cancellation.
            ConnectionChanged?.Invoke(false);
            if (cancelled) yield break;
            // Waiting before reconnecting keeps an engine that drops at once from being
            // reconnected in a tight loop.
            try { await Task.Delay(_retryDelay, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { yield break; }
        }
    }

    /*
     * Reads one frame: a 4-byte big-endian length, then that many bytes of JSON.
     * A length of 0 or above 8 MiB throws IOException; EOF anywhere returns null.
     */
    private static async Task<EngineMessage?> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        // A clean end before any header byte means the engine closed the pipe between frames.
        if (!await ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false)) return null;

        var length = BinaryPrimitives.ReadUInt32BigEndian(header);
        // A zero length is rejected as well as one above 8 MiB (8388608 bytes), so the payload
        // buffer never exceeds that size.
        if (length is 0 or > 8388608u)
            throw new IOException($"Frame length {length} is outside the permitted range.");

        // The buffer is only allocated after the length check.
        var payload = new byte[length];
        if (!await ReadExactlyAsync(stream, payload, cancellationToken).ConfigureAwait(false)) return null;

        // A payload that is the JSON literal null also returns null, and the caller treats it as
        // the engine stopping.
        return JsonSerializer.Deserialize<EngineMessage>(payload);
    }

    /// <summary>Fills <paramref name="buffer"/>. Returns false if the stream ends before
    /// the buffer is full.</summary>
    internal static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken).ConfigureAwait(false);
            // A zero-byte read is end of stream; a partial buffer is then discarded.
            if (count == 0) return false;
            read += count;
        }
        return true;
    }
}
