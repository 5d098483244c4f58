using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using GalvaLia.AICore.Scoring;
using GalvaLia.AICore.Verification;
using GalvaLia.Common.Events;

namespace GalvaLia.AICore.Sinks;

/// <summary>
/// JSONL-only sink for scored telemetry.  Each line carries the score core
/// plus a flat <c>verification_status</c> string mirroring the non-ok bits of
/// <see cref="VerificationStatus"/> (e.g. "sig_fail,chain_break").
///
/// Hoisted payload fields:
///   - <c>pid</c>                 Process id, where the payload carries one.
///   - <c>action</c>              Operation label; for WfpFlow payloads
///                                "BLOCK", "PERMIT" or "FLOW".
///   - <c>rport</c>               Remote port (WfpFlow only).
///   - <c>name</c>                Image name (process events only).
///   - <c>eid</c>                 Sysmon event id (Sysmon events only).
/// </summary>
public sealed class ScoringJsonlSink : IDisposable
{
    private readonly FileStream _stream;
    private readonly System.Threading.Lock _writeLock = new();
    private bool _disposed;

    public string Path { get; }

    public ScoringJsonlSink(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = path;

        string? dir = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Append mode keeps earlier lines. FileShare.ReadWrite lets other processes tail or read
        // the file while it is being written.
        _stream = new FileStream(
            path,
            FileMode.Append,
            FileAccess.Write,
            FileShare.ReadWrite,
            bufferSize: 4096,
            FileOptions.None);
    }

    public static ScoringJsonlSink? OpenDefault(string jsonlDir)
    {
        try
        {
            // The name has one-second resolution, so two starts within the same second append to
            // the same file.
            string name = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            return new ScoringJsonlSink(System.IO.Path.Combine(jsonlDir, $"scores-{name}.jsonl"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Failed to open — caller decides whether to continue without JSONL
            // or abort.  We don't throw out of the static factory because that
            // would be surprising for the calling code.
            return null;
        }
    }

    /// <summary>
    /// Writes one line per scored event.
    /// </summary>
    public void Write(SignedEvent signedEvent, ScoreResult result,
                      VerificationStatus verificationStatus)
    {
        ArgumentNullException.ThrowIfNull(signedEvent);
        ArgumentNullException.ThrowIfNull(result);

        // This early exit avoids building a line after disposal. The check is repeated under the
        // lock because Dispose can run in between.
        if (_disposed) return;

        byte[] line = BuildLine(signedEvent, result, verificationStatus);

        // .NET 9+: System.Threading.Lock is the lighter-weight alternative to
        // lock(object).
        using (_writeLock.EnterScope())
        {
            if (_disposed) return;
            _stream.Write(line, 0, line.Length);
            _stream.WriteByte((byte)'\n');
            // Flushing per line means a crash loses at most the line being written, and readers
            // see whole records.
            _stream.Flush();
        }
    }

    private static byte[] BuildLine(SignedEvent ev, ScoreResult result,
                                    VerificationStatus verificationStatus)
    {
        using var ms = new MemoryStream(256);
        // Output must not be indented, because JSONL requires each record to sit on a single line.
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions
        {
            Indented     = false,
            SkipValidation = false,
        }))
        {
            w.WriteStartObject();
            w.WriteNumber("schema_version",         2);
            w.WriteNumber("seq",                    ev.Envelope.Sequence);
            w.WriteString("ts",                     ev.Envelope.Timestamp);
            w.WriteString("src",                    ev.Envelope.Source.ToString());
            w.WriteString("cat",                    ev.Envelope.Category.ToString());
            w.WriteString("sev",                    ev.Envelope.Severity.ToString());
            w.WriteString("verdict",                result.Verdict.ToString().ToLowerInvariant());
            w.WriteNumber("iso_forest_score",       result.IsolationForestScore);
            w.WriteNumber("autoencoder_error",      result.AutoencoderError);
            w.WriteNumber("lstm_anomaly",           result.LstmAnomaly);
            w.WriteNumber("gnn_score",              result.GnnScore);

            // Hoisted payload fields — flat keys so consumers need not parse
            // the nested payload.
            HoistPayloadFields(w, ev.Envelope.Payload);

            // Carries the non-ok bits of VerificationStatus as a comma-joined
            // token string.
            w.WriteString("verification_status",    FormatVerificationStatus(verificationStatus));
            w.WriteNumber("behaviour_score",        result.BehaviourScore);

            w.WriteEndObject();
        }
        // The writer is disposed (and so flushed) before this point; reading the stream earlier
        // could return a truncated object.
        return ms.ToArray();
    }

    /// <summary>
    /// Renders the non-ok bits of <paramref name="status"/> as a comma-joined
    /// token string ("sig_fail", "chain_break", "seq_break", or e.g.
    /// "sig_fail,chain_break").  "ok" is returned for
    /// <see cref="VerificationStatus.Ok"/>.
    /// </summary>
    private static string FormatVerificationStatus(VerificationStatus status)
    {
        // Ok means no bits are set, so any failure bit skips this early return.
        if (status == VerificationStatus.Ok) return "ok";

        var tokens = new List<string>(3);
        if ((status & VerificationStatus.SignatureFailure) != 0) tokens.Add("sig_fail");
        if ((status & VerificationStatus.ChainBreak)       != 0) tokens.Add("chain_break");
        if ((status & VerificationStatus.SequenceBreak)    != 0) tokens.Add("seq_break");

        return string.Join(",", tokens);
    }

    private static void HoistPayloadFields(Utf8JsonWriter w, EventPayload payload)
    {
        // Payload types not listed here write no hoisted fields. A Sysmon event with no process id
        // omits "pid".
        switch (payload)
        {
            case WfpFlowEventPayload wfp:
                // Map the WFP reason to an action label; unknown reasons are
                // emitted as hex.
                w.WriteString("action", wfp.Reason switch
                {
                    1 => "BLOCK",
                    2 => "PERMIT",
                    3 => "FLOW",
                    _ => $"reason=0x{wfp.Reason:X4}",
                });
                w.WriteNumber("pid",    wfp.ProcessId);
                w.WriteNumber("rport",  wfp.RemotePort);
                break;

            case ProcessEventPayload proc:
                w.WriteNumber("pid",   proc.ProcessId);
                w.WriteString("action", proc.Operation);
                w.WriteString("name",   proc.ImageName);
                break;

            case FileEventPayload file:
                w.WriteNumber("pid",   file.ProcessId);
                w.WriteString("action", file.Operation);
                break;

            case RegistryEventPayload reg:
                w.WriteNumber("pid",   reg.ProcessId);
                w.WriteString("action", reg.Operation);
                break;

            case ImageEventPayload img:
                w.WriteNumber("pid",   img.ProcessId);
                w.WriteString("action", "load");
                break;

            case PowerShellEventPayload ps:
                w.WriteNumber("pid",   ps.ProcessId);
                w.WriteString("action", "scriptblock");
                break;

            case SysmonEventPayload sysmon:
                if (sysmon.ProcessId is { } sp)
                    w.WriteNumber("pid", sp);
                w.WriteNumber("eid",   sysmon.SysmonEventId);
                break;

            case InternalEventPayload internalPayload:
                w.WriteString("action", internalPayload.Operation);
                break;
        }
    }

    public void Dispose()
    {
        // Dispose can be called more than once. The unlocked check skips taking the lock after the
        // first call.
        if (_disposed) return;

        using (_writeLock.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
            // Errors are swallowed so that Dispose never throws, even if the final flush fails.
            try { _stream.Flush(); }   catch { }
            try { _stream.Dispose(); } catch { }
        }
    }
}
