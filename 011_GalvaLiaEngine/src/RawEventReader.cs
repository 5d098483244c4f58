using System.Text.Json;
using GalvaLia.Common.Events;

namespace GalvaLia.Reasoning.Io;

/// <summary>
/// Reads a recorded capture: one <see cref="EventEnvelope"/> as JSON per line, the form the collector's
/// events take on the wire. Blank lines are passed over; a line that is not an event is counted in
/// <see cref="Skipped"/> and passed over, so one torn line does not end a replay.
/// </summary>
public sealed class RawEventReader
{
    /// <summary>Lines that were not events, in the captures read so far.</summary>
    public long Skipped { get; private set; }

    public IEnumerable<EventEnvelope> Read(TextReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            EventEnvelope? envelope;
            try
            {
                envelope = JsonSerializer.Deserialize<EventEnvelope>(line);
            }
            catch (JsonException)
            {
                envelope = null;
            }
            if (envelope?.Payload is null)
            {
                Skipped++;
                continue;
            }
            yield return envelope;
        }
    }
}
