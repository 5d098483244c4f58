using System.Net.Sockets;
using System.Text;

namespace GalvaLia.Detection.ClamAV;

/// <summary>One path's result as clamd reported it.</summary>
public sealed record ClamFileVerdict(ClamFileOutcome Outcome,
    IReadOnlyList<GalvaLia.Detection.Abstractions.DetectionResult> Hits, bool Streamed, string Why)
{
    public static ClamFileVerdict Skipped(ClamFileOutcome outcome) => new(outcome, Array.Empty<GalvaLia.Detection.Abstractions.DetectionResult>(), Streamed: false, Why: "");
}

/// <summary>
/// The wire work of asking clamd to scan one path where it sits on disk: one <c>zSCAN</c> command,
/// and the reply read to its NUL terminator.
/// </summary>
/// <remarks>
/// <c>zSCAN</c> sends no bytes of the file, so clamd reads the file where it actually is. Each scan
/// takes a connection of its own, so the answer read on it belongs to the path sent on it.
/// </remarks>
internal static class ClamdPathScan
{
    /// <summary>
    /// A reply longer than this is not clamd's one-line answer and is refused rather than read to its end.
    /// The real answer is short: an OK line, or a single FOUND line carrying one signature name.
    /// </summary>
    internal const int MaxReplyBytes = 64 * 1024;

    /// <summary>
    /// Asks <paramref name="host"/>:<paramref name="port"/> to scan the file at <paramref name="path"/>
    /// where it sits, and returns the one reply clamd sends.
    /// </summary>
    /// <remarks>
    /// The command is NUL-terminated, which is how clamd reads a <c>z</c>-prefixed command. The reply
    /// is read up to the NUL clamd ends it with, or until the connection closes.
    /// </remarks>
    public static async Task<string> SendAsync(string host, int port, string path,
        CancellationToken cancellationToken)
    {
        // A NUL inside the path would end the z-prefixed command early, and clamd would scan only
        // the part of the path before it.
        if (path is not null && path.Contains('\0'))
        {
            throw new ArgumentException("A path sent to clamd cannot contain a NUL character.", nameof(path));
        }

        using var client = new TcpClient();
        await client.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
        using var stream = client.GetStream();

        // The path goes as UTF-8 text after the command word; clamd resolves it on its own
        // filesystem, so it must be a path clamd can open.
        await stream.WriteAsync(Encoding.UTF8.GetBytes("zSCAN " + path + "\0"), cancellationToken)
            .ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

        using var reply = new MemoryStream();
        var buffer = new byte[1024];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            // A closed connection with no NUL still returns what arrived, which Parse may then
            // treat as no verdict.
            if (read == 0)
            {
                break;
            }

            // Only the bytes before the NUL are kept; anything after it in the same read is
            // discarded.
            var zero = Array.IndexOf(buffer, (byte)0, 0, read);
            reply.Write(buffer, 0, zero >= 0 ? zero : read);
            if (zero >= 0)
            {
                break;
            }

            // The cap is checked after each write, so a reply can exceed MaxReplyBytes by up to
            // one buffer before this throws.
            if (reply.Length > MaxReplyBytes)
            {
                throw new IOException($"clamd's reply exceeded {MaxReplyBytes} bytes");
            }
        }

        return Encoding.UTF8.GetString(reply.ToArray());
    }

    /// <summary>
    /// Reads clamd's one-line answer for the file it was asked to scan: an <c>OK</c> line is clean,
    /// a <c>FOUND</c> line names the signature, and anything else is no verdict.
    /// </summary>
    public static (ClamFileOutcome Outcome, string Why) Parse(string reply)
    {
        // Trailing NUL, line-end and space characters are removed, so the suffix tests see the
        // answer's last word.
        var line = reply.TrimEnd('\0', '\r', '\n', ' ');
        if (line.EndsWith(": OK", StringComparison.Ordinal))
        {
            return (ClamFileOutcome.Clean, "");
        }

        if (line.EndsWith(" FOUND", StringComparison.Ordinal))
        {
            var found = line[..^" FOUND".Length];
            // The last ": " is taken as the separator, since the path in front may itself contain
            // ": ".
            var sep = found.LastIndexOf(": ", StringComparison.Ordinal);
            var why = sep < 0 ? "" : found[(sep + 2)..].Trim();
            // A FOUND line with no readable signature name is still a detection, reported as
            // "unknown".
            return (ClamFileOutcome.Detected, why.Length > 0 ? why : "unknown");
        }

        // Error lines and truncated or empty replies fall here: they are neither clean nor
        // detected.
        return (ClamFileOutcome.NoVerdict, "");
    }
}
