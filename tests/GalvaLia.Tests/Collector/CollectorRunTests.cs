using System.Diagnostics;
using System.IO.Pipes;
using GalvaLia.Collector;
using GalvaLia.Collector.Integrity;
using GalvaLia.Common.Crypto;
using GalvaLia.Common.Events;
using GalvaLia.Common.Ipc;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace GalvaLia.Tests.Collector;

/// <summary>The collector host as `run` builds it, read through its pipe like the engine reads it.</summary>
[Collection("Collector pipe")]
public class CollectorRunTests
{
    [Fact(Timeout = 120_000)]
    public async Task RunServesSignedEventsInSequenceIncludingALaterProcessStart()
    {
        var keys = Directory.CreateTempSubdirectory("galvalia-collector-").FullName;
        using var host = Program.BuildHost([
            $"--Collector:Integrity:KeyDirectory={keys}",
            "--Collector:Filter:StatsIntervalMs=100",
            "--Logging:LogLevel:Default=Warning"]);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await host.StartAsync(cts.Token);
        var events = new List<SignedEvent>();
        Process? child = null;
        try
        {
            var publicKeyHex = File.ReadAllText(Path.Combine(keys, "tim.pub"));
            Assert.Matches("^[0-9A-Fa-f]{64}$", publicKeyHex);
            var verifier = new Ed25519Verifier(Convert.FromHexString(publicKeyHex));

            using var pipe = new NamedPipeClientStream(".", PipeNames.SignedEventStream, PipeDirection.In, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(cts.Token);

            // The host starts its worker in the background: the first heartbeat (1 s in) comes
            // after the ETW session has taken its baseline of running processes.
            while (!events.Any(e => e.Envelope.Payload is InternalEventPayload { Operation: "heartbeat" }))
                events.Add((await FrameReader.ReadFrameAsync(pipe, cts.Token))!);

            // A program started after the collector: cmd.exe waits on its open stdin.
            child = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            })!;
            while (!events.Any(e => e.Envelope.Payload is ProcessEventPayload { Operation: "start" } p && p.ProcessId == child.Id))
            {
                var signed = await FrameReader.ReadFrameAsync(pipe, cts.Token);
                Assert.NotNull(signed);
                events.Add(signed);
            }

            // Events held before the client connected come first; the stats events, published
            // every 100 ms beside the signer, keep their place in the sequence.
            Assert.Equal(Enumerable.Range(0, events.Count).Select(i => (long)i), events.Select(e => e.Envelope.Sequence));
            Assert.All(events, e => Assert.True(verifier.Verify(e.CanonicalEnvelopeBytes(), e.Signature)));
            Assert.Equal(-1, TelemetryIntegrityModule.VerifyChain(events, verifier));
            Assert.Contains(events, e => e.Envelope.Payload is InternalEventPayload { Operation: "startup" });
            var start = events.Select(e => e.Envelope.Payload).OfType<ProcessEventPayload>().Single(p => p.ProcessId == child.Id);
            Assert.EndsWith(@"\cmd.exe", start.ImagePath, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            if (child is not null)
            {
                child.StandardInput.Close();
                if (!child.WaitForExit(5_000)) child.Kill();
                child.Dispose();
            }
            await host.StopAsync(CancellationToken.None);
        }
    }

    [Fact(Timeout = 120_000)]
    public async Task StopEndsCleanlySoTheProgramExitsZero()
    {
        var keys = Directory.CreateTempSubdirectory("galvalia-collector-").FullName;
        var host = Program.BuildHost([$"--Collector:Integrity:KeyDirectory={keys}", "--Logging:LogLevel:Default=Warning"]);
        await host.StartAsync();
        await host.StopAsync();
        // RunAsync disposes the host after the stop; Main returns 1 if that throws.
        await ((IAsyncDisposable)host).DisposeAsync();
    }
}
