/*
 * Tests the consumer end to end, with the test playing the collector's part. It serves signed
 * frames on a fresh named pipe, and CollectorPipeConsumer connects as the client. The consumer
 * checks each frame with a ChainTracker, passes it through PassthroughScoringPipeline and writes
 * one JSONL line per frame. The second frame's host name is changed after signing, so only that
 * frame should be marked sig_fail. RunAsync does not return on its own: the log callback cancels
 * it once the line for frame #5 appears.
 */
using System.IO.Pipes;
using GalvaLia.AICore.Pipe;
using GalvaLia.AICore.Scoring;
using GalvaLia.AICore.Sinks;
using GalvaLia.AICore.Verification;
using GalvaLia.Common.Ipc;
using GalvaLia.Tests.Reasoning;
using Xunit;

namespace GalvaLia.Tests.AICore;

public class PipeConsumerTests
{
    [Fact]
    public async Task FramesFromThePipeAreVerifiedScoredAndWritten()
    {
        var ct = TestContext.Current.CancellationToken;
        var name = "GalvaLia.Tests." + Guid.NewGuid().ToString("N");
        var signing = new Signing();
        var frames = Telemetry.Chain().Select(signing.Sign).ToList();
        // The edit comes after signing, so the signature and chain hash are unchanged and only the
        // signature check can fail.
        frames[1] = frames[1] with { Envelope = frames[1].Envelope with { HostName = "OTHER" } };
        var jsonl = Path.Combine(Path.GetTempPath(), name + ".jsonl");
        var lines = new List<string>();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This is an upper bound, so a consumer that never reaches frame #5 fails the test instead
        // of hanging.
        stop.CancelAfter(TimeSpan.FromSeconds(60));

        await using (var server = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
        using (var sink = new ScoringJsonlSink(jsonl))
        {
            var consumer = new CollectorPipeConsumer(new ChainTracker(signing.Verifier), new PassthroughScoringPipeline(), sink,
                l => { lock (lines) lines.Add(l); if (l.StartsWith("#5 ")) stop.Cancel(); }, name);
            // The run starts before the server waits, because the consumer is the side that
            // connects.
            var run = consumer.RunAsync(stop.Token);
            await server.WaitForConnectionAsync(stop.Token);
            foreach (var f in frames) await FrameWriter.WriteFrameAsync(server, f, stop.Token);
            await server.FlushAsync(stop.Token);
            // Cancellation from the "#5 " log line is the expected way to stop, so the run must
            // end in OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        }

        // This shows the stop came from the linked source, not from the test runner's token.
        Assert.False(ct.IsCancellationRequested);
        var written = File.ReadAllLines(jsonl);
        File.Delete(jsonl);
        Assert.Equal(5, written.Length);
        Assert.Contains("\"verification_status\":\"sig_fail\"", written[1]);
        Assert.All(written.Where((_, i) => i != 1), l => Assert.Contains("\"verification_status\":\"ok\"", l));
        Assert.Contains(lines, l => l.StartsWith("#2 ") && l.Contains("verify=FAILED SignatureFailure"));
    }
}
