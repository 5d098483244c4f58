using System.Buffers.Binary;
using System.Text.Json;
using GalvaLia.Common.Events;

namespace GalvaLia.Common.Ipc;

/// <summary>
/// Writes a 4-byte length prefix followed by the canonical UTF-8 JSON payload of a
/// <see cref="SignedEvent"/>.
/// </summary>
public static class FrameWriter
{
    /// <summary>
    /// This limit must match FrameReader.MaxFrameBytes (4 MiB). Oversized events fail here, before
    /// anything is written, so the stream is never left with a partial frame from this check.
    /// </summary>
    private const int MaxFrameBytes = PipeFraming.MaxFrameBytes;

    public static async ValueTask WriteFrameAsync(Stream stream, SignedEvent signedEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(signedEvent);

        // Canonical UTF-8 JSON — same options the reader uses to deserialise the frame.
        var payload = JsonSerializer.SerializeToUtf8Bytes(signedEvent, SignedEvent.CanonicalJsonOptions);

        if (payload.Length > MaxFrameBytes)
        {
            throw new InvalidOperationException(
                $"Serialised event of {payload.Length} bytes exceeds frame limit {MaxFrameBytes}.");
        }

        // The prefix is big-endian, as FrameReader expects. The cast is safe because the length
        // was capped above.
        var lengthBuffer = new byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32BigEndian(lengthBuffer, (uint)payload.Length);

        // The prefix and payload go out as two separate writes, so concurrent callers on one
        // stream could interleave them and corrupt the framing.
        await stream.WriteAsync(lengthBuffer, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
    }
}
