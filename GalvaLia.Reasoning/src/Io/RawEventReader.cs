using System.Text.Json;
using GalvaLia.Common.Events;

namespace GalvaLia.Reasoning.Io;

/// <summary>
/// Reads a raw capture: one <see cref="EventEnvelope"/> JSON per line, in the canonical form the
/// Collector signs. Blank lines and lines that are not an envelope are skipped and counted.
/// </summary>
public sealed class RawEventReader
{
    public long Skipped { get; private set; }

    public IEnumerable<EventEnvelope> Read(StreamReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        while (reader.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            EventEnvelope? env;
            try
            {
                env = JsonSerializer.Deserialize<EventEnvelope>(line, SignedEvent.CanonicalJsonOptions);
            }
            catch (JsonException)
            {
                env = null;
            }
            if (env?.Payload is null) { Skipped++; continue; }
            yield return env;
        }
    }
}
