/*
 * Runs a console consumer that verifies and scores events arriving from the Collector. It reads
 * flags, waits up to 60 s for the Collector's hex-encoded public key file and requires it to
 * decode to 32 bytes. It then builds an Ed25519Verifier wrapped by a ChainTracker, an
 * OnnxScoringPipeline and an optional JSONL sink, and hands all of them to CollectorPipeConsumer
 * until Ctrl+C cancels the shared token. Exit code 0 means a clean stop, help or version; 2 means
 * the key was missing or the wrong length; 1 means any other exception reached Main.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaLia.AICore.Pipe;
using GalvaLia.AICore.Scoring;
using GalvaLia.AICore.Sinks;
using GalvaLia.AICore.Verification;
using GalvaLia.Common.Crypto;
using GalvaLia.Common.Events;
using GalvaLia.Reasoning.Windowizing;

namespace GalvaLia.AICore;

/// <summary>
/// Entry point.  Reads the Collector's public key, opens a verifier, then
/// subscribes to the Collector's named pipe and prints each verified event to
/// stdout.  Stand-alone (no hive yet) so it can be tested in isolation:
///
///   1. Start GalvaLia.Collector.exe as Administrator (writes tim.pub on launch).
///   2. Start GalvaLia.AICore.exe (as you, no elevation needed).
///   3. Open Process Explorer.  Every process create / exit appears within
///      ~500 ms with status OK, or the Collector's tampering is detected
///      and logged to the JSONL file with its failing verification bits.
///
/// Events are scored by the ONNX pipeline loaded from the model directory.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        try
        {
            return await RunAsync(args).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation can reach here from Task.Delay while waiting for the key, or from a
            // cancellation not raised by this run's token; both count as a clean exit.
            return 0;
        }
        catch (Exception ex)
        {
            // Malformed key hex also ends up here, because Convert.FromHexString throws
            // FormatException on odd-length or non-hex text, so it gives exit code 1 rather than
            // 2.
            Console.Error.WriteLine($"FATAL: {ex.GetType().Name}: {ex.Message}");
            Console.Error.WriteLine(ex.StackTrace);
            return 1;
        }
    }

    private static async Task<int> RunAsync(string[] args)
    {
        // --- Argument parsing (intentionally minimal — no third-party CLI lib).
        string pubKeyPath  = ParsePubKeyPath(args);
        // ArgPresent matches the exact token anywhere in args, ignoring case, while the Parse
        // helpers read the value that follows a flag.
        bool   noJsonl     = ArgPresent(args, "--no-jsonl");
        string jsonlDir    = ParseJsonlDir(args);
        string modelDir    = ParseModelDir(args);
        bool   quiet       = ArgPresent(args, "--quiet");

        // Version and help are checked after parsing but before the key wait, so both print and
        // exit even when no Collector is running.
        if (ArgPresent(args, "--version") || ArgPresent(args, "-v"))
        {
            // Reads the assembly version; if none is available it prints "unknown".
            string fileVersion = typeof(Program).Assembly.GetName().Version?.ToString() ?? "unknown";
            Console.WriteLine($"GalvaLia.AICore {fileVersion}");
            return 0;
        }

        if (ArgPresent(args, "--help") || ArgPresent(args, "-h") || ArgPresent(args, "-?"))
        {
            PrintHelp();
            return 0;
        }

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive after Ctrl+C, so the token can unwind the
        // consumer, the summary can print and the using blocks can dispose. The handler is
        // registered before the key wait so Ctrl+C also ends that wait.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        if (!await WaitForPublicKeyAsync(pubKeyPath, cts.Token).ConfigureAwait(false))
            return 2; // exit code: missing pub key

        byte[] pubKeyRaw = await LoadPublicKeyAsync(pubKeyPath, cts.Token).ConfigureAwait(false);
        // 32 bytes means 64 hex characters once the file is trimmed.
        if (pubKeyRaw.Length != 32)
        {
            Console.Error.WriteLine(
                $"ERROR: public key at {pubKeyPath} has {pubKeyRaw.Length} bytes; expected 32.");
            return 2;
        }

        var verifier = new Ed25519Verifier(pubKeyRaw);
        var chain    = new ChainTracker(verifier);

        // --- ML scoring pipeline + JSONL sink.
        // The OnnxScoringPipeline loads the ONNX scorers from the model
        // directory and routes each SignedEvent through reasoning windows
        // tagged with a live-telemetry provenance.
        var provenance = ReasoningWindowizer.MakeProvenance(
            "live", "telemetry_live", "none");
        using var pipeline = new OnnxScoringPipeline(modelDir, provenance);

        // The sink is null both for --no-jsonl and when opening fails; the consumer and banner
        // accept null.
        ScoringJsonlSink? jsonl = noJsonl ? null : OpenJsonlSink(jsonlDir);
        // A using statement on a null reference is allowed and skips disposal. The sink is
        // disposed when this block ends, before the pipeline, which is disposed at method exit.
        using (jsonl)
        {
            PrintBanner(pubKeyPath, ComputeFingerprint(pubKeyRaw), jsonl?.Path);

            var consumer = new CollectorPipeConsumer(
                chain,
                pipeline,
                jsonl,
                quiet ? null : Console.WriteLine);

            try
            {
                // Blocks until the token is cancelled or the consumer throws.
                await consumer.RunAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // Normal Ctrl+C path.
            }

            // This catch only swallows cancellations from this run's token, so the summary prints.
            // Any other cancellation goes to Main and skips the summary.
            Console.WriteLine();
            // ChainTracker's counters are never cleared by ResetForNewConnection, so these totals
            // cover every connection in the run.
            Console.WriteLine($"AI Core stopping.  Verified {chain.OkCount} events ok, {chain.FailCount} failed.");
            return 0;
        }
    }

    private static async Task<bool> WaitForPublicKeyAsync(string pubKeyPath, CancellationToken ct)
    {
        // The 60 s budget is a fallback for slow launches of the Collector.
        if (File.Exists(pubKeyPath))
            return true;

        // ASCII-only line starts so the launcher's pipe capture
        // doesn't drop these lines as non-UTF-8.
        Console.WriteLine($"Public key not yet present at {pubKeyPath}");
        Console.WriteLine("Waiting for the Collector to write it (typical: 5-15s on a fast machine,");
        Console.WriteLine("20-45s on the dev VM during first-launch when Sysmon install runs).");
        Console.WriteLine();

        int elapsedMs = 0;
        const int pollMs  = 500;
        const int maxMs   = 60_000;

        // Elapsed time is counted from the delays taken, not from a clock, so a full wait is 120
        // polls of 500 ms.
        while (!File.Exists(pubKeyPath) && elapsedMs < maxMs)
        {
            await Task.Delay(pollMs, ct).ConfigureAwait(false);
            elapsedMs += pollMs;

            // Because 500 divides 5,000, every tenth poll prints a progress line (5s, 10s, …,
            // 60s), and the 30s line adds a reassurance note.
            if (elapsedMs % 5_000 == 0)
            {
                int s = elapsedMs / 1000;
                Console.Write($"  ...{s}s");
                if (s == 30) Console.Write(" (still waiting; this is normal on a slow VM)");
                Console.WriteLine();
            }
        }

        Console.WriteLine();
        // Checks the file again after the loop, so a key that appears on the last poll still
        // counts as found.
        if (!File.Exists(pubKeyPath))
        {
            Console.Error.WriteLine($"ERROR: public key did not appear at {pubKeyPath} within {maxMs / 1000}s.");
            Console.Error.WriteLine();
            Console.Error.WriteLine("Confirm the Collector is starting cleanly:");
            Console.Error.WriteLine("  Get-Service GalvaLia.Collector       # if installed as service");
            Console.Error.WriteLine("  ...or run GalvaLia.Collector.exe in a separate window first.");
            return false;
        }

        return true;
    }

    private static async Task<byte[]> LoadPublicKeyAsync(string pubKeyPath, CancellationToken ct)
    {
        string hex = await File.ReadAllTextAsync(pubKeyPath, ct).ConfigureAwait(false);
        // Trim removes the trailing newline or spaces that would otherwise make the hex invalid.
        return Convert.FromHexString(hex.Trim());
    }

    private static bool ArgPresent(string[] args, string flag)
        => args.Contains(flag, StringComparer.OrdinalIgnoreCase);

    private static string ParsePubKeyPath(string[] args)
    {
        // The loop stops one short of the end, so a trailing --pubkey or -k with no value is
        // ignored and the default path is used. The first match wins.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--pubkey", StringComparison.OrdinalIgnoreCase)
            ||  args[i].Equals("-k", StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }
        // The default is tim.pub under CommonApplicationData\GalvaLia, a machine-wide folder that
        // the help text shows as %ProgramData%.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalvaLia", "tim.pub");
    }

    private static string ParseJsonlDir(string[] args)
    {
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--jsonl-dir", StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }
        // The default is a per-user folder under LocalApplicationData, so it can be written
        // without elevation.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "GalvaLia", "AICore");
    }

    /// <summary>
    /// Resolves the directory holding the ONNX scorers.  Defaults to a
    /// "models" subfolder beside the executable so a normal install picks
    /// the models up without flags.
    /// </summary>
    private static string ParseModelDir(string[] args)
    {
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--model-dir", StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }
        // AppContext.BaseDirectory is the folder of the running application, not the current
        // working directory.
        return Path.Combine(AppContext.BaseDirectory, "models");
    }

    private static ScoringJsonlSink? OpenJsonlSink(string jsonlDir)
    {
        // OpenDefault returns null instead of throwing on IO or permission errors, so a failed
        // sink only logs this warning.
        ScoringJsonlSink? sink = ScoringJsonlSink.OpenDefault(jsonlDir);
        if (sink is null)
        {
            Console.Error.WriteLine($"WARN: could not open JSONL sink under {jsonlDir}.  Continuing without it.");
        }
        return sink;
    }

    private static void PrintBanner(string pubKeyPath, string fingerprint, string? jsonlPath)
    {
        Console.WriteLine("════════════════════════════════════════════════════════════════════════");
        Console.WriteLine("  GalvaLia M3 AI Core — signed event consumer + scoring pipeline");
        Console.WriteLine("════════════════════════════════════════════════════════════════════════");
        Console.WriteLine($"  Public key path : {pubKeyPath}");
        Console.WriteLine($"  Key fingerprint : {fingerprint}");
        Console.WriteLine("  Pipe name       : \\\\.\\pipe\\GalvaLia.Collector.SignedEvents.v1");
        Console.WriteLine($"  Scoring JSONL   : {jsonlPath ?? "(disabled)"}");
        Console.WriteLine("  ML pipeline     : ONNX behaviour and anomaly scorers over reasoning windows");
        Console.WriteLine();
        Console.WriteLine("  Press Ctrl+C to quit.");
        Console.WriteLine();
    }

    /// <summary>
    /// The fingerprint is the first 8 bytes of SHA-256 over the raw key, written as 8 lowercase hex
    /// pairs joined by colons (16 hex digits plus 7 colons, 23 characters). It lets the key be
    /// matched by eye against the Collector's.
    /// </summary>
    private static string ComputeFingerprint(ReadOnlySpan<byte> pub)
    {
        Span<byte> digest = stackalloc byte[32];
        // SHA-256 writes its 32-byte digest straight into the stack buffer, so nothing is
        // allocated on the heap.
        System.Security.Cryptography.SHA256.HashData(pub, digest);
        var first8 = digest[..8];
        // Chunk(2) splits the 16 hex characters into 8 two-character pairs for joining.
        return string.Join(":", Convert.ToHexString(first8).ToLowerInvariant()
            .Chunk(2).Select(c => new string(c)));
    }

    private static void PrintHelp()
    {
        Console.WriteLine("GalvaLia.AICore — signed-event consumer + ML scoring pipeline.");
        Console.WriteLine();
        Console.WriteLine("Usage: GalvaLia.AICore [options]");
        Console.WriteLine();
        Console.WriteLine("Options:");
        Console.WriteLine("  --version, -v          Print version and exit.");
        Console.WriteLine("  --help, -h, -?         Print this help and exit.");
        Console.WriteLine("  --pubkey, -k <path>    Override the Collector public key path.");
        Console.WriteLine("                         Default: %ProgramData%\\GalvaLia\\tim.pub");
        Console.WriteLine("  --jsonl-dir <path>     Override the scoring JSONL output directory.");
        Console.WriteLine("                         Default: %LOCALAPPDATA%\\GalvaLia\\AICore");
        Console.WriteLine("  --model-dir <path>     Directory holding the ONNX scorers (default: .\\models).");
        Console.WriteLine("  --no-jsonl             Disable the scoring JSONL sink.");
        Console.WriteLine("  --quiet                Suppress per-event console logging.");
        Console.WriteLine();
        // The exit codes listed here match the returns in Main and RunAsync.
        Console.WriteLine("Exits 0 on clean shutdown (Ctrl+C), 1 on fatal error,");
        Console.WriteLine("       2 on misconfiguration (e.g. public key not found within 60s).");
    }
}
