/*
 * Decodes signed events from a stream in which each frame is a 4-byte big-endian unsigned length
 * followed by that many bytes of JSON, read back with SignedEvent.CanonicalJsonOptions. The async
 * and sync methods take the same steps: loop until all four prefix bytes arrive, check the length,
 * loop until the payload is complete, then deserialise. Running out of data before any prefix byte
 * returns null; running out anywhere later throws. Callers read frame after frame until null.
 */
using System.Buffers.Binary;
using System.Text.Json;
using GalvaLia.Common.Events;

namespace GalvaLia.Common.Ipc;

/// <summary>
/// Reads length-prefixed signed-event frames from a connected stream.
/// Frames larger than <see cref="MaxFrameBytes"/> or zero-length are rejected
/// with <see cref="InvalidDataException"/> — protects against adversarial input.
/// </summary>
public static class FrameReader
{
    /// <summary>
    /// Same source as FrameWriter's limit, so any length the writer accepts passes the upper-bound
    /// check here.
    /// </summary>
    private const uint MaxFrameBytes = PipeFraming.MaxFrameBytes;

    /// <summary>
    /// Reads exactly one frame; returns <c>null</c> on clean EOF (peer closed pipe between
    /// messages). Throws <see cref="EndOfStreamException"/> if the peer disconnects mid-frame.
    /// </summary>
    public static async ValueTask<SignedEvent?> ReadFrameAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var lengthBuffer = new byte[sizeof(uint)];
        int got = 0;
        // A single ReadAsync may return fewer bytes than asked for, so the loop keeps asking for
        // the rest, starting at offset got.
        while (got < sizeof(uint))
        {
            int read = await stream.ReadAsync(lengthBuffer.AsMemory(got, sizeof(uint) - got), cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                if (got != 0)
                {
                    // Reached EOF mid-length-prefix — that's a hard error, not a clean close.
                    throw new EndOfStreamException("Pipe closed mid-frame after " + got + " of 4 length bytes.");
                }
                // Null is returned only when no prefix byte was consumed, meaning the stream ended
                // exactly between frames.
                return null;
            }
            got += read;
        }

        // For example, the bytes 00 00 01 00 give a length of 256.
        uint length = BinaryPrimitives.ReadUInt32BigEndian(lengthBuffer);
        // The length is checked before the buffer is allocated, so the payload allocation never
        // exceeds MaxFrameBytes.
        if (length == 0 || length > MaxFrameBytes)
        {
            throw new InvalidDataException($"Invalid frame length {length}; max is {MaxFrameBytes}.");
        }

        var payload = new byte[length];
        int received = 0;
        while (received < length)
        {
            // The int cast cannot overflow, because length is at most MaxFrameBytes and
            // FrameWriter stores that constant in an int.
            int read = await stream.ReadAsync(payload.AsMemory(received, (int)(length - received)), cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                throw new EndOfStreamException("Pipe closed mid-frame after " + received + " of " + length + " payload bytes.");
            }
            received += read;
        }

        // Malformed JSON throws from the serializer itself; a literal JSON null becomes
        // InvalidDataException.
        return JsonSerializer.Deserialize<SignedEvent>(payload, SignedEvent.CanonicalJsonOptions)
            ?? throw new InvalidDataException("Frame payload deserialised to null.");
    }

    /// <summary>
    /// Synchronous counterpart of <see cref="ReadFrameAsync"/>; same EOF and validation rules.
    /// </summary>
    public static SignedEvent? ReadFrame(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // A stack buffer is possible here because no await crosses its use; the async version
        // needs a heap array instead.
        Span<byte> lengthBuffer = stackalloc byte[sizeof(uint)];
        int got = 0;
        while (got < sizeof(uint))
        {
            int read = stream.Read(lengthBuffer.Slice(got));
            if (read == 0)
            {
                if (got != 0)
                {
                    throw new EndOfStreamException("Pipe closed mid-frame after " + got + " of 4 length bytes.");
                }
                return null;
            }
            got += read;
        }

        uint length = BinaryPrimitives.ReadUInt32BigEndian(lengthBuffer);
        if (length == 0 || length > MaxFrameBytes)
        {
            throw new InvalidDataException($"Invalid frame length {length}; max is {MaxFrameBytes}.");
        }

        var payload = new byte[length];
        int received = 0;
        while (received < length)
        {
            // The array overload is used because payload is a heap array sized to the validated
            // length.
            int read = stream.Read(payload, received, (int)(length - received));
            if (read == 0)
            {
                throw new EndOfStreamException("Pipe closed mid-frame after " + received + " of " + length + " payload bytes.");
            }
            received += read;
        }

        return JsonSerializer.Deserialize<SignedEvent>(payload, SignedEvent.CanonicalJsonOptions)
            ?? throw new InvalidDataException("Frame payload deserialised to null.");
    }
}
