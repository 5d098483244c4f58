/*
 * Checks the pipe server's backlog while no client is connected. With room for three, five
 * published events keep the newest three and count two as discarded. The first client then
 * receives those three in order, which empties the backlog.
 */
using System.IO.Pipes;
using GalvaLia.Collector.Integrity;
using GalvaLia.Collector.Ipc;
using GalvaLia.Common.Events;
using GalvaLia.Common.Ipc;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GalvaLia.Tests.Collector;

public class PipeServerTests
{
    [Fact(Timeout = 60_000)]
    public async Task BacklogKeepsTheNewestEventsForTheFirstClientAndCountsTheRest()
    {
        var (privateKey, publicKey) = Ed25519Signer.GenerateKeyPair();
        var integrity = new TelemetryIntegrityModule(new Ed25519Signer(privateKey, publicKey));
        var name = "GalvaLia.Tests.Backlog." + Guid.NewGuid().ToString("N");
        // The argument 3 is the backlog capacity that the counts below depend on.
        await using var server = new PipeServer(name, 1, 16, NullLogger.Instance, 3, 1 << 20, 1);
        server.Start();
        for (int i = 0; i < 5; i++)
            server.Publish(integrity.SignEvent(new EventEnvelope(0, DateTimeOffset.UtcNow, EventSourceKind.Internal,
                EventCategory.Unknown, EventSeverity.Info, "host", new InternalEventPayload("test", $"event {i}"))));
        // Events 0 and 1 fall off the front as events 3 and 4 arrive, leaving three held and two
        // discarded.
        Assert.Equal(3, server.BacklogHeld);
        Assert.Equal(2, server.BacklogDiscarded);

        using var client = new NamedPipeClientStream(".", name, PipeDirection.In, PipeOptions.Asynchronous);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await client.ConnectAsync(cts.Token);
        var received = new List<long>();
        for (int i = 0; i < 3; i++)
            received.Add((await FrameReader.ReadFrameAsync(client, cts.Token))!.Envelope.Sequence);
        // The envelopes were built with sequence 0 but arrive as 2, 3 and 4, so numbering is
        // assigned as events are signed and published.
        Assert.Equal([2L, 3L, 4L], received);
        // Handing the held events to the client clears the backlog.
        Assert.Equal(0, server.BacklogHeld);
    }
}
