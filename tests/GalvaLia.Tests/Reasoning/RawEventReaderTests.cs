/*
 * Writes the Telemetry chain as canonical JSON, separated by blank lines and followed by one
 * non-JSON line, then reads it back through RawEventReader. Blank lines are passed over without
 * being counted, the junk line is counted in Skipped, and payloads keep their concrete types.
 */
using System.Text;
using System.Text.Json;
using GalvaLia.Common.Events;
using GalvaLia.Reasoning.Io;
using Xunit;

namespace GalvaLia.Tests.Reasoning;

public class RawEventReaderTests
{
    [Fact]
    public void CaptureLinesReadBackAsEnvelopesAndJunkLinesAreSkipped()
    {
        var chain = Telemetry.Chain();
        var text = new StringBuilder();
        foreach (var e in chain)
            text.Append(JsonSerializer.Serialize(e, SignedEvent.CanonicalJsonOptions)).Append("\n\n");
        text.Append("not json\n");
        var reader = new RawEventReader();

        var read = reader.Read(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text.ToString())))).ToList();

        Assert.Equal(chain.Count, read.Count);
        Assert.Equal(chain[1].Payload, read[1].Payload);
        Assert.IsType<WfpFlowEventPayload>(read[3].Payload);
        Assert.Equal(1, reader.Skipped);
    }
}
