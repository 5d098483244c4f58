/*
 * Reads signed events from the Collector's pipe as an inbound-only client, and turns each frame
 * into a verification status, a score, a sink record and a log line. RunAsync tries to connect
 * with a one-second timeout, resets the chain tracker after each successful connect, then reads
 * frames until the stream ends or a read error occurs, and starts over. Frames are handled one at
 * a time, so slow scoring also slows reading.
 */
using System.Globalization;
using System.IO.Pipes;
using GalvaLia.AICore.Scoring;
using GalvaLia.AICore.Sinks;
using GalvaLia.AICore.Verification;
using GalvaLia.Common.Events;
using GalvaLia.Common.Ipc;

namespace GalvaLia.AICore.Pipe;

/// <summary>
/// Reads the Collector's signed-event pipe: connects (and reconnects whenever the Collector goes
/// away), re-seeds the chain per connection, and for each frame verifies it, scores it unless
/// the pipeline bypasses it, writes it to the JSONL sink and logs one line.
/// </summary>
public sealed class CollectorPipeConsumer
{
    /// <summary>
    /// The result written for bypassed events has every score at zero and a Benign verdict, so the
    /// sink still gets one row per frame.
    /// </summary>
    private static readonly ScoreResult Unscored = new(0.0, 0.0, 0.0, 0.0, Verdict.Benign, 0.0);

    private readonly ChainTracker _chain;
    private readonly IScoringPipeline _pipeline;
    private readonly ScoringJsonlSink? _sink;
    private readonly Action<string>? _log;
    private readonly string _pipeName;

    public CollectorPipeConsumer(ChainTracker chain, IScoringPipeline pipeline, ScoringJsonlSink? sink, Action<string>? log,
        string pipeName = PipeNames.SignedEventStream)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(pipeline);
        _chain = chain;
        _pipeline = pipeline;
        _sink = sink;
        _log = log;
        _pipeName = pipeName;
    }

    /// <summary>Runs until cancelled.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // This is set after the first connect timeout, so the waiting message is logged once per
        // outage rather than every second. A successful connect clears it.
        var waiting = false;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A new client stream is made for each attempt, and `using var` disposes it at the end
            // of every loop pass, including after `continue`.
            using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.In, PipeOptions.Asynchronous);
            try
            {
                // A timeout throws TimeoutException after 1000 ms, and the loop then checks
                // cancellation again. Cancellation raises OperationCanceledException, which is not
                // caught here and ends RunAsync.
                await pipe.ConnectAsync(1000, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                if (!waiting) _log?.Invoke($"Waiting for the Collector's pipe \\\\.\\pipe\\{_pipeName} ...");
                waiting = true;
                continue;
            }
            catch (IOException)
            {
                // Other connect failures pause for 500 ms before retrying, so the loop does not
                // spin.
                await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                continue;
            }

            waiting = false;
            // This runs before any frame of the new connection is verified.
            _chain.ResetForNewConnection();
            _log?.Invoke("Connected to the Collector.");
            try
            {
                // A null frame ends the inner loop and is treated as the Collector closing the
                // pipe.
                while (await FrameReader.ReadFrameAsync(pipe, cancellationToken).ConfigureAwait(false) is { } signed)
                    await HandleAsync(signed, cancellationToken).ConfigureAwait(false);
                _log?.Invoke("The Collector closed the pipe; reconnecting.");
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException)
            {
                // Only these three exception types lead to a reconnect. Any other exception from
                // reading or handling ends RunAsync.
                _log?.Invoke($"Pipe read failed ({ex.GetType().Name}: {ex.Message}); reconnecting.");
            }
        }
    }

    private async Task HandleAsync(SignedEvent signed, CancellationToken cancellationToken)
    {
        // Verify is called on every frame, bypassed or not, in the order the frames arrive.
        var status = _chain.Verify(signed);
        var bypassed = _pipeline.ShouldBypass(signed);
        var result = bypassed ? Unscored : await _pipeline.ScoreAsync(signed, cancellationToken).ConfigureAwait(false);
        _sink?.Write(signed, result, status);
        if (_log is null) return;
        var env = signed.Envelope;
        // VerificationStatus is a flags enum, so a combined failure prints each set flag, for
        // example "FAILED SignatureFailure, ChainBreak".
        var verify = status == VerificationStatus.Ok ? "ok" : "FAILED " + status;
        var score = bypassed
            ? "score=bypassed"
            : FormattableString.Invariant($"verdict={result.Verdict.ToString().ToLowerInvariant()} behaviour={result.BehaviourScore:0.000} novelty={result.IsolationForestScore:0.000}");
        // Invariant formatting keeps '.' as the decimal mark and keeps the timestamp independent
        // of the current culture.
        _log(FormattableString.Invariant(
            $"#{env.Sequence} {env.Timestamp:HH:mm:ss.fff} {env.Source}/{env.Category} {Describe(env.Payload)} verify={verify} {score}"));
    }

    /// <summary>
    /// Any payload type not listed here logs its type name.
    /// </summary>
    private static string Describe(EventPayload payload) => payload switch
    {
        ProcessEventPayload p => $"{p.Operation} {p.ImageName} pid={p.ProcessId}",
        FileEventPayload f => $"{f.Operation} {f.Path} pid={f.ProcessId}",
        RegistryEventPayload r => $"{r.Operation} {r.KeyPath} pid={r.ProcessId}",
        ImageEventPayload i => $"load {i.ImageName} pid={i.ProcessId}",
        PowerShellEventPayload ps => $"{ps.Operation} pid={ps.ProcessId}",
        WfpFlowEventPayload w => $"flow rport={w.RemotePort} pid={w.ProcessId}",
        SysmonEventPayload s => $"eid={s.SysmonEventId}",
        InternalEventPayload n => n.Operation,
        _ => payload.GetType().Name,
    };
}
